/*
 * Exercises PeerDrive as the Dokan driver would call it, against a real FileServer on loopback
 * whose Documents share grants the self certificate Modify and whose Photos share grants only
 * Read. Each test opens a Handle through CreateFile, calls the operation under test, then runs
 * Cleanup and CloseFile, and checks both the NtStatus and the real folders. The constructor builds
 * the chain: the owner's store holds the shares, PeerAccess connects as self and fetches the
 * catalogue, and PeerDrive reads through that catalogue and pool.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using DokanNet;
using Sysatia.Core;
using Sysatia.Dokan;
using DokanFileAccess = DokanNet.FileAccess;

namespace Sysatia.Tests;

/// <summary>
/// Plays the Dokan driver: PeerDrive's operations are called in the driver's order, one
/// IDokanFileInfo per handle, against a real FileServer on loopback that shares two folders.
/// </summary>
public sealed class PeerDriveTests : IDisposable
{
    /// <summary>
    /// Access masks like those the driver passes: Read asks for data and attributes, Write adds
    /// writing and appending, Delete asks only for removal plus attribute reads.
    /// </summary>
    private const DokanFileAccess Read = DokanFileAccess.ReadData | DokanFileAccess.ReadAttributes | DokanFileAccess.Synchronize;
    private const DokanFileAccess Write = Read | DokanFileAccess.WriteData | DokanFileAccess.AppendData | DokanFileAccess.WriteAttributes;
    private const DokanFileAccess Delete = DokanFileAccess.Delete | DokanFileAccess.ReadAttributes | DokanFileAccess.Synchronize;
    private readonly CoreFixture fixture = new();
    private readonly X509Certificate2 owner = CoreFixture.Certificate("owner");
    private readonly X509Certificate2 self = CoreFixture.Certificate("self");
    private readonly ConfigurationStore store;
    private readonly string documents, photos;
    private readonly PeerAccess access;
    private readonly PeerDrive drive;
    /// <summary>
    /// Not readonly: the reconnection test replaces the server with a new one on the same port.
    /// </summary>
    private FileServer server;

    public PeerDriveTests()
    {
        store = fixture.Store("Propriétaire", owner, CoreFixture.Known("Moi", self));
        documents = Directory.CreateDirectory(Path.Combine(fixture.Root, "documents")).FullName;
        photos = Directory.CreateDirectory(Path.Combine(fixture.Root, "photos")).FullName;
        var config = store.Read();
        // Saved against the revision just read so the store accepts the change; only self's
        // fingerprint is granted anything.
        store.Save(config with { Shares = [Share("Documents", documents, ShareRight.Modify), Share("Photos", photos, ShareRight.Read)] },
            config.Revision);
        // Port 0 lets the system pick a free port; server.Port then hands the chosen one to
        // PeerAccess.
        server = Started(0);
        var fingerprint = CoreFixture.Fingerprint(owner);
        // PeerAccess connects as self to the owner at that port, keeps its aliases in a
        // per-fingerprint file under peer-paths, and is given a delegate that always returns true.
        access = new PeerAccess(CoreFixture.Known("Propriétaire", owner, server.Port), self,
            new PeerAliasStore(Path.Combine(fixture.Root, "peer-paths", fingerprint + ".json"), fingerprint), () => true);
        // The catalogue is filled before PeerDrive is built on it.
        access.RefreshFromOwner();
        drive = new PeerDrive(access.Catalogue, access.Pool, "Propriétaire", access.QuerySpace, new ListingCompleteness());
    }

    public void Dispose()
    {
        access.Dispose();
        server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        owner.Dispose();
        self.Dispose();
        fixture.Dispose();
    }

    private LocalShare Share(string name, string root, ShareRight right) =>
        new(Guid.NewGuid(), name, root, new() { [CoreFixture.Fingerprint(self)] = right });

    private FileServer Started(int port)
    {
        var started = new FileServer(store, owner);
        started.Start(IPAddress.Loopback, port);
        return started;
    }

    /// <summary>
    /// Calls CreateFile as the driver would, with full sharing, and returns the status with the
    /// handle so refused opens can be asserted.
    /// </summary>
    private (NtStatus Status, Handle Handle) Open(string path, DokanFileAccess rights, FileMode mode = FileMode.Open, bool directory = false)
    {
        var handle = new Handle { IsDirectory = directory };
        return (drive.CreateFile(path, rights, FileShare.ReadWrite | FileShare.Delete, mode, FileOptions.None,
            FileAttributes.Normal, handle), handle);
    }

    private Handle Opened(string path, DokanFileAccess rights, FileMode mode = FileMode.Open, bool directory = false)
    {
        var (status, handle) = Open(path, rights, mode, directory);
        Assert.Equal(NtStatus.Success, status);
        return handle;
    }

    /// <summary>
    /// Cleanup then CloseFile, the order the driver uses when a handle ends; the deletion test
    /// expects the file gone once both have run.
    /// </summary>
    private void Close(string path, Handle handle)
    {
        drive.Cleanup(path, handle);
        drive.CloseFile(path, handle);
    }

    [Fact]
    public void TheRootListsTheShares()
    {
        var root = Opened(@"\", Read, directory: true);
        var status = drive.FindFiles(@"\", out var files, root);
        Close(@"\", root);

        Assert.Equal(NtStatus.Success, status);
        // The root lists one folder per share, named after the share.
        Assert.Equal(["Documents", "Photos"], files.Select(file => file.FileName));
    }

    [Fact]
    public void AFolderIsBrowsedAndAMissingNameIsNotFound()
    {
        Directory.CreateDirectory(Path.Combine(documents, "Projets", "Archives"));
        File.WriteAllText(Path.Combine(documents, "Projets", "plan.txt"), "plan");
        var folder = Opened(@"\Documents\Projets", Read, directory: true);
        var status = drive.FindFiles(@"\Documents\Projets", out var files, folder);
        Close(@"\Documents\Projets", folder);

        Assert.Equal(NtStatus.Success, status);
        Assert.Equal([("Archives", true), ("plan.txt", false)],
            files.OrderBy(file => file.FileName).Select(file => (file.FileName, file.Attributes.HasFlag(FileAttributes.Directory))));
        // Length is the file size: the four bytes of plan.
        Assert.Equal(4, files.Single(file => file.FileName == "plan.txt").Length);
        // A missing name is already refused by CreateFile.
        Assert.Equal(NtStatus.ObjectNameNotFound, Open(@"\Documents\Projets\absent.txt", Read).Status);
    }

    [Fact]
    public void AWrittenFileReadsBackWhole()
    {
        const string path = @"\Documents\nouveau.bin";
        // 1,572,864 + 17 = 1,572,881 bytes, 1.5 MiB plus an uneven tail.
        var data = RandomNumberGenerator.GetBytes(1_572_864 + 17);
        var writer = Opened(path, Write, FileMode.CreateNew);
        var wrote = drive.WriteFile(path, data, out var written, 0, writer);
        Close(path, writer);
        var reader = Opened(path, Read);
        // The buffer is 100 bytes longer than the file, so the returned count, not the buffer
        // size, has to stop at the end of file.
        var buffer = new byte[data.Length + 100];
        var read = drive.ReadFile(path, buffer, out var count, 0, reader);
        drive.GetFileInformation(path, out var information, reader);
        Close(path, reader);

        Assert.Equal((NtStatus.Success, data.Length), (wrote, written));
        Assert.Equal((NtStatus.Success, data.Length), (read, count));
        Assert.Equal(data, buffer[..count]);
        Assert.Equal(data.Length, information.Length);
        // The server's folder holds exactly the written bytes.
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(documents, "nouveau.bin")));
    }

    [Fact]
    public void AFileMarkedForDeletionIsGoneAfterCleanup()
    {
        const string path = @"\Documents\vieux.txt";
        File.WriteAllText(Path.Combine(documents, "vieux.txt"), "vieux");
        var handle = Opened(path, Delete);
        // DeletePending is set as the driver does before DeleteFile; the file is expected gone
        // after the handle is closed.
        handle.DeletePending = true;
        var status = drive.DeleteFile(path, handle);
        Close(path, handle);

        Assert.Equal(NtStatus.Success, status);
        Assert.False(File.Exists(Path.Combine(documents, "vieux.txt")));
    }

    [Fact]
    public void AFileIsRenamedInItsShare()
    {
        const string path = @"\Documents\brouillon.txt";
        File.WriteAllText(Path.Combine(documents, "brouillon.txt"), "texte");
        var handle = Opened(path, Delete);
        // The false argument is the replace flag, not asked for here.
        var status = drive.MoveFile(path, @"\Documents\final.txt", false, handle);
        Close(path, handle);

        Assert.Equal(NtStatus.Success, status);
        Assert.Equal("texte", File.ReadAllText(Path.Combine(documents, "final.txt")));
        Assert.False(File.Exists(Path.Combine(documents, "brouillon.txt")));
    }

    [Fact]
    public void AMoveBetweenSharesIsRefused()
    {
        const string path = @"\Documents\lettre.txt";
        File.WriteAllText(Path.Combine(documents, "lettre.txt"), "lettre");
        var handle = Opened(path, Delete);
        var status = drive.MoveFile(path, @"\Photos\lettre.txt", false, handle);
        Close(path, handle);

        // Shares count as separate devices, so a move across them is refused with NotSameDevice
        // and neither folder changes.
        Assert.Equal(NtStatus.NotSameDevice, status);
        Assert.True(File.Exists(Path.Combine(documents, "lettre.txt")));
        Assert.False(File.Exists(Path.Combine(photos, "lettre.txt")));
    }

    [Fact]
    public void AReadOnlyGrantRefusesWrites()
    {
        File.WriteAllText(Path.Combine(photos, "plage.jpg"), "jpeg");

        // With only Read on Photos, write access is refused both for an existing file and for a
        // new one, a read open still succeeds, and nothing is created.
        Assert.Equal(NtStatus.AccessDenied, Open(@"\Photos\plage.jpg", Write).Status);
        Assert.Equal(NtStatus.AccessDenied, Open(@"\Photos\nouvelle.jpg", Write, FileMode.CreateNew).Status);
        Close(@"\Photos\plage.jpg", Opened(@"\Photos\plage.jpg", Read));
        Assert.False(File.Exists(Path.Combine(photos, "nouvelle.jpg")));
    }

    [Fact]
    public void TheRootAndTheShareRootsStayAndAHandleServesOnlyItsShare()
    {
        var folder = Opened(@"\Documents", Read, directory: true);
        // A handle opened on \Documents is used to list \Photos, which the drive answers with
        // InvalidHandle.
        var elsewhere = drive.FindFiles(@"\Photos", out _, folder);
        Close(@"\Documents", folder);

        // The root refuses write access and a share root refuses deletion; the share's folder
        // survives.
        Assert.Equal(NtStatus.AccessDenied, Open(@"\", Write, directory: true).Status);
        Assert.Equal(NtStatus.CannotDelete, Open(@"\Documents", Delete, directory: true).Status);
        Assert.Equal(NtStatus.InvalidHandle, elsewhere);
        Assert.True(Directory.Exists(documents));
    }

    [Fact]
    public void TheVolumeReportsItsLabelAndTheSharesFreeSpace()
    {
        var root = Opened(@"\", Read, directory: true);
        // Figures taken through the root handle cover the shares, those through a share handle
        // cover that share's volume.
        var space = drive.GetDiskFreeSpace(out var available, out var total, out var free, root);
        var volume = drive.GetVolumeInformation(out var label, out _, out var fileSystem, out _, root);
        Close(@"\", root);
        var share = Opened(@"\Documents", Read, directory: true);
        var shareSpace = drive.GetDiskFreeSpace(out _, out var shareTotal, out _, share);
        Close(@"\Documents", share);

        // Both shares are on one volume, which counts once.
        Assert.Equal((NtStatus.Success, NtStatus.Success, NtStatus.Success), (space, volume, shareSpace));
        Assert.Equal(new DriveInfo(Path.GetPathRoot(documents)!).TotalSize, total);
        // The share's total matches the root total, and the root's free figure matches its
        // available figure.
        Assert.Equal((total, available), (shareTotal, free));
        Assert.InRange(free, 1, total);
        // The volume label is the owner's name and the file system name is Sysatia.
        Assert.Equal(("Propriétaire", "Sysatia"), (label, fileSystem));
    }

    [Fact]
    public async Task TheDriveReconnectsAfterTheServerRestarts()
    {
        File.WriteAllText(Path.Combine(documents, "note.txt"), "note");
        // Opening and closing a handle first makes the drive connect before the server goes away.
        Close(@"\Documents", Opened(@"\Documents", Read, directory: true));
        var port = server.Port;
        await server.DisposeAsync();
        // The new server takes the same port, so only the earlier connections are stale.
        server = Started(port);

        // A call on a fresh handle right after the restart is expected to fail; after
        // RefreshFromOwner a new open and listing succeed, and Interrupted reads true.
        var lost = drive.FindFiles(@"\Documents", out _, new Handle());
        access.RefreshFromOwner();
        var folder = Opened(@"\Documents", Read, directory: true);
        var status = drive.FindFiles(@"\Documents", out var files, folder);
        Close(@"\Documents", folder);

        Assert.NotEqual(NtStatus.Success, lost);
        Assert.Equal(NtStatus.Success, status);
        Assert.Equal("note.txt", Assert.Single(files).FileName);
        Assert.True(access.Interrupted);
    }

    /// <summary>One handle as the driver keeps it between CreateFile and CloseFile.</summary>
    private sealed class Handle : IDokanFileInfo
    {
        public object? Context { get; set; }
        public bool DeletePending { get; set; }
        public bool IsDirectory { get; set; }
        public bool NoCache => false;
        public bool PagingIo => false;
        public int ProcessId => Environment.ProcessId;
        public bool SynchronousIo => true;
        public bool WriteToEndOfFile => false;
        /// <summary>
        /// Throws, so these tests pass only if the drive never asks who opened the handle.
        /// </summary>
        public WindowsIdentity GetRequestor() => throw new PlatformNotSupportedException();
        public bool TryResetTimeout(int milliseconds) => true;
    }
}
