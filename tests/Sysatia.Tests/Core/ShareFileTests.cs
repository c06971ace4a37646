/*
 * Exercises the file operations a FileServer answers for a selected share. Serve saves a share
 * that grants the guest one right, starts the server on loopback, connects the guest and selects
 * the share. Requests carry an Op and fields such as Path, Handle, Offset, Length, Flag and
 * Version. Responses return Error, 0 on success and otherwise the code the client reads, along
 * with Handle, Value, Flag, Entry, Data or Search. A handle returned by open serves later calls
 * until it is closed. One test drives a FileSession directly, with no server.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Sysatia.Core;

namespace Sysatia.Tests;

/// <summary>
/// The file operations of the protocol, asked by a RemoteConnection of a real FileServer on
/// loopback that shares a temporary folder from its configuration store.
/// </summary>
public sealed class ShareFileTests : IDisposable
{
    /// <summary>
    /// Masks passed in Access; ReadWrite is the default for Open.
    /// </summary>
    private const uint ReadWrite = 0xC0000000, ReadOnly = 0x80000000;
    private readonly CoreFixture fixture = new();
    private readonly X509Certificate2 host = CoreFixture.Certificate("host");
    private readonly X509Certificate2 guest = CoreFixture.Certificate("guest");
    /// <summary>
    /// One id per test instance, so select and catalog can be checked against it.
    /// </summary>
    private readonly Guid shareId = Guid.NewGuid();
    private readonly string share;

    /// <summary>
    /// The shared root is a folder under the fixture's temporary directory, created before any test
    /// body runs.
    /// </summary>
    public ShareFileTests() => share = Directory.CreateDirectory(Path.Combine(fixture.Root, "partage")).FullName;

    public void Dispose() { host.Dispose(); guest.Dispose(); fixture.Dispose(); }

    /// <summary>The server, with the folder granted to the guest, and the guest's connection to it.</summary>
    private sealed class Served(FileServer server, RemoteConnection connection) : IAsyncDisposable
    {
        public RemoteConnection Connection => connection;
        public Response Call(Request request) => connection.Call(request);
        /// <summary>
        /// Asserts the open succeeded and returns the handle; the share mode lets several handles
        /// open one file and lets it be deleted while open.
        /// </summary>
        public long Open(string path, uint access = ReadWrite, FileMode mode = FileMode.Open, bool directory = false)
        {
            var opened = Call(new Request { Op = "open", Path = path, Access = access, Mode = mode, Directory = directory, Share = FileShare.ReadWrite | FileShare.Delete });
            Assert.Equal(0, opened.Error);
            return opened.Handle;
        }
        /// <summary>
        /// The guest's connection is closed before the server is disposed.
        /// </summary>
        public async ValueTask DisposeAsync() { connection.Dispose(); await server.DisposeAsync(); }
    }

    /// <summary>
    /// With select false, the share is left unselected so the caller can test selection.
    /// </summary>
    private Served Serve(ShareRight right, bool select = true)
    {
        var store = fixture.Store("Hôte", host, CoreFixture.Known("Invité", guest));
        var current = store.Read();
        // The share is granted to the guest's fingerprint with the requested right.
        store.Save(current with { Shares = [new LocalShare(shareId, "Partage", share, new() { [CoreFixture.Fingerprint(guest)] = right })] }, current.Revision);
        var server = new FileServer(store, host);
        server.Start(IPAddress.Loopback, 0);
        var served = new Served(server, new RemoteConnection("127.0.0.1", server.Port, guest, CoreFixture.Fingerprint(host)));
        if (select) Assert.Equal(0, served.Call(new Request { Op = "select", ShareId = shareId }).Error);
        return served;
    }

    /// <summary>
    /// Maps a name to the real path on disk, for checks made beside the protocol.
    /// </summary>
    private string Local(string name) => Path.Combine(share, name);

    [Fact]
    public async Task AGrantedShareIsListedAndSelectedWithItsRight()
    {
        await using var served = Serve(ShareRight.Modify, select: false);

        var catalogue = served.Call(new Request { Op = "catalog" });
        // stat before any select and selecting an unknown id both answer 5.
        var unselected = served.Call(new Request { Op = "stat" });
        var unknown = served.Call(new Request { Op = "select", ShareId = Guid.NewGuid() });
        var selected = served.Call(new Request { Op = "select", ShareId = shareId });

        Assert.Equal(new ShareDescription(shareId, "Partage", ShareRight.Modify), Assert.Single(catalogue.Shares!));
        Assert.Equal((5, 5), (unselected.Error, unknown.Error));
        // Flag is true for a Modify grant; a Read grant selects with Flag false.
        Assert.Equal((0, true), (selected.Error, selected.Flag));
        // Selecting again once a share is selected answers 87.
        Assert.Equal(87, served.Call(new Request { Op = "select", ShareId = shareId }).Error);
    }

    [Fact]
    public async Task AFileIsCreatedWrittenReadFlushedAndReopened()
    {
        await using var served = Serve(ShareRight.Modify);
        // One MiB, 1,048,576 random bytes.
        var data = new byte[1024 * 1024];
        Random.Shared.NextBytes(data);

        // Flag false with a zero-length Entry marks a newly created file; reopening an existing
        // file returns Flag true.
        var created = served.Call(new Request { Op = "open", Path = @"\données.bin", Access = ReadWrite, Mode = FileMode.CreateNew });
        // Value reports the number of bytes written.
        var written = served.Call(new Request { Version = 2, Op = "write", Handle = created.Handle, Data = data });
        // Flag true appends at the end, whatever offset is given.
        var appended = served.Call(new Request { Version = 2, Op = "write", Handle = created.Handle, Data = [7, 8], Flag = true });
        // At offset 1,048,574 with Length 16, only four bytes remain: the last two random bytes,
        // then 7 and 8.
        var read = served.Call(new Request { Op = "read", Handle = created.Handle, Offset = 1024 * 1024 - 2, Length = 16 });
        Assert.Equal(0, served.Call(new Request { Op = "flush", Handle = created.Handle }).Error);
        Assert.Equal(0, served.Call(new Request { Op = "close", Handle = created.Handle }).Error);
        var reopened = served.Call(new Request { Op = "open", Path = @"\données.bin", Access = ReadOnly });

        Assert.Equal((0, false, 0L), (created.Error, created.Flag, created.Entry!.Length));
        Assert.Equal((data.Length, 2L), (written.Value, appended.Value));
        Assert.Equal([data[^2], data[^1], 7, 8], read.Data);
        // The reopened length is 1,048,576 + 2 = 1,048,578.
        Assert.Equal((true, data.Length + 2L), (reopened.Flag, reopened.Entry!.Length));
        Assert.Equal([.. data, 7, 8], File.ReadAllBytes(Local("données.bin")));
    }

    [Fact]
    public async Task AFolderLongerThanOnePageIsListedWhole()
    {
        Directory.CreateDirectory(Local("dossier"));
        // 300 files plus the folder make 301 entries; ListDirectory gathers every page, and its
        // final Flag is false.
        for (var i = 0; i < 300; i++) File.WriteAllText(Local($"fichier{i}.txt"), "x");
        await using var served = Serve(ShareRight.Modify);

        var listing = served.Connection.ListDirectory(@"\");

        Assert.Equal(0, listing.Error);
        Assert.False(listing.Flag);
        Assert.Equal(301, listing.Entries!.Length);
        Assert.Equal(FileAttributes.Directory, listing.Entries.Single(e => e.Name == "dossier").Attributes);
        // Each file holds "x", one byte.
        Assert.Equal(1, listing.Entries.Single(e => e.Name == "fichier7.txt").Length);
    }

    [Fact]
    public async Task TimesAttributesAndLengthAreSetAndRead()
    {
        File.WriteAllBytes(Local("note.txt"), new byte[100]);
        // A fixed UTC time so the round trip can be compared exactly.
        var written = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        await using var served = Serve(ShareRight.Modify);

        // basic sets times and attributes by path, without a handle.
        var basic = served.Call(new Request { Op = "basic", Path = @"\note.txt", WriteUtc = written, AccessUtc = written.AddDays(1), Attributes = FileAttributes.ReadOnly });
        var marked = served.Call(new Request { Op = "stat", Path = @"\note.txt" }).Entry!;
        // Clearing ReadOnly lets the file be opened for writing.
        served.Call(new Request { Op = "basic", Path = @"\note.txt", Attributes = FileAttributes.Normal });
        var handle = served.Open(@"\note.txt");
        // Cuts the 100-byte file to 40.
        var cut = served.Call(new Request { Version = 2, Op = "length", Handle = handle, Length = 40 });
        // With Flag, the length only shrinks.
        served.Call(new Request { Version = 2, Op = "length", Handle = handle, Length = 90, Flag = true });
        // The length stays 40 because 90 would grow it, and Normal reflects the cleared attribute.
        var stat = served.Call(new Request { Op = "stat", Handle = handle }).Entry!;

        Assert.Equal((0, 0), (basic.Error, cut.Error));
        Assert.Equal((FileAttributes.ReadOnly, written, written.AddDays(1)), (marked.Attributes, marked.WriteUtc, marked.AccessUtc));
        Assert.Equal(("note.txt", 40L, FileAttributes.Normal), (stat.Name, stat.Length, stat.Attributes));
    }

    [Fact]
    public async Task FilesAndFoldersAreCreatedAndDeletedWhenClosed()
    {
        await using var served = Serve(ShareRight.Modify);
        // A new folder, a file inside it, and a file at the root that must survive.
        var folder = served.Open(@"\dossier", mode: FileMode.CreateNew, directory: true);
        var file = served.Open(@"\dossier\brouillon.txt", mode: FileMode.CreateNew);
        var kept = served.Open(@"\gardé.txt", mode: FileMode.CreateNew);

        // Flag true only marks the file; it still exists until its handle closes.
        served.Call(new Request { Op = "delete", Handle = file, Flag = true });
        var pending = File.Exists(Local(@"dossier/brouillon.txt"));
        served.Call(new Request { Op = "close", Handle = file });
        // The folder is marked after its file is gone, so it is empty when closed.
        served.Call(new Request { Op = "delete", Handle = folder, Flag = true });
        served.Call(new Request { Op = "close", Handle = folder });
        // A deletion taken back before the close leaves the file.
        served.Call(new Request { Op = "delete", Handle = kept, Flag = true });
        served.Call(new Request { Op = "delete", Handle = kept, Flag = false });
        served.Call(new Request { Op = "close", Handle = kept });
        // DeleteOnClose removes the temporary file when its handle closes.
        var onClose = served.Call(new Request { Op = "open", Path = @"\temporaire.txt", Access = ReadWrite, Mode = FileMode.CreateNew, Options = FileOptions.DeleteOnClose });
        served.Call(new Request { Op = "close", Handle = onClose.Handle });

        Assert.True(pending);
        // Only the file whose deletion was taken back remains.
        Assert.Equal(["gardé.txt"], Directory.EnumerateFileSystemEntries(share).Select(Path.GetFileName));
    }

    [Fact]
    public void AFailedCleanupIsReportedOnce()
    {
        // The session takes the share's root and a rights delegate.
        var session = new FileSession(share, () => ShareRight.Modify);
        // DeleteOnClose on a folder defers its deletion to the session's end.
        var folder = session.Execute(new Request { Op = "open", Path = @"\dossier", Access = ReadWrite, Mode = FileMode.CreateNew, Directory = true, Options = FileOptions.DeleteOnClose });
        // Written directly on disk, outside the session.
        File.WriteAllText(Local(@"dossier/reste.txt"), "");

        // The folder is no longer empty, so its deletion at the session's end fails and is reported;
        // a second end has nothing more to report.
        Assert.Equal(0, folder.Error);
        // The first Dispose throws AggregateException, the second returns quietly, and the file
        // and its folder are left in place.
        Assert.Throws<AggregateException>(session.Dispose);
        session.Dispose();
        Assert.True(File.Exists(Local(@"dossier/reste.txt")));
    }

    [Fact]
    public async Task ARenameOntoAnExistingNameNeedsReplace()
    {
        File.WriteAllText(Local("a.txt"), "a");
        File.WriteAllText(Local("b.txt"), "b");
        Directory.CreateDirectory(Local("archives"));
        await using var served = Serve(ShareRight.Modify);
        var handle = served.Open(@"\a.txt", ReadWrite | 0x10000);

        // b.txt exists, so a rename without Flag is refused with 183.
        var refused = served.Call(new Request { Op = "rename", Handle = handle, Target = @"\b.txt" });
        // The handle follows the file into the subfolder.
        var moved = served.Call(new Request { Op = "rename", Handle = handle, Target = @"\archives\c.txt" });
        // Flag true replaces b.txt with the file that held "a".
        var replaced = served.Call(new Request { Op = "rename", Handle = handle, Target = @"\b.txt", Flag = true });
        // stat by handle reports the file's final name.
        var stat = served.Call(new Request { Op = "stat", Handle = handle });

        Assert.Equal((183, 0, 0), (refused.Error, moved.Error, replaced.Error));
        Assert.Equal("b.txt", stat.Entry!.Name);
        Assert.Equal("a", File.ReadAllText(Local("b.txt")));
        Assert.False(File.Exists(Local("a.txt")) || File.Exists(Local(@"archives/c.txt")));
    }

    [Fact]
    public async Task AByteRangeLockedByOneHandleIsRefusedToAnother()
    {
        File.WriteAllBytes(Local("base.db"), new byte[4096]);
        await using var served = Serve(ShareRight.Modify);
        var first = served.Open(@"\base.db");
        // Two handles on the same file, which the share mode used by Open allows.
        var second = served.Open(@"\base.db");

        // Locks bytes 100 to 149.
        var locked = served.Call(new Request { Op = "lock", Handle = first, Offset = 100, Length = 50 });
        // Bytes 120 to 129 fall inside the first range, so the lock is refused with 33.
        var conflict = served.Call(new Request { Op = "lock", Handle = second, Offset = 120, Length = 10 });
        // Bytes 150 to 159 start just past the first range, so there is no conflict.
        var beside = served.Call(new Request { Op = "lock", Handle = second, Offset = 150, Length = 10 });
        served.Call(new Request { Op = "unlock", Handle = first, Offset = 100, Length = 50 });
        // Once the first handle unlocks, the same range is granted.
        var after = served.Call(new Request { Op = "lock", Handle = second, Offset = 120, Length = 10 });

        Assert.Equal((0, 33, 0, 0), (locked.Error, conflict.Error, beside.Error, after.Error));
    }

    [Fact]
    public async Task SpaceGivesTheFreeAndTotalBytesOfTheVolume()
    {
        await using var served = Serve(ShareRight.Modify);

        var space = served.Call(new Request { Op = "space" });

        Assert.Equal(0, space.Error);
        // Value holds the free bytes and Handle the total, so free lies between 1 and total.
        Assert.InRange(space.Value, 1, space.Handle);
    }

    [Fact]
    public async Task ASearchFindsNamesInEveryFolderOfTheShare()
    {
        Directory.CreateDirectory(Local(@"2024/mars"));
        File.WriteAllText(Local("Rapport annuel.pdf"), "");
        File.WriteAllText(Local(@"2024/mars/rapport.txt"), "");
        File.WriteAllText(Local(@"2024/autre.txt"), "");
        await using var served = Serve(ShareRight.Modify);

        var hits = new List<SearchHit>();
        // The query RAPPORT matches "Rapport" and "rapport", so names are matched without case;
        // autre.txt does not match.
        var page = served.Call(new Request { Op = "search", Query = "RAPPORT" }).Search!;
        // The first page is added in the initializer; each later page is fetched with the previous
        // Token and added until Complete.
        for (hits.AddRange(page.Hits); !page.Complete; hits.AddRange(page.Hits))
            page = served.Call(new Request { Op = "search", SearchToken = page.Token }).Search!;

        Assert.False(page.Incomplete);
        // RelativePath starts with a backslash from the share root and is ordered before
        // comparing.
        Assert.Equal([@"\2024\mars\rapport.txt", @"\Rapport annuel.pdf"], hits.Select(h => h.RelativePath).Order());
    }

    [Fact]
    public async Task PathsLeavingTheShareAreRefused()
    {
        var outside = Directory.CreateDirectory(Path.Combine(fixture.Root, "dehors")).FullName;
        File.WriteAllText(Path.Combine(outside, "secret.txt"), "secret");
        // A symbolic link to a folder outside the share and another to a file outside it.
        File.CreateSymbolicLink(Local("lien"), outside);
        File.CreateSymbolicLink(Local("secret.txt"), Path.Combine(outside, "secret.txt"));
        // The external ln program makes copie.txt a hard link to the outside file.
        System.Diagnostics.Process.Start("ln", [Path.Combine(outside, "secret.txt"), Local("copie.txt")])!.WaitForExit();
        await using var served = Serve(ShareRight.Modify);

        // Climbing with ".." answers 123, while each link answers 5.
        var climbing = served.Call(new Request { Op = "open", Path = @"\..\dehors\secret.txt", Access = ReadOnly });
        var through = served.Call(new Request { Op = "open", Path = @"\lien\secret.txt", Access = ReadOnly });
        var linked = served.Call(new Request { Op = "open", Path = @"\secret.txt", Access = ReadOnly });
        var hardLinked = served.Call(new Request { Op = "open", Path = @"\copie.txt", Access = ReadOnly });
        var listed = served.Call(new Request { Op = "list", Path = @"\lien" });
        var root = served.Connection.ListDirectory(@"\");

        Assert.Equal((123, 5, 5, 5, 5), (climbing.Error, through.Error, linked.Error, hardLinked.Error, listed.Error));
        // The root listing shows the hard link but omits both symbolic links, even though opening
        // the hard link is refused.
        Assert.Equal(["copie.txt"], root.Entries!.Select(e => e.Name));
    }

    [Fact]
    public async Task AReadGrantReadsButRefusesEveryWrite()
    {
        File.WriteAllText(Local("lecture.txt"), "contenu");
        await using var served = Serve(ShareRight.Read, select: false);
        // A Read grant selects with Flag false.
        var selected = served.Call(new Request { Op = "select", ShareId = shareId });
        var handle = served.Open(@"\lecture.txt", ReadOnly);

        var read = served.Call(new Request { Op = "read", Handle = handle, Length = 100 });
        // Each write attempt, whether by open, write, delete, rename or basic, is refused with 5.
        var refused = new[]
        {
            served.Call(new Request { Op = "open", Path = @"\lecture.txt", Access = ReadWrite }),
            served.Call(new Request { Op = "open", Path = @"\nouveau.txt", Access = ReadWrite, Mode = FileMode.CreateNew }),
            served.Call(new Request { Version = 2, Op = "write", Handle = handle, Data = [1] }),
            served.Call(new Request { Op = "delete", Handle = handle, Flag = true }),
            served.Call(new Request { Op = "rename", Handle = handle, Target = @"\autre.txt" }),
            served.Call(new Request { Op = "basic", Path = @"\lecture.txt", Attributes = FileAttributes.ReadOnly }),
        };

        Assert.Equal((0, false), (selected.Error, selected.Flag));
        Assert.Equal("contenu"u8.ToArray(), read.Data);
        Assert.All(refused, response => Assert.Equal(5, response.Error));
        // Nothing was created, renamed or removed on disk.
        Assert.Equal(["lecture.txt"], Directory.EnumerateFileSystemEntries(share).Select(Path.GetFileName));
    }

    [Fact]
    public async Task TheNoveltyScanReportsAFileAddedSinceTheLastScan()
    {
        Directory.CreateDirectory(Local("photos"));
        File.WriteAllText(Local(@"photos/ancienne.jpg"), "");
        await using var served = Serve(ShareRight.Read);
        // The tracker compares successive snapshots.
        var tracker = new ShareNoveltyTracker();

        // The first scan sets the baseline, so the older photo is never reported.
        tracker.ApplySnapshot(ShareNoveltyScan.Read(served.Call));
        File.WriteAllText(Local(@"photos/nouvelle.jpg"), "");
        tracker.ApplySnapshot(ShareNoveltyScan.Read(served.Call));

        // Only the file added between the two scans is new.
        Assert.Equal([@"\photos\nouvelle.jpg"], tracker.NewPaths);
    }

    [Fact]
    public async Task FailuresComeBackAsTheWindowsCodesTheClientReads()
    {
        File.WriteAllText(Local("fichier.txt"), "");
        await using var served = Serve(ShareRight.Modify);

        // Opens read-only and returns the response without asserting success.
        Response Open(string path, FileMode mode = FileMode.Open, bool directory = false) =>
            served.Call(new Request { Op = "open", Path = path, Access = ReadOnly, Mode = mode, Directory = directory });

        // A missing file and a missing parent folder both answer 2.
        Assert.Equal(2, Open(@"\absent.txt").Error);
        Assert.Equal(2, Open(@"\absent\fichier.txt").Error);
        Assert.Equal(183, Open(@"\fichier.txt", FileMode.CreateNew).Error);
        // Opening a file as a directory answers 267.
        Assert.Equal(267, Open(@"\fichier.txt", directory: true).Error);
    }

    [Fact]
    public async Task AReadOnlyFileIsNotDeleted()
    {
        File.WriteAllText(Local("protégé.txt"), "");
        File.SetAttributes(Local("protégé.txt"), FileAttributes.ReadOnly);
        await using var served = Serve(ShareRight.Modify);

        // DeleteOnClose on a read-only file is refused at open with 5, and nothing is deleted.
        var onClose = served.Call(new Request { Op = "open", Path = @"\protégé.txt", Access = ReadWrite, Options = FileOptions.DeleteOnClose });

        Assert.Equal(5, onClose.Error);
        Assert.True(File.Exists(Local("protégé.txt")));
    }

    [Fact]
    public async Task AnOpenFileMovedOutOfTheShareIsRefusedAndDropped()
    {
        File.WriteAllText(Local("parti.txt"), "");
        await using var served = Serve(ShareRight.Modify);
        var handle = served.Open(@"\parti.txt");

        // The file leaves the share on disk while its handle is still open.
        File.Move(Local("parti.txt"), Path.Combine(fixture.Root, "parti.txt"));

        // The first call on the moved file is refused with 5, and the handle is dropped, so the
        // next call answers 6.
        Assert.Equal(5, served.Call(new Request { Op = "stat", Handle = handle }).Error);
        Assert.Equal(6, served.Call(new Request { Op = "read", Handle = handle, Length = 1 }).Error);
    }
}
