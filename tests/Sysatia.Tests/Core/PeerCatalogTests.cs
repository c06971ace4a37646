/*
 * Checks PeerCatalog.Query against a configuration that pairs two computers. One computer is a
 * live FileServer, and the other is a port with nothing listening. Query reports each computer's
 * result through a callback, returns all of them, and calls a second callback for each computer
 * that authenticated.
 */
using System.Net;
using System.Net.Sockets;
using Sysatia.Core;

namespace Sysatia.Tests;

public sealed class PeerCatalogTests : IDisposable
{
    private readonly CoreFixture fixture = new();

    public void Dispose() => fixture.Dispose();

    [Fact]
    public async Task EachPairedComputerIsReportedWithItsAnswerOrAsUnreachable()
    {
        using var owner = CoreFixture.Certificate("owner");
        using var silent = CoreFixture.Certificate("silent");
        using var self = CoreFixture.Certificate("self");
        // The owner pairs "self", so self's connection is authorized even though the owner shares
        // nothing.
        var ownerStore = fixture.Store("Propriétaire", owner, CoreFixture.Known("Moi", self));
        await using var server = new FileServer(ownerStore, owner);
        server.Start(IPAddress.Loopback, 0);
        // A port is bound and released at once, so a connection to it finds nothing listening.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The owner is stored as "Ancien nom"; the result carries the name the server answers
        // with.
        var config = fixture.Store("Moi", self,
            CoreFixture.Known("Ancien nom", owner, server.Port), CoreFixture.Known("Éteint", silent, closedPort)).Read();
        var reported = new List<PeerResult>();
        var authenticated = new List<KnownComputer>();

        var results = await PeerCatalog.Query(config, [], self, result => { lock (reported) reported.Add(result); return Task.CompletedTask; },
            computer => { lock (authenticated) authenticated.Add(computer); });

        Assert.Equal(2, reported.Count);
        var answered = results.Single(r => r.Error is null);
        Assert.Equal(("Propriétaire", server.Port), (answered.Computer.Name, answered.Computer.Port));
        Assert.Empty(answered.Shares);
        Assert.Equal("Propriétaire", Assert.Single(authenticated).Name);
        // The unreachable computer is reported with an error text, not left out.
        Assert.StartsWith("Injoignable", results.Single(r => r.Error is not null).Error);
    }
}
