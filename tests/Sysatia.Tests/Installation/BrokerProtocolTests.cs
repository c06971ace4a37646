using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

/// <summary>
/// The test plays the broker on the other end of a pipe, reading and writing the frames byte by
/// byte as a broker program would.
/// </summary>
public sealed class BrokerProtocolTests : IAsyncLifetime
{
    private readonly string name = "sysatia-broker-" + Guid.NewGuid().ToString("N");
    private NamedPipeServerStream connection = null!;
    private NamedPipeClientStream broker = null!;

    public async Task InitializeAsync()
    {
        connection = new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        broker = new(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(connection.WaitForConnectionAsync(), broker.ConnectAsync());
    }

    public async Task DisposeAsync()
    {
        await broker.DisposeAsync();
        await connection.DisposeAsync();
    }

    private async Task<JsonElement> ReadCommand()
    {
        byte[] header = new byte[4];
        await broker.ReadExactlyAsync(header);
        byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await broker.ReadExactlyAsync(body);
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    private async Task Answer(string nonce, int exitCode, params string[] lines)
    {
        string context = $"{{\"Phase\":\"context\",\"OwnerSid\":\"{MachineClientTests.Owner}\",\"LocalAppData\":{JsonSerializer.Serialize(MachineClientTests.LocalAppData)}}}";
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Protocol = 4, Version = 1, Nonce = nonce, ExitCode = exitCode, Reply = string.Join("\n", [context, .. lines]) + "\n"
        });
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await broker.WriteAsync(header);
        await broker.WriteAsync(body);
    }

    private Task<MachineResult> Run(MachineOperation operation, int? port = null, string? request = null) =>
        MachineClient.Exchange(connection, 2, operation, port is not null, port, MachineClientTests.Owner, MachineClientTests.LocalAppData,
            CancellationToken.None, request, request is not null);

    [Fact]
    public async Task HelperRunsThroughTheBrokerConnection()
    {
        Task<MachineResult> running = Run(MachineOperation.Prepare, 48732);
        JsonElement command = await ReadCommand();
        Assert.Equal(4, command.GetProperty("Protocol").GetInt32());
        Assert.Equal(2u, command.GetProperty("Helper").GetUInt32());
        Assert.Equal("Prepare", command.GetProperty("Operation").GetString());
        Assert.True(command.GetProperty("Consent").GetBoolean());
        Assert.Equal(48732, command.GetProperty("Port").GetInt32());
        await Answer(command.GetProperty("Nonce").GetString()!, 3010,
            "{\"Phase\":\"complete\",\"Code\":3010,\"Operation\":\"Prepare\",\"Version\":\"1.4.0.0\"}");

        MachineResult result = await running;

        Assert.Equal(3010, result.ExitCode);
        Assert.Equal(2, result.Messages.Length);
    }

    [Fact]
    public async Task AnswerToAnotherCommandIsRefused()
    {
        Task<MachineResult> running = Run(MachineOperation.Remove);
        await ReadCommand();
        await Answer(new string('0', 32), 0, "{\"Phase\":\"complete\",\"Code\":0}");

        await Assert.ThrowsAsync<InvalidDataException>(() => running);
    }

    [Fact]
    public async Task FailedHelperIsReportedWithItsMessage()
    {
        string request = Guid.NewGuid().ToString("N");
        Task<MachineResult> running = Run(MachineOperation.UpgradeDokany, request: request);
        JsonElement command = await ReadCommand();
        Assert.Equal(request, command.GetProperty("RemovalRequest").GetString());
        await Answer(command.GetProperty("Nonce").GetString()!, 1603, "{\"Phase\":\"error\",\"Message\":\"Dokany refuse.\"}");

        IOException error = await Assert.ThrowsAsync<IOException>(() => running);
        Assert.Contains("Dokany refuse.", error.Message);
    }

    [Fact]
    public void CommandRefusesWhatAHelperWouldNotAccept()
    {
        string nonce = new('a', 32), request = Guid.NewGuid().ToString("N");
        BrokerProtocol.Command(4, 1, 0, MachineOperation.RemoveCertificate, nonce, false, null, request, true);
        Assert.Throws<InvalidDataException>(() => BrokerProtocol.Command(3, 1, 0, MachineOperation.Probe, nonce, false, null, null, false));
        Assert.Throws<ArgumentException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.Probe, "not-a-nonce", false, null, null, false));
        Assert.Throws<ArgumentException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.Probe, nonce, false, null, request, true));
        Assert.Throws<ArgumentException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.RemoveDokany, nonce, false, null, null, false));
        Assert.Throws<ArgumentException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.RemoveDokany, nonce, false, null, request.ToUpperInvariant(), true));
        Assert.Throws<ArgumentOutOfRangeException>(() => BrokerProtocol.Command(4, 1, 0, MachineOperation.Prepare, nonce, true, 0, null, false));
    }
}
