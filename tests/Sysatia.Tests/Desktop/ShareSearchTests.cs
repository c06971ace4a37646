/*
 * Checks ShareSearch.Run, which searches shares by file name and reports progress as a sequence of
 * SearchUpdate snapshots. Search passes the store's Read, plus a Connect that opens a
 * RemoteConnection with the guest certificate. The own flag picks this PC's shares instead of the
 * given peer results. Each test takes the last update as the outcome: whether it finished, whether
 * it is incomplete, and which rows it holds.
 */
using System.Security.Cryptography.X509Certificates;
using Sysatia.Core;
using Sysatia.Desktop;

namespace Sysatia.Tests;

/// <summary>
/// The search boxes: ShareSearch.Run over this PC's own shares with NameSearch, and over the
/// shares of a real FileServer on loopback through "search" requests, as the main window reads
/// its updates.
/// </summary>
public sealed class ShareSearchTests : IDisposable
{
    private readonly CoreFixture fixture = new();
    private readonly X509Certificate2 host = CoreFixture.Certificate("host");
    private readonly X509Certificate2 guest = CoreFixture.Certificate("guest");
    /// <summary>
    /// Every update that the search reports, in order.
    /// </summary>
    private readonly List<SearchUpdate> updates = [];

    public void Dispose() { host.Dispose(); guest.Dispose(); fixture.Dispose(); }

    /// <summary>
    /// Creates a named folder under the fixture root holding empty files, and creates any subfolder
    /// that a path such as 2024/rapport-mars.pdf needs.
    /// </summary>
    private string Folder(string name, params string[] files)
    {
        var root = Directory.CreateDirectory(Path.Combine(fixture.Root, name)).FullName;
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), "");
        }
        return root;
    }

    private RemoteConnection Connect(KnownComputer peer) => new(peer.Host, peer.Port, guest, peer.Fingerprint);

    private Task Search(ConfigurationStore store, bool own, string query, params PeerResult[] targets) =>
        ShareSearch.Run(store.Read, Connect, own, query, targets, updates.Add, CancellationToken.None);

    [Fact]
    public async Task OwnSharesAreSearchedByNameOnThisComputer()
    {
        var store = fixture.Store("Ce PC", guest);
        var config = store.Read();
        var documents = new LocalShare(Guid.NewGuid(), "Documents", Folder("documents", "Rapport.txt", @"2024/rapport-mars.pdf", "autre.txt"), []);
        var photos = new LocalShare(Guid.NewGuid(), "Photos", Folder("photos", @"été/RAPPORT.jpg"), []);
        store.Save(config with { Shares = [documents, photos] }, config.Revision);

        // Matching ignores case and reaches into subfolders; autre.txt is left out.
        await Search(store, true, "rapport");

        var last = updates[^1];
        Assert.True(last.Finished);
        Assert.False(last.Incomplete);
        // Paths come back with backslashes from the share root. The rows are sorted before
        // comparing because their order is not checked.
        Assert.Equal([("Documents", @"\2024\rapport-mars.pdf"), ("Documents", @"\Rapport.txt"), ("Photos", @"\été\RAPPORT.jpg")],
            last.Rows.Select(row => (row.OwnShare!.Name, row.RelativePath)).Order());
        // Rows from own shares carry no computer, and only the last update is marked finished.
        Assert.All(last.Rows, row => Assert.Null(row.Computer));
        Assert.All(updates[..^1], update => Assert.False(update.Finished));
    }

    [Fact]
    public async Task TheResultSetStopsTheSearchAtItsLimit()
    {
        var store = fixture.Store("Ce PC", guest);
        var config = store.Read();
        // There are 1001 matching files, one more than the 1000 rows that the result keeps, so the
        // search stops and is marked incomplete.
        var root = Folder("beaucoup", Enumerable.Range(0, 1001).Select(index => $"note-{index}.txt").ToArray());
        store.Save(config with { Shares = [new LocalShare(Guid.NewGuid(), "Beaucoup", root, [])] }, config.Revision);

        await Search(store, true, "note");

        Assert.True(updates[^1].Finished);
        Assert.True(updates[^1].Incomplete);
        Assert.Equal(1000, updates[^1].Rows.Length);
    }

    [Fact]
    public async Task EachReceivedShareIsAskedAndOneThatFailsIsNamed()
    {
        var (documents, photos) = (Guid.NewGuid(), Guid.NewGuid());
        // The host serves two shares. The answer below also lists Retiré, a share the server does
        // not have.
        var (server, _) = fixture.Serve(host, guest,
            (documents, Folder("documents", "Rapport.txt", @"2024/rapport-mars.pdf")), (photos, Folder("photos", "rapport.jpg")));
        await using var served = server;
        var owner = CoreFixture.Known("Hôte", host, server.Port);
        var withdrawn = new ShareDescription(Guid.NewGuid(), "Retiré", ShareRight.Read);
        var store = fixture.Store("Ce PC", guest, owner);
        var answered = new PeerResult(owner,
            [new(documents, "Documents", ShareRight.Read), withdrawn, new(photos, "Photos", ShareRight.Read)], null, DateTime.UtcNow);
        // This peer's answer already carries an error; no row comes from it.
        var absent = new PeerResult(CoreFixture.Known("Absent", guest), [new(Guid.NewGuid(), "Ailleurs", ShareRight.Read)], "injoignable", DateTime.UtcNow);

        await Search(store, false, "rapport", answered, absent);

        var last = updates[^1];
        Assert.True(last.Finished);
        // The final update is incomplete. The errored peer and the withdrawn share both returned
        // no results.
        Assert.True(last.Incomplete);
        Assert.Equal([("Documents", @"\2024\rapport-mars.pdf"), ("Documents", @"\Rapport.txt"), ("Photos", @"\rapport.jpg")],
            last.Rows.Select(row => (row.RemoteShare!.Name, row.RelativePath)).Order());
        Assert.All(last.Rows, row => Assert.Equal(owner, row.Computer));
        // Only the share that the server does not know produces an invalidation, keyed by the
        // owner's fingerprint and the share's id.
        Assert.Equal([new SearchInvalidation(owner.Fingerprint, withdrawn.Id)], updates.Select(update => update.Invalidation).OfType<SearchInvalidation>());
    }
}
