/*
 * Runs DiscoveryService instances on loopback through a DiscoveryTransport built from a port and
 * port + 1, where signed routes are sent. Each service announces itself and keeps a Snapshot of
 * the computers it has heard. For a paired computer it accepts a signed route made by SignRoute
 * from an Announcement, the claimed host address, the sender's certificate and an issue time. When
 * that route is accepted, the paired name replaces the announced one. The last test calls Accept
 * directly, with no network, to show which routes leave the snapshot unchanged.
 */
using System.Net;
using Sysatia.Core;

namespace Sysatia.Tests;

public sealed class DiscoveryTests
{
    /// <summary>
    /// Instances built from the same port share both port numbers, so they hear each other on
    /// loopback; the address source yields nothing.
    /// </summary>
    private static DiscoveryTransport Transport(int port) =>
        new(port, port + 1, IPAddress.Loopback, () => [], TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(3));

    /// <summary>
    /// An empty thumbprint is enough here; Port 48732 is the file port a peer reports for this
    /// computer.
    /// </summary>
    private static HostConfiguration Configuration(string name, params KnownComputer[] computers) =>
        new() { Name = name, CertificateThumbprint = "", Port = 48732, Computers = computers, Shares = [] };

    [Fact]
    public async Task APairedComputerIsFoundOnLoopbackThroughItsSignedRoute()
    {
        using var ownIdentity = CoreFixture.Certificate("own");
        using var peerIdentity = CoreFixture.Certificate("peer");
        // Next(10_000, 32_000) gives 10,000 to 31,999, and doubling gives an even port from 20,000
        // to 63,998, so port + 1 is at most 63,999.
        var port = Random.Shared.Next(10_000, 32_000) * 2;
        // The peer is paired here under the name this computer gave it.
        var paired = CoreFixture.Known("Nom enregistré", peerIdentity);
        // The third argument is the pairing port a peer reports; the peer below gives 48799, which
        // appears as PairingPort.
        await using var own = new DiscoveryService(() => Configuration("Ici", paired), ownIdentity, 48733, Transport(port));
        await using var peer = new DiscoveryService(() => Configuration("Annoncé"), peerIdentity, 48799, Transport(port));
        own.Start();
        peer.Start();

        DiscoveredComputer? found = null;
        // Polls up to 100 times at 50 ms, about five seconds, until the paired name appears; the
        // announced name "Annoncé" may show up first.
        for (var wait = 0; found?.Name != "Nom enregistré" && wait < 100; wait++)
        {
            await Task.Delay(50);
            found = own.Snapshot().SingleOrDefault();
        }

        // Only an accepted signed route replaces the announced name with the paired one.
        Assert.Equal("Nom enregistré", found?.Name);
        // Host and Port come from the peer's configuration, PairingPort from its constructor
        // argument.
        Assert.Equal(("127.0.0.1", 48732, 48799), (found!.Host, found.Port, found.PairingPort));
        // Compared without case, since the two sides may write the hex fingerprint in different
        // cases.
        Assert.Equal(paired.Fingerprint, found.Fingerprint, ignoreCase: true);
        Assert.Equal("127.0.0.1", found.Routes[0].Host);
    }

