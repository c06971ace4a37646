using System.ComponentModel;
using System.Globalization;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sysatia.Installation;

/// <summary>
/// Sysatia.Machine.exe, the elevated machine helper of one release: it runs the one
/// MachineOperation its command line names and answers on the pipe named by --reply, in the JSON
/// lines MachineReply reads: the account's context, then "complete", or an "error" line.
/// </summary>
internal static class MachineHelper
{
    /// <summary>
    /// The release this helper belongs to, as the installer's manifest names it.
    /// </summary>
    internal static string Version => typeof(MachineHelper).Assembly.GetName().Version!.ToString(4);

    private static async Task<int> Main(string[] args)
    {
        // Without a pipe there is no one to answer; Windows' "invalid parameter" is the only reply.
        if (MachineRequest.ReplyName(args) is not { } name) return 87;
        using NamedPipeClientStream pipe = new(".", name, PipeDirection.Out, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(30_000); }
        catch (TimeoutException) { return 1460; }
        return await Answer(args, pipe);
    }

    /// <summary>
    /// Reads the command line, does the operation and answers; a failure, an unknown argument or a
    /// Windows facility missing here included, becomes an "error" line and a failing exit code.
    /// </summary>
    internal static async Task<int> Answer(string[] args, Stream pipe)
    {
        MachineAnswer answer = new(pipe);
        try
        {
            MachineRequest request = MachineRequest.Read(args);
            string owner = InstallationResumePlatform.User();
            await answer.Context(owner, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            MachineReceipt receipt = await Perform(request, owner);
            await answer.Complete(request, receipt);
            return receipt.Code;
        }
        catch (Exception error)
        {
            try { await answer.Error(error.Message); }
            catch (IOException) { }
            return error is Win32Exception { NativeErrorCode: not (0 or 3010) } native ? native.NativeErrorCode : 1;
        }
    }

    private static Task<MachineReceipt> Perform(MachineRequest request, string owner) => request.Operation switch
    {
        MachineOperation.Probe => Task.FromResult(new MachineReceipt(0)),
        MachineOperation.Prepare => MachineNetwork.Prepare(owner, request.Consent, request.Port),
        MachineOperation.Remove => Task.FromResult(MachineNetwork.Remove(owner)),
        MachineOperation.InspectPayload => MachinePayload.Inspect(),
        MachineOperation.PreparePayload => MachinePayload.Prepare(owner),
        MachineOperation.CommitPayload => MachinePayload.Commit(owner),
        MachineOperation.ReleasePayload => Task.FromResult(MachinePayload.Release(owner)),
        MachineOperation.RemoveDokany => DokanyPackage.Remove(request.Request!, request.RemovalConsent),
        MachineOperation.RemoveCertificate => Task.FromResult(ProductCertificate.Remove(request.Request!, request.RemovalConsent)),
        MachineOperation.UpgradeDokany => DokanyPackage.Upgrade(request.RemovalConsent),
        _ => throw new ArgumentOutOfRangeException(nameof(request)),
    };

    /// <summary>
    /// The SHA-256 of this helper's own file, the MachineSHA256 of its release's manifest.
    /// </summary>
    internal static string OwnSHA256()
    {
        using FileStream self = new(Environment.ProcessPath!, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(self));
    }
}

/// <summary>
/// The helper's command line, exactly as MachineClient.Arguments writes it, then --reply=NAME.
/// </summary>
internal sealed record MachineRequest(MachineOperation Operation, bool Consent, int? Port, bool Laboratory, string? Request, bool RemovalConsent, string Reply)
{
    internal static string? ReplyName(string[] args) =>
        args is [.., var last] && last.StartsWith("--reply=", StringComparison.Ordinal) && last.Length > 8 ? last[8..] : null;

    /// <summary>
    /// Any other form, order or combination is refused: the line must be the one the client writes
    /// for the values read from it.
    /// </summary>
    internal static MachineRequest Read(string[] args)
    {
        string reply = ReplyName(args) ?? throw new ArgumentException("Canal de réponse absent.", nameof(args));
        if (args.Length < 2 || !Enum.TryParse(args[0], false, out MachineOperation operation) || operation.ToString() != args[0])
            throw new ArgumentException("Opération inconnue.", nameof(args));
        bool consent = false, laboratory = false, removalConsent = false;
        int? port = null;
        string? request = null;
        foreach (string argument in args[1..^1])
        {
            if (argument == "--consent") consent = true;
            else if (argument == "--laboratory") laboratory = true;
            else if (argument == "--removal-consent") removalConsent = true;
            else if (argument.StartsWith("--server-port=", StringComparison.Ordinal)
                && int.TryParse(argument[14..], NumberStyles.None, CultureInfo.InvariantCulture, out int value)) port = value;
            else if (argument.StartsWith("--request=", StringComparison.Ordinal)) request = argument[10..];
            else throw new ArgumentException("Argument inconnu : " + argument, nameof(args));
        }
        if (!MachineClient.Arguments(operation, consent, port, laboratory, request, removalConsent).SequenceEqual(args[..^1]))
            throw new ArgumentException("Les arguments de l'auxiliaire ne sont pas ceux de l'installateur.", nameof(args));
        return new(operation, consent, port, laboratory, request, removalConsent, reply);
    }
}

/// <summary>
/// What an operation reports beside its exit code: a status name, the driver installer's code,
/// the certificate's SHA-256 or the payload files' state.
/// </summary>
internal sealed record MachineReceipt(int Code, string? Status = null, int? InstallerCode = null, string? Certificate = null, string? Files = null);

/// <summary>
/// Writes the reply, one JSON object a line, each with its "Phase".
/// </summary>
internal sealed class MachineAnswer(Stream pipe)
{
    internal Task Context(string owner, string localAppData) =>
        Line(new() { ["Phase"] = "context", ["OwnerSid"] = owner, ["LocalAppData"] = localAppData });

    /// <summary>
    /// "Code" is the exit code; a request-bound operation names its request.
    /// </summary>
    internal Task Complete(MachineRequest request, MachineReceipt receipt)
    {
        Dictionary<string, object> line = new()
        {
            ["Phase"] = "complete", ["Code"] = receipt.Code, ["Operation"] = request.Operation.ToString(), ["Version"] = MachineHelper.Version
        };
        if (request.Request is not null) line["Request"] = request.Request;
        if (receipt.Status is not null) line["Status"] = receipt.Status;
        if (receipt.InstallerCode is { } installerCode) line["InstallerCode"] = installerCode;
        if (receipt.Certificate is not null) line["Certificate"] = receipt.Certificate;
        if (receipt.Files is not null) line["Files"] = receipt.Files;
        return Line(line);
    }

    /// <summary>
    /// The message is cut short enough to stay within the line length the client reads.
    /// </summary>
    internal Task Error(string message) =>
        Line(new() { ["Phase"] = "error", ["Message"] = message.Length > 1000 ? message[..1000] : message });

    private async Task Line(Dictionary<string, object> message)
    {
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(message));
        await pipe.WriteAsync("\n"u8.ToArray());
        await pipe.FlushAsync();
    }
}
