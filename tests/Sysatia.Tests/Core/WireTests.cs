/*
 * Checks that Wire.Receive refuses malformed frames and bounds how long one frame may take to
 * arrive. Each frame is a four-byte little-endian length followed by UTF-8 JSON. The theory feeds
 * such in-memory frames to Receive and checks the type of exception it throws. The fact uses a
 * loopback TCP pair to show that the timeout starts only once bytes begin to arrive.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sysatia.Core;

namespace Sysatia.Tests;

public sealed class WireTests
{
    /// <summary>
    /// The declared length is written apart from the JSON's real byte count, so a frame can claim
    /// more bytes than follow it. Position is rewound so that Receive reads from the header.
    /// </summary>
    private static MemoryStream Frame(int length, string json)
    {
        var stream = new MemoryStream();
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, length);
        stream.Write(header);
        stream.Write(Encoding.UTF8.GetBytes(json));
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// The cases: a 3 MiB length is refused as invalid data. A length of 40 is given for a 13-byte
    /// body, so the stream ends early. A 4-byte body of null is invalid data. A 9-byte body whose
    /// Op is an array fails JSON deserialization.
    /// </summary>
    [Theory]
    [InlineData(3 * 1024 * 1024, "{}", typeof(InvalidDataException))]
    [InlineData(40, "{\"Op\":\"stat\"}", typeof(EndOfStreamException))]
    [InlineData(4, "null", typeof(InvalidDataException))]
    [InlineData(9, "{\"Op\":[]}", typeof(JsonException))]
    public async Task BadFramesAreRefused(int length, string json, Type expected)
    {
        using var stream = Frame(length, json);
        var failure = await Record.ExceptionAsync(() => Wire.Receive<Request>(stream, default, TimeSpan.FromSeconds(5)));
        Assert.IsType(expected, failure);
    }

    [Fact]
    public async Task AFrameMustFinishInTimeOnceItsFirstByteArrives()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var sender = new TcpClient();
        await sender.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var receiver = await listener.AcceptTcpClientAsync();
        listener.Stop();
        var server = sender.GetStream();
        var receive = Wire.Receive<Request>(receiver.GetStream(), default, TimeSpan.FromMilliseconds(300));

        // An idle connection is not cut: nothing has been sent yet.
        await Task.Delay(600);
        Assert.False(receive.IsCompleted);
        // Two bytes are fewer than the four-byte header, so the frame is started but cannot
        // finish, and the 300 ms limit then surfaces as an IOException.
        server.Write([20, 0]);

        await Assert.ThrowsAsync<IOException>(() => receive);
    }
}
