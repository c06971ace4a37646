/*
 * Drives FileServer through a RemoteConnection that presents the guest certificate and pins the
 * host's fingerprint. One server takes its authorization from a ConfigurationStore and cuts off a
 * guest once the guest is removed from that store. The other serves a folder directly, with a
 * rights callback that always answers Modify, to show that malformed envelopes get error codes
 * while the connection stays usable.
 */
using System.Net;
using Sysatia.Core;

namespace Sysatia.Tests;

public sealed class FileServerTests : IDisposable
{
    private readonly CoreFixture fixture = new();
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 host = CoreFixture.Certificate("host");
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 guest = CoreFixture.Certificate("guest");

    public void Dispose() { host.Dispose(); guest.Dispose(); fixture.Dispose(); }

    /// <summary>
    /// The guest connects with its own certificate and accepts only a server whose fingerprint is
    /// the host's.
    /// </summary>
    private RemoteConnection Connect(FileServer server) =>
        new("127.0.0.1", server.Port, guest, CoreFixture.Fingerprint(host));

    /// <summary>
    /// Port 0 lets the system choose, and server.Port reports the bound port afterwards.
    /// </summary>
    private static FileServer Started(FileServer server)
    {
        server.Start(IPAddress.Loopback, 0);
        return server;
    }

    [Fact]
    public async Task AnUnknownComputerIsRefusedAndARemovedOneIsCutOff()
    {
        var store = fixture.Store("Hôte", host, CoreFixture.Known("Invité", guest));
        await using var server = Started(new FileServer(store, host));
        using var connection = Connect(server);
        // While the guest is still a known computer, catalog succeeds with 0.
        Assert.Equal(0, connection.Call(new Request { Op = "catalog" }).Error);

        var current = store.Read();
        store.Save(current with { Computers = [] }, current.Revision);
        // The server re-reads the authorization every second and retires the session.
        for (var wait = 0; !connection.Failed && wait < 100; wait++) await Task.Delay(50);
        using var refused = Connect(server);

        // Both the session that was retired and a new connection attempt answer 64.
        Assert.True(connection.Failed);
        Assert.Equal(64, connection.Call(new Request { Op = "catalog" }).Error);
        Assert.Equal(64, refused.Call(new Request { Op = "catalog" }).Error);
    }

    [Fact]
    public async Task EnvelopesOutsideTheProtocolAreAnsweredWithoutRunning()
    {
        Directory.CreateDirectory(Path.Combine(fixture.Root, "share"));
        // This constructor serves a folder with a rights delegate instead of a configuration
        // store.
        await using var server = Started(new FileServer(Path.Combine(fixture.Root, "share"), host, _ => ShareRight.Modify));
        using var connection = Connect(server);

        // Two hello calls: the first must answer 0 and the second must return Flag true.
        Assert.Equal((0, true), (connection.Call(new Request { Op = "hello" }).Error, connection.Call(new Request { Op = "hello" }).Flag));
        // write and length travel as version 2, everything else as version 1.
        Assert.Equal(1306, connection.Call(new Request { Op = "write", Handle = 1, Data = [1] }).Error);
        // Sending hello as version 2 is refused the same way.
        Assert.Equal(1306, connection.Call(new Request { Version = 2, Op = "hello" }).Error);
        // A Query of 121 characters is refused with 87.
        Assert.Equal(87, connection.Call(new Request { Op = "stat", Query = new string('x', 121) }).Error);
        // None of these refusals breaks the connection.
        Assert.False(connection.Failed);
    }
}
