using System.ComponentModel;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

/// <summary>
/// Sysatia.Setup.Broker.exe: started once, elevated, as "--protocol=2 --connection=NAME", it
/// connects to the installer's pipe NAME and answers each BrokerProtocol command by running the
/// helper it names, until the installer closes the pipe; then it exits with 0.
/// </summary>
internal static class SetupBroker
{
    private static async Task<int> Main(string[] args)
    {
        if (args is not ["--protocol=2", var connection] || !connection.StartsWith("--connection=", StringComparison.Ordinal) || connection.Length == 13)
            return 87;
        using NamedPipeClientStream pipe = new(".", connection[13..], PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(30_000); }
        catch (TimeoutException) { return 1460; }
        using BrokerHelpers helpers = BrokerHelpers.Load(AppContext.BaseDirectory);
        return await Serve(pipe, helpers.Run);
    }

    /// <summary>
    /// A command the broker cannot carry out is answered with a failing code and an "error" line,
    /// which the installer reads as a failed helper.
    /// </summary>
    internal static async Task<int> Serve(Stream connection, Func<uint, string[], Task<(int ExitCode, string Reply)>> run)
    {
        while (await BrokerProtocol.ReadCommand(connection, CancellationToken.None) is { } next)
        {
            (int exitCode, string reply) answer;
            try { answer = await run(next.Command.Helper, next.Arguments); }
            catch (Exception error)
            {
                answer = (error is Win32Exception { NativeErrorCode: not (0 or 3010) } native ? native.NativeErrorCode : 1,
                    JsonSerializer.Serialize(new { Phase = "error", error.Message }) + "\n");
            }
            await connection.WriteAsync(BrokerProtocol.AnswerFrame(next.Command.Nonce, answer.exitCode, answer.reply));
            await connection.FlushAsync();
        }
        return 0;
    }
}

/// <summary>
/// The helpers of this broker's package, as the installer's descriptor of that package
/// (InstallationBrokerDescriptor) lists them; embedded in the broker at build time.
/// </summary>
internal sealed record BrokerCatalogue(InstallationBrokerHelper[] Helpers)
{
    public BrokerStorageDescriptor? Storage { get; init; }
    public bool MaintenanceHelper { get; init; }
    public bool RetainedPredecessors { get; init; }
}

/// <summary>
/// Rebuilds or finds each helper where the installer's package places it, verifies it against the
/// catalogue, and runs it as MachineClient.Run does.
/// </summary>
internal sealed class BrokerHelpers(string directory, BrokerCatalogue? catalogue) : IDisposable
{
    /// <summary>
    /// MachineReply reads at most 16 lines of 8192 characters, and the helper writes ASCII JSON:
    /// a longer reply would be refused there, and it also fits one frame.
    /// </summary>
    private const int ReplyLimit = 16 * 8193;

    private BrokerStorage? storage;

    internal static BrokerHelpers Load(string directory)
    {
        using Stream? embedded = typeof(BrokerHelpers).Assembly.GetManifestResourceStream("Sysatia.Setup.Broker.Helpers.json");
        return new(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)), embedded is null ? null
            : JsonSerializer.Deserialize<BrokerCatalogue>(embedded, new JsonSerializerOptions { MaxDepth = 8, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow }));
    }

    internal async Task<(int ExitCode, string Reply)> Run(uint index, string[] arguments)
    {
        // The lease keeps the verified helper from being replaced until it has ended.
        using ExecutableLease helper = await Prepare(index);
        return await BrokerLaunch.RunHelper(helper.Path, arguments, Reply);
    }

    private static async Task<string> Reply(Stream pipe)
    {
        using MemoryStream reply = new();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await pipe.ReadAsync(buffer)) != 0)
        {
            if (reply.Length + read > ReplyLimit) throw new InvalidDataException("La réponse de l'auxiliaire est trop longue.");
            reply.Write(buffer, 0, read);
        }
        return new UTF8Encoding(false, true).GetString(reply.ToArray());
    }

    /// <summary>
    /// As InstallationBrokerPackage lays them out: stored helpers are rebuilt from
    /// helpers.index.json and helpers.blocks (with retained predecessors only the first is
    /// stored); the others are helper-N.exe beside the broker, or the maintenance folder's
    /// Sysatia.Machine.exe above it.
    /// </summary>
    private async Task<ExecutableLease> Prepare(uint index)
    {
        if (catalogue is null) throw new IOException("Ce lanceur ne contient pas le catalogue de ses auxiliaires.");
        if (index >= catalogue.Helpers.Length) throw new InvalidDataException("L'auxiliaire demandé n'appartient pas au catalogue de ce lanceur.");
        int helper = (int)index;
        if (catalogue.Storage is { } stored && (helper == 0 || !catalogue.RetainedPredecessors))
        {
            storage ??= new BrokerStorage(directory, stored, catalogue.RetainedPredecessors ? catalogue.Helpers[..1] : catalogue.Helpers);
            return await storage.Prepare(helper);
        }
        string path = catalogue.MaintenanceHelper
            ? Path.Combine(Path.GetDirectoryName(directory)!, "Sysatia.Machine.exe")
            : Path.Combine(directory, $"helper-{helper}.exe");
        return await BrokerStorage.Verify(path, catalogue.Helpers[helper], CancellationToken.None);
    }

    public void Dispose() => storage?.Dispose();
}
