using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

/// <summary>
/// The client side of Sysatia.Setup.Broker.exe: the broker is started once, with one authorisation
/// prompt, as "--protocol=N --connection=NAME"; it connects to the pipe NAME that this process
/// serves and answers BrokerProtocol commands on it until the pipe is closed, then exits with 0.
/// </summary>
internal sealed class BrokerLaunch : IAsyncDisposable
{
    private readonly ExecutableLease lease;
    private readonly NamedPipeServerStream connection;
    private readonly Process process;

    private BrokerLaunch(ExecutableLease lease, NamedPipeServerStream connection, Process process)
    {
        this.lease = lease;
        this.connection = connection;
        this.process = process;
    }

    internal Stream Connection => connection;

    /// <summary>
    /// Opens the file under a lease and compares its SHA-256 with the expected one (hex, either
    /// case); the lease comes back rewound and is released on a mismatch.
    /// </summary>
    internal static async Task<ExecutableLease> Verify(string path, string sha256, CancellationToken cancellationToken = default)
    {
        if (!BrokerStorage.Hash(sha256)) throw new InvalidDataException("Empreinte de programme invalide.");
        ExecutableLease lease = new(path);
        try
        {
            byte[] actual = await SHA256.HashDataAsync(lease.Stream, cancellationToken);
            if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(sha256)))
                throw new InvalidDataException("Ce programme ne correspond pas à cette fabrication.");
            lease.Stream.Position = 0;
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The broker's file stays leased while it runs, so the verified bytes are the ones Windows runs.
    /// </summary>
    internal static async Task<BrokerLaunch> Start(string brokerPath, string sha256, int protocol)
    {
        ExecutableLease lease = await Verify(brokerPath, sha256);
        string name = "Sysatia.Setup.Broker." + Guid.NewGuid().ToString("N");
        NamedPipeServerStream connection = new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            var (process, connected) = await Launch(connection, lease.Path,
                FormattableString.Invariant($"--protocol={protocol} --connection={name}"));
            if (!connected)
            {
                using (process)
                    throw new IOException(FormattableString.Invariant($"Le lanceur d'installation s'est arrêté avant de répondre ({process.ExitCode})."));
            }
            return new BrokerLaunch(lease, connection, process);
        }
        catch
        {
            await connection.DisposeAsync();
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Starts an elevated program that is to connect to the pipe, and waits until it has connected or
    /// has ended. The wait begins before the start, so an early connection is never missed.
    /// Windows' refused authorisation surfaces as Win32Exception 1223 from Process.Start and is kept
    /// as it is: callers treat that code as a cancellation.
    /// </summary>
    internal static async Task<(Process Process, bool Connected)> Launch(NamedPipeServerStream pipe, string path, string arguments)
    {
        using CancellationTokenSource stop = new();
        Task connection = pipe.WaitForConnectionAsync(stop.Token);
        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true, Verb = "runas" })
                ?? throw new IOException("Windows n'a pas démarré le programme autorisé.");
        }
        catch
        {
            stop.Cancel();
            await Abandon(connection);
            throw;
        }
        if (await Task.WhenAny(connection, process.WaitForExitAsync()) != connection)
        {
            stop.Cancel();
            await Abandon(connection);
        }
        return (process, connection.IsCompletedSuccessfully);
    }

    /// <summary>
    /// Starts a verified helper with its arguments and the pipe it answers on (--reply=NAME, last)
    /// and reads what it writes there; a helper that ends without connecting gives an empty stream.
    /// </summary>
    internal static async Task<(int ExitCode, T Reply)> RunHelper<T>(string path, string[] arguments, Func<Stream, Task<T>> read)
    {
        string name = "Sysatia.Machine." + Guid.NewGuid().ToString("N");
        using NamedPipeServerStream pipe = new(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var (process, connected) = await Launch(pipe, path, string.Join(' ', [.. arguments, "--reply=" + name]));
        using (process)
        {
            T reply = await read(connected ? pipe : Stream.Null);
            await process.WaitForExitAsync();
            return (process.ExitCode, reply);
        }
    }

    private static async Task Abandon(Task connection)
    {
        try { await connection; }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Closing the connection asks the broker to stop; only its exit with 0 within the delay confirms
    /// the shutdown. The process handle and the lease are released either way.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await connection.DisposeAsync();
            using CancellationTokenSource limit = new(TimeSpan.FromSeconds(30));
            try { await process.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException) { throw new IOException("Le lanceur d'installation ne s'est pas arrêté."); }
            if (process.ExitCode != 0)
                throw new IOException(FormattableString.Invariant($"Le lanceur d'installation s'est arrêté sur une erreur ({process.ExitCode})."));
        }
        finally
        {
            process.Dispose();
            lease.Dispose();
        }
    }
}

