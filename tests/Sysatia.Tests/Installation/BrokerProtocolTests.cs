/*
 * Connects the installer's MachineClient and SetupBroker.Serve over a private named pipe, with the
 * test standing in for the helper the broker would launch. InitializeAsync creates both ends and
 * waits until they are connected before a test runs. The tests check which arguments an operation
 * turns into, how the helper's exit code and JSON lines come back, that an answer to another
 * command or a failed or uncatalogued helper raises an error, and which argument combinations
 * BrokerProtocol.Command refuses.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

/// <summary>
/// The installer's client code on one end of a pipe and Sysatia.Setup.Broker.exe's loop on the
/// other; the test plays the helper the broker runs.
/// </summary>
public sealed class BrokerProtocolTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own pipe name, so no two tests share a pipe.
    /// </summary>
    private readonly string name = "sysatia-broker-" + Guid.NewGuid().ToString("N");
    private NamedPipeServerStream connection = null!;
    private NamedPipeClientStream broker = null!;

    public async Task InitializeAsync()
    {
        // Accepts a single client.
        connection = new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        broker = new(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(connection.WaitForConnectionAsync(), broker.ConnectAsync());
    }

    public async Task DisposeAsync()
    {
        await broker.DisposeAsync();
        await connection.DisposeAsync();
    }

    /// <summary>A helper's JSON lines, after the context of the account that started it.</summary>
    private static string Reply(params string[] lines) => string.Join("\n",
        [$"{{\"Phase\":\"context\",\"OwnerSid\":\"{MachineClientTests.Owner}\",\"LocalAppData\":{JsonSerializer.Serialize(MachineClientTests.LocalAppData)}}}", .. lines]) + "\n";

    /// <summary>
    /// Sends the operation for helper index 2, with one flag true exactly when a port is given and
    /// another exactly when a request id is given.
    /// </summary>
    private Task<MachineResult> Run(MachineOperation operation, int? port = null, string? request = null) =>
        MachineClient.Exchange(connection, 2, operation, port is not null, port, MachineClientTests.Owner, MachineClientTests.LocalAppData,
            CancellationToken.None, request, request is not null);

    [Fact]
    public async Task HelperRunsThroughTheBroker()
    {
        (uint Index, string[] Arguments)? ran = null;
        Task<int> serving = SetupBroker.Serve(broker, (index, arguments) =>
        {
            ran = (index, arguments);
            // The helper exits 3010 and writes a completion line after the context line.
            return Task.FromResult((3010, Reply("{\"Phase\":\"complete\",\"Code\":3010,\"Operation\":\"Prepare\",\"Version\":\"1.4.0.0\"}")));
        });

        MachineResult result = await Run(MachineOperation.Prepare, 48732);

        Assert.Equal(2u, ran!.Value.Index);
        // Index 2 and the port came through, and Prepare also gained --consent.
        Assert.Equal(["Prepare", "--consent", "--server-port=48732"], ran.Value.Arguments);
        Assert.Equal(3010, result.ExitCode);
        // Two messages: the context line and the completion line.
        Assert.Equal(2, result.Messages.Length);
        // Closing the client's end ends the broker's loop, which returns 0.
        await connection.DisposeAsync();
        Assert.Equal(0, await serving);
    }

    [Fact]
    public async Task AnswerToAnotherCommandIsRefused()
    {
        Task<MachineResult> running = Run(MachineOperation.Remove);
        // The test reads the command as the broker would, then answers under a made-up nonce
        // rather than the command's own, so the client must reject the answer.
        await BrokerProtocol.ReadCommand(broker, CancellationToken.None);
        await broker.WriteAsync(BrokerProtocol.AnswerFrame(new string('0', 32), 0, Reply("{\"Phase\":\"complete\",\"Code\":0}")));

        await Assert.ThrowsAsync<InvalidDataException>(() => running);
    }

    [Fact]
    public async Task FailedHelperIsReportedWithItsMessage()
    {
        string request = Guid.NewGuid().ToString("N");
        string[]? ran = null;
        _ = SetupBroker.Serve(broker, (_, arguments) =>
        {
            ran = arguments;
            // Exit code 1603 with an error line, which the client is expected to raise as an
            // IOException carrying the message.
            return Task.FromResult((1603, Reply("{\"Phase\":\"error\",\"Message\":\"Dokany refuse.\"}")));
        });

        IOException error = await Assert.ThrowsAsync<IOException>(() => Run(MachineOperation.UpgradeDokany, request: request));

        Assert.Contains("Dokany refuse.", error.Message);
        // UpgradeDokany with a request id also passes --removal-consent.
        Assert.Equal(["UpgradeDokany", "--request=" + request, "--removal-consent"], ran);
    }

    [Fact]
    public async Task BrokerRefusesAHelperThatIsNotTheCataloguedOne()
    {
        string directory = Directory.CreateTempSubdirectory("sysatia-broker-").FullName;
        try
        {
            // The catalogue holds the hash of bytes 1,2,3 while helper-0.exe holds 1,2,4, so the
            // broker refuses to run it and the refusal reaches the client as an IOException; the
            // loop still ends with 0.
            byte[] catalogued = [1, 2, 3];
            File.WriteAllBytes(Path.Combine(directory, "helper-0.exe"), [1, 2, 4]);
            using BrokerHelpers helpers = new(directory, new([new("1.4.0.0", 3, Convert.ToHexString(SHA256.HashData(catalogued)))]));
            Task<int> serving = SetupBroker.Serve(broker, helpers.Run);

            IOException error = await Assert.ThrowsAsync<IOException>(() => MachineClient.Exchange(connection, 0, MachineOperation.Probe, false, null,
                MachineClientTests.Owner, MachineClientTests.LocalAppData, CancellationToken.None));

            Assert.Contains("ne correspond pas à cette fabrication", error.Message);
            await connection.DisposeAsync();
            Assert.Equal(0, await serving);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void CommandRefusesWhatAHelperWouldNotAccept()
    {
        string nonce = new('a', 32), request = Guid.NewGuid().ToString("N");
        // This combination is accepted; each call below changes one thing and is refused: a first
        // argument of 3, a malformed nonce, a request id Probe does not take, RemoveDokany without
        // one, and port 0.
        BrokerProtocol.Command(4, 1, 0, MachineOperation.RemoveCertificate, nonce, false, null, request, true);
        Assert.Throws<InvalidDataException>(() => BrokerProtocol.Command(3, 1, 0, MachineOperation.Probe, nonce, false, null, null, false));
        Assert.Throws<ArgumentException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.Probe, "not-a-nonce", false, null, null, false));
        Assert.Throws<ArgumentException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.Probe, nonce, false, null, request, true));
        Assert.Throws<ArgumentException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.RemoveDokany, nonce, false, null, null, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.Prepare, nonce, true, 0, null, false));
    }
}