    [Fact]
    public async Task ASignedRouteHeardOnTheOldPortIsRelayedToAnotherLocalInstance()
    {
        using var ownIdentity = CoreFixture.Certificate("own");
        using var relayIdentity = CoreFixture.Certificate("relay");
        using var peerIdentity = CoreFixture.Certificate("peer");
        var port = Random.Shared.Next(10_000, 32_000) * 2;
        var paired = CoreFixture.Known("Pair", peerIdentity);
        // The relay starts first and holds the old port; this instance only hears the loopback relays.
        await using var relay = new DiscoveryService(() => Configuration("Relais"), relayIdentity, 48733, Transport(port));
        relay.Start();
        // Polls up to 100 times at 50 ms while the relay still reports an Error.
        for (var wait = 0; relay.Error is not null && wait < 100; wait++) await Task.Delay(50);
        await using var own = new DiscoveryService(() => Configuration("Ici", paired), ownIdentity, 48733, Transport(port));
        own.Start();
        // Gives the second instance time to start before routes are sent.
        await Task.Delay(200);

        // The sender binds an ephemeral loopback port, distinct from both instances.
        using var sender = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The announcement claims file port 50_000 and pairing port 50_001 under the paired
        // fingerprint.
        var announcement = new DiscoveryService.Announcement("Sysatia/1", "Pair", 50_000, 50_001, paired.Fingerprint);
        DiscoveredComputer? found = null;
        for (var wait = 0; found is null && wait < 20; wait++)
        {
            // Resent every 100 ms, up to 20 times, to port + 1, which the relay holds; the route
            // can only reach the second instance through the relay.
            await sender.SendAsync(DiscoveryService.SignRoute(announcement, IPAddress.Loopback, peerIdentity, DateTimeOffset.UtcNow),
                new IPEndPoint(IPAddress.Loopback, port + 1));
            await Task.Delay(100);
            found = own.Snapshot().SingleOrDefault(computer => computer.Fingerprint == paired.Fingerprint);
        }

        // The relayed route arrives with the name and port it announced and the loopback host.
        Assert.Equal(("Pair", "127.0.0.1", 50_000), (found?.Name, found?.Host, found?.Port));
    }

    [Fact]
    public async Task SignedRoutesThatAreOlderForgedOrFromAnotherHostAreRefused()
    {
        using var ownIdentity = CoreFixture.Certificate("own");
        using var peerIdentity = CoreFixture.Certificate("peer");
        using var stranger = CoreFixture.Certificate("stranger");
        var paired = CoreFixture.Known("Pair", peerIdentity);
        // Never started; Accept is fed datagrams directly, so the transport port is irrelevant.
        await using var service = new DiscoveryService(() => Configuration("Ici", paired), ownIdentity, 48733, Transport(40_000));
        // Without Start, the paired list is handed over here so Accept can match the pin.
        service.UpdateKnownComputers([paired]);
        var now = DateTimeOffset.UtcNow;
        var announcement = new DiscoveryService.Announcement("Sysatia/1", "Pair", 50_000, 50_001, paired.Fingerprint);
        // Each copy uses a different Port, so any copy that was wrongly accepted would show in the
        // snapshot.
        byte[] Signed(int port, DateTimeOffset issued, string host = "127.0.0.1") =>
            DiscoveryService.SignRoute(announcement with { Port = port }, IPAddress.Parse(host), peerIdentity, issued);

        // The first, current route with Port 50_000 is the one that must survive.
        service.Accept(Signed(50_000, now), IPAddress.Loopback, false, now);
        // An older copy, a copy claiming another host, and a copy signed by another key change nothing.
        service.Accept(Signed(50_002, now.AddSeconds(-1)), IPAddress.Loopback, false, now);
        service.Accept(Signed(50_003, now.AddSeconds(1), "127.0.0.2"), IPAddress.Loopback, false, now);
        // Signed by the stranger's key, then the fingerprint in the UTF-8 text is swapped for the
        // paired one, so the signature no longer matches the pin.
        var forged = DiscoveryService.SignRoute(new("Sysatia/1", "Pair", 50_004, 50_001, CoreFixture.Fingerprint(stranger)),
            IPAddress.Loopback, stranger, now.AddSeconds(2));
        service.Accept(System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(forged)
            .Replace(CoreFixture.Fingerprint(stranger), paired.Fingerprint)), IPAddress.Loopback, false, now);
        // A route issued beyond the clock skew is refused as well.
        service.Accept(Signed(50_005, now.AddMinutes(10)), IPAddress.Loopback, false, now);

        // Exactly one computer remains, still on the first route's port and name.
        var found = Assert.Single(service.Snapshot());
        Assert.Equal(50_000, found.Port);
        Assert.Equal("Pair", found.Name);
    }
}