/// <summary>
/// Messages on the broker connection, each a frame: a 4-byte little-endian length (1 byte to 1 MiB)
/// followed by that many bytes of UTF-8 JSON.
/// Command: {"Protocol":4,"Version":1,"Helper":index,"Operation":"name","Nonce":"32 hex",
/// "Consent":bool,"Port":int|null,"RemovalRequest":"guid"|null,"RemovalConsent":bool}; the broker
/// runs helper-index with MachineClient.Arguments of these values.
/// Answer: {"Protocol":4,"Version":1,"Nonce":"the command's","ExitCode":int,"Reply":"the helper's
/// JSON lines"}; a broker that cannot run the helper answers a failing code with an "error" line.
/// </summary>
internal static class BrokerProtocol
{
    internal const int Protocol = 4, Version = 1;
    private const int MaxFrame = 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 4,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal sealed record CommandMessage(int Protocol, int Version, uint Helper, string Operation, string Nonce,
        bool Consent, int? Port, string? RemovalRequest, bool RemovalConsent);

    private sealed record AnswerMessage(int Protocol, int Version, string Nonce, int ExitCode, string Reply);

    /// <summary>
    /// The arguments are checked with the same rules as a direct helper run, so a command the broker
    /// receives is one a helper accepts. Laboratory preparations never go through the broker.
    /// </summary>
    internal static byte[] Command(int protocol, int version, uint helper, MachineOperation operation, string nonce, bool consent, int? port, string? removalRequest, bool removalConsent)
    {
        if (protocol != Protocol || version != Version)
            throw new InvalidDataException("Protocole du lanceur d'installation non pris en charge.");
        if (nonce is not { Length: 32 } || !nonce.All(char.IsAsciiHexDigit))
            throw new ArgumentException("Identifiant de commande invalide.", nameof(nonce));
        MachineClient.Arguments(operation, consent, port, false, removalRequest, removalConsent);
        return Frame(new CommandMessage(
            protocol, version, helper, operation.ToString(), nonce, consent, port, removalRequest, removalConsent));
    }

    /// <summary>
    /// The broker's answer to the command with this nonce: the helper's exit code and JSON lines.
    /// </summary>
    internal static byte[] AnswerFrame(string nonce, int exitCode, string reply) =>
        Frame(new AnswerMessage(Protocol, Version, nonce, exitCode, reply));

    private static byte[] Frame<T>(T message)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (body.Length > MaxFrame) throw new InvalidDataException("Message du lanceur d'installation hors limites.");
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>
    /// The broker's side: reads the next command and the helper arguments it stands for, checked
    /// as Command checks them; null when the installer has closed the connection between commands.
    /// </summary>
    internal static async Task<(CommandMessage Command, string[] Arguments)?> ReadCommand(Stream connection, CancellationToken cancellationToken)
    {
        if (await ReadFrame(connection, true, cancellationToken) is not { } body) return null;
        CommandMessage command = JsonSerializer.Deserialize<CommandMessage>(body, Json)
            ?? throw new InvalidDataException("Commande du lanceur d'installation absente.");
        if (command.Protocol != Protocol || command.Version != Version || command.Nonce is not { Length: 32 } || !command.Nonce.All(char.IsAsciiHexDigit)
            || !Enum.TryParse(command.Operation, false, out MachineOperation operation) || operation.ToString() != command.Operation)
            throw new InvalidDataException("Commande du lanceur d'installation invalide.");
        return (command, MachineClient.Arguments(operation, command.Consent, command.Port, false, command.RemovalRequest, command.RemovalConsent));
    }

    private static async Task<byte[]?> ReadFrame(Stream connection, bool endAllowed, CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        int read = await connection.ReadAtLeastAsync(header, 4, false, cancellationToken);
        if (read == 0 && endAllowed) return null;
        if (read != 4) throw new EndOfStreamException();
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 1 or > MaxFrame)
            throw new InvalidDataException("Message du lanceur d'installation hors limites.");
        byte[] body = new byte[length];
        await connection.ReadExactlyAsync(body, cancellationToken);
        return body;
    }

    /// <summary>
    /// Reads one answer frame; an answer of another protocol or for another command is refused.
    /// </summary>
    internal static async Task<(int ExitCode, byte[] Reply)> Answer(Stream connection, string nonce, CancellationToken cancellationToken)
    {
        byte[] body = (await ReadFrame(connection, false, cancellationToken))!;
        AnswerMessage answer = JsonSerializer.Deserialize<AnswerMessage>(body, Json)
            ?? throw new InvalidDataException("Réponse du lanceur d'installation absente.");
        if (answer.Protocol != Protocol || answer.Version != Version || answer.Nonce != nonce || answer.Reply is null)
            throw new InvalidDataException("La réponse du lanceur d'installation ne correspond pas à sa commande.");
        return (answer.ExitCode, Encoding.UTF8.GetBytes(answer.Reply));
    }
}
