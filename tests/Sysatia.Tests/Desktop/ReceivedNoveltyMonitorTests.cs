/*
 * Runs ReceivedNoveltyMonitor against a real FileServer on loopback, which shares one folder with
 * the guest. Answered acts like the main window: it passes one peer answer to Reconcile and then
 * calls Poll once. The tests follow a file added on the host's share as it becomes new and then
 * seen. They also check a state that is saved and read by a second monitor, and a share that its
 * owner withdraws or stops allowing.
 */
using System.Security.Cryptography.X509Certificates;
using Sysatia.Core;
using Sysatia.Desktop;

namespace Sysatia.Tests;

/// <summary>
/// New-file tracking of a received share: ReceivedNoveltyMonitor, without its worker, polled as
/// the worker polls it, scanning the share of a real FileServer on loopback on its own clock.
/// </summary>
public sealed class ReceivedNoveltyMonitorTests : IAsyncDisposable
{
    private readonly CoreFixture fixture = new();
    private readonly X509Certificate2 host = CoreFixture.Certificate("host");
    private readonly X509Certificate2 guest = CoreFixture.Certificate("guest");
    private readonly Guid shareId = Guid.NewGuid();
    private readonly string share, directory;
    private readonly FileServer server;
    private readonly ConfigurationStore owner, store;
    private readonly KnownComputer peer;
    /// <summary>
    /// The monitor's clock. Listing advances it, and the answer it builds carries that same time.
    /// </summary>
    private DateTime now = DateTime.UtcNow;

    public ReceivedNoveltyMonitorTests()
    {
        share = Directory.CreateDirectory(Path.Combine(fixture.Root, "partage")).FullName;
        directory = Path.Combine(fixture.Root, "novelties");
        // ancien.txt exists before the first scan, and the later checks expect it never to count
        // as new.
        File.WriteAllText(Path.Combine(share, "ancien.txt"), "");
        (server, owner) = fixture.Serve(host, guest, (shareId, share));
        peer = CoreFixture.Known("Hôte", host, server.Port);
        store = fixture.Store("Invité", guest, peer);
    }

    public async ValueTask DisposeAsync()
    {
        await server.DisposeAsync();
        host.Dispose(); guest.Dispose(); fixture.Dispose();
    }

    /// <summary>
    /// Each call builds a fresh monitor over the same directory; this is how the persistence test
    /// opens a second session. The factory returns Call together with its connection.
    /// </summary>
    private ReceivedNoveltyMonitor Monitor() => new(directory, computer =>
    {
        var connection = new RemoteConnection(computer.Host, computer.Port, guest, computer.Fingerprint);
        return (connection.Call, connection);
    }, store.Read, () => now, false);

    /// <summary>The main window reconciles the peer's answer, then the worker polls.</summary>
    private void Answered(ReceivedNoveltyMonitor monitor, PeerResult answer)
    {
        // Reconcile gets the guest configuration freshly read from the store and this single
        // answer. The list of triples is empty.
        monitor.Reconcile(store.Read(), [answer], Array.Empty<(string, Guid, string)>());
        monitor.Poll();
    }

    /// <summary>An answer listing the shares, once the clock has moved past the next scan.</summary>
    private PeerResult Listing(params ShareDescription[] shares)
    {
        // Each answer moves the clock forward 31 seconds, so consecutive answers never share a
        // time.
        now += TimeSpan.FromSeconds(31);
        return new(peer, shares, null, now);
    }

    private PeerResult Listed() => Listing(new ShareDescription(shareId, "partage", ShareRight.Read));

    [Fact]
    public async Task AFileAddedOnThePeersShareBecomesNewAndMarkedSeenStaysSeen()
    {
        await using var monitor = Monitor();
        // The first scan only takes note of the files already present, so nothing is new yet.
        Answered(monitor, Listed());
        Assert.False(monitor.HasNew(peer.Fingerprint, shareId));

        File.WriteAllText(Path.Combine(share, "nouveau.txt"), "");
        Answered(monitor, Listed());
        // Paths are relative to the share root, with a leading backslash.
        Assert.True(monitor.HasNew(peer.Fingerprint, shareId, @"\nouveau.txt"));
        Assert.False(monitor.HasNew(peer.Fingerprint, shareId, @"\ancien.txt"));
        Assert.Equal("1 nouveauté(s) à consulter", monitor.Status(peer.Fingerprint, shareId));

        // MarkSeen clears the count at once, and a later scan that finds the same files does not
        // make them new again.
        monitor.MarkSeen(peer.Fingerprint, shareId);
        Assert.Equal("Aucune nouveauté", monitor.Status(peer.Fingerprint, shareId));
        Answered(monitor, Listed());
        Assert.False(monitor.HasNew(peer.Fingerprint, shareId));
    }

    [Fact]
    public async Task TheTrackersStateIsSavedAndReadBackByTheNextSession()
    {
        // The first monitor is disposed before the next one exists, so the next one can learn of
        // nouveau.txt only from the files saved in directory.
        await using (var first = Monitor())
        {
            Answered(first, Listed());
            File.WriteAllText(Path.Combine(share, "nouveau.txt"), "");
            Answered(first, Listed());
        }

        await using var next = Monitor();
        Answered(next, Listed());

        Assert.True(next.HasNew(peer.Fingerprint, shareId, @"\nouveau.txt"));
    }

    [Fact]
    public async Task AShareItsOwnerStopsListingLosesItsSavedState()
    {
        await using var monitor = Monitor();
        Answered(monitor, Listed());
        // After the first scan, exactly one JSON state file exists in directory.
        Assert.Single(Directory.GetFiles(directory, "*.json"));

        // The answer lists no shares, and the tracked share's state file is deleted.
        Answered(monitor, Listing());

        Assert.Empty(Directory.GetFiles(directory, "*.json"));
    }

    [Fact]
    public async Task NewsAreSuppressedWhileTheOwnerRefusesAccess()
    {
        await using var monitor = Monitor();
        Answered(monitor, Listed());
        File.WriteAllText(Path.Combine(share, "nouveau.txt"), "");
        Answered(monitor, Listed());
        var config = owner.Read();
        // The owner saves its share with an empty permission list against the revision it read;
        // after the next scan, the pending novelty is hidden and the status says so.
        owner.Save(config with { Shares = [config.Shares[0] with { Permissions = [] }] }, config.Revision);

        Answered(monitor, Listed());

        Assert.False(monitor.HasNew(peer.Fingerprint, shareId));
        Assert.StartsWith("Nouveautés masquées", monitor.Status(peer.Fingerprint, shareId));
    }
}
