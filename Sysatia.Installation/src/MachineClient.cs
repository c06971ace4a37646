using System.Security.Cryptography;
using System.Text.Json;

namespace Sysatia.Installation;

/// <summary>
/// Runs one operation of the elevated machine helper, directly or through the broker, and checks
/// what its reply says about that operation. The helper answers in the JSON lines MachineReply
/// reads; its "complete" line carries "Code", "Operation" and "Version", plus "Request" for a
/// request-bound operation and "Status", "InstallerCode" or "Certificate" for the removals.
/// </summary>
internal static class MachineClient
{
    internal static void RequireCertificateRequest(string request) => RequireRequest(request);

    internal static void RequireDokanyRequest(string request) => RequireRequest(request);

    /// <summary>
    /// A request is the lower-case 32-digit "N" form of a non-empty GUID, exactly as the journals
    /// create it, so it cannot carry separators or spaces onto a command line.
    /// </summary>
    private static void RequireRequest(string request)
    {
        if (!Guid.TryParseExact(request, "N", out Guid parsed) || parsed == Guid.Empty || parsed.ToString("N") != request)
            throw new ArgumentException("Demande de retrait invalide.", nameof(request));
    }

    /// <summary>
    /// Only a restart status comes with Windows' restart code 3010, from the driver installer and
    /// from the helper alike; a failure keeps the installer's own failing code; every other status
    /// means the installer either succeeded or did not run.
    /// </summary>
    internal static bool IsDokanyReceiptConsistent(DokanyRemovalStatus status, int installerCode, int expectedCode) => status switch
    {
        DokanyRemovalStatus.RestartRequired or DokanyRemovalStatus.AcceptedRestartRequired => expectedCode == 3010 && installerCode == 3010,
        DokanyRemovalStatus.Failed => expectedCode == 0 && installerCode is not (0 or 3010),
        _ => Enum.IsDefined(status) && expectedCode == 0 && installerCode == 0,
    };

    internal static void RequirePayloadTransaction(MachineResult result, string version, MachineOperation operation) =>
        Completion(result, version, operation);

    internal static void ReadDokanyUpgrade(MachineResult result, string version, string request) =>
        Completion(result, version, MachineOperation.UpgradeDokany, request);

    internal static string DokanyUpgradeFailure(MachineResult result) =>
        FormattableString.Invariant($"La mise à niveau de Dokany n’a pas abouti ({result.ExitCode}). ") + MachineReply.Errors(result.Messages);

    /// <summary>
    /// Protocol 1 knows the removal statuses up to Failed; protocol 2 adds the accepted restart.
    /// </summary>
    internal static void RequireDokanyProtocol(int protocol)
    {
        if (protocol is not (1 or 2))
            throw new IOException("Cette fabrication ne dispose pas du retrait facultatif de Dokany.");
    }

    internal static void RequireDokanyResultProtocol(DokanyRemovalResult result, int protocol)
    {
        RequireDokanyProtocol(protocol);
        if (!Enum.IsDefined(result.Status) || protocol == 1 && result.Status == DokanyRemovalStatus.AcceptedRestartRequired)
            throw new IOException("Le résultat du retrait Dokany n’appartient pas à cette fabrication.");
    }

    /// <summary>
    /// The reply must name the operation, the helper's version and, when there is one, the request it
    /// served; a reply from another helper or for another request is refused.
    /// </summary>
    internal static JsonElement Completion(MachineResult result, string version, MachineOperation operation, string? request = null)
    {
        if (result.Messages.Where(message => Text(message, "Phase") == "complete").ToArray() is not [var complete]
            || Text(complete, "Operation") != operation.ToString() || Text(complete, "Version") != version
            || request is not null && Text(complete, "Request") != request)
            throw new InvalidDataException("La réponse de l'auxiliaire ne correspond pas à l'opération demandée.");
        return complete;
    }

    internal static string? Text(JsonElement message, string name) =>
        message.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// The helper's command line: the operation, then its options. Only the two removals and the
    /// Dokany upgrade carry a request, and a removal consent needs a request. The values are names,
    /// digits and GUIDs, so the line needs no quoting.
    /// </summary>
    internal static string[] Arguments(MachineOperation operation, bool consent, int? port, bool laboratory, string? removalRequest, bool removalConsent)
    {
        if (!Enum.IsDefined(operation)) throw new ArgumentOutOfRangeException(nameof(operation));
        bool requested = operation is MachineOperation.RemoveDokany or MachineOperation.RemoveCertificate or MachineOperation.UpgradeDokany;
        if (requested != (removalRequest is not null) || removalConsent && removalRequest is null)
            throw new ArgumentException("Demande de retrait inattendue pour cette opération.", nameof(removalRequest));
        if (removalRequest is not null) RequireRequest(removalRequest);
        List<string> arguments = [operation.ToString()];
        if (consent) arguments.Add("--consent");
        if (port is { } value) arguments.Add(InstallationNetwork.PortArgument(value));
        if (laboratory) arguments.Add("--laboratory");
        if (removalRequest is not null) arguments.Add("--request=" + removalRequest);
        if (removalConsent) arguments.Add("--removal-consent");
        return [.. arguments];
    }

    /// <summary>
    /// Starts the verified helper with Windows' authorisation prompt and reads its reply. A refused
    /// prompt throws Win32Exception 1223. A helper that ends without connecting leaves an empty
    /// reply, which Finish refuses with its exit code.
    /// </summary>
    internal static async Task<MachineResult> Run(string helper, string hash, MachineOperation operation, bool consent, int? port = null, bool laboratory = false, string? removalRequest = null, bool removalConsent = false)
    {
        string[] arguments = Arguments(operation, consent, port, laboratory, removalRequest, removalConsent);
        var (owner, localAppData) = Account();
        // The lease keeps the verified file from being replaced until the helper has ended.
        using ExecutableLease lease = await BrokerLaunch.Verify(helper, hash);
        var (exitCode, reply) = await BrokerLaunch.RunHelper(lease.Path, arguments, pipe => MachineReply.Read(pipe, owner, localAppData));
        return reply.Finish(exitCode);
    }

    internal static async Task<MachineResult> RunViaBroker(Stream connection, uint index, MachineOperation operation, bool consent, int? port, CancellationToken cancellationToken, string? removalRequest = null, bool removalConsent = false)
    {
        var (owner, localAppData) = Account();
        return await Exchange(connection, index, operation, consent, port, owner, localAppData, cancellationToken, removalRequest, removalConsent);
    }

    /// <summary>
    /// One command and its answer on the broker connection. A fresh nonce ties the answer to this
    /// command; the helper's reply inside it is read as if the helper had answered directly.
    /// </summary>
    internal static async Task<MachineResult> Exchange(Stream connection, uint index, MachineOperation operation, bool consent, int? port, string owner, string localAppData, CancellationToken cancellationToken, string? removalRequest = null, bool removalConsent = false)
    {
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        byte[] command = BrokerProtocol.Command(BrokerProtocol.Protocol, BrokerProtocol.Version, index, operation, nonce, consent, port, removalRequest, removalConsent);
        await connection.WriteAsync(command, cancellationToken);
        await connection.FlushAsync(cancellationToken);
        var (exitCode, reply) = await BrokerProtocol.Answer(connection, nonce, cancellationToken);
        using MemoryStream lines = new(reply, false);
        return (await MachineReply.Read(lines, owner, localAppData)).Finish(exitCode);
    }

    /// <summary>
    /// The account the helper must report in its "context" line: the one that started it.
    /// </summary>
    private static (string Owner, string LocalAppData) Account() =>
        (InstallationResumePlatform.User(), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
}
