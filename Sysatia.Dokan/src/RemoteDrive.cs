/*
 * Implements Dokan's file system callbacks by turning each one into an RPC Request sent over a
 * RemoteConnection and mapping the Response's Win32 error code back to an NtStatus. CreateFile
 * opens a remote descriptor and stores it in a Context on the Dokan file info, together with the
 * connection that produced it. Later calls wrap that Context in a Lease, which holds the Context's
 * monitor for the whole call and pins both the connection and the handle. Cleanup marks the
 * Context cleaned and closes its descriptor. Paging reads and writes that arrive after that may
 * touch the file again only through a temporary descriptor that passes OpenLate's identity and
 * epoch checks and is then closed by CloseTemporary.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Sysatia.Core;
using Sysatia.Diagnostics;
using System.Linq;
using System.Text.Json;

using DokanNet;

using FileAccess = DokanNet.FileAccess;

namespace Sysatia.Dokan;

/// <summary>Maps Dokan operations onto independent remote connections and exact identity-bound descriptors.</summary>
public sealed class RemoteDrive(MountSessions sessions,
                                bool traceRequests = false,
                                string label = "Frérèche") : IDokanOperations
{
    /// <summary>
    /// Source of the current connection for calls that carry no Context, and for new opens in
    /// CreateFile.
    /// </summary>
    private MountSessions sessions = sessions;
    /// <summary>
    /// When set, Call prints every request and response pair to standard output, not only the
    /// failing ones.
    /// </summary>
    private bool traceRequests = traceRequests;
    /// <summary>
    /// Volume label reported by GetVolumeInformation, which cuts it to 32 characters.
    /// </summary>
    private string label = label;

    /// <summary>Creates a drive over a single connection.</summary>
    public RemoteDrive(RemoteConnection connection,
                       bool traceRequests = false,
                       string label = "Frérèche")
        : this(new MountSessions(connection), traceRequests, label) { }

    /// <summary>
    /// Native Dokan helper that converts a nonzero Win32 error code from a Response into the
    /// NtStatus returned to Dokan.
    /// </summary>
    [DllImport("dokan2.dll", EntryPoint = "DokanNtStatusFromWin32")]
    private static extern NtStatus DokanNtStatusFromWin32(int error);

    /// <summary>
    /// Error 0 becomes Success without a native call. Any other code, including the error 6
    /// responses this class builds itself, goes through the Dokan conversion.
    /// </summary>
    internal static NtStatus Status(Response response) =>
        response.Error == 0 ? NtStatus.Success : DokanNtStatusFromWin32(response.Error);

    /// <summary>
    /// Normalizes UTC instants before the Windows file-time epoch to that epoch, the earliest time a
    /// file time holds.
    /// </summary>
    private static DateTime? DokanTime(DateTime? value) =>
        value is { Kind: DateTimeKind.Utc } time && time < DateTime.FromFileTimeUtc(0)
            ? DateTime.FromFileTimeUtc(0)
            : value;

    /// <summary>Converts protocol metadata to a Dokan information record.</summary>
    private static FileInformation Describe(Entry entry) => new()
    {
        FileName = entry.Name,
        Length = entry.Length,
        Attributes = entry.Attributes,
        CreationTime = DokanTime(entry.CreationUtc),
        LastAccessTime = DokanTime(entry.AccessUtc),
        LastWriteTime = DokanTime(entry.WriteUtc)
    };

    /// <summary>Issues one RPC and mirrors it when requested.</summary>
    private Response Call(Request request, RemoteConnection? captured = null)
    {
        // An explicitly passed connection wins over sessions.Current. This keeps calls on a
        // descriptor bound to the connection that opened it, even after the session has been
        // replaced.
        var response = (captured ?? sessions.Current).Call(request);
        // The path is JSON-serialized in the trace so that quotes and control characters in names
        // stay visible and unambiguous on one line.
        if (traceRequests)
        {
            Console.WriteLine(
                $"{DateTime.UtcNow:O} rpc op={request.Op}; path={JsonSerializer.Serialize(request.Path)}; handle={request.Handle}; access={request.Access:X8}; share={request.Share}; mode={request.Mode}; options={request.Options}; directory={request.Directory}; offset={request.Offset}; length={request.Length}; read={response.Data?.Length ?? 0}; wrote={response.Value}; result={response.Error}; opened={response.Handle}");
        }
        // Errors 0, 2 and 3 are not written to standard error. Every other error code is logged
        // with the op, handle, access and mode.
        if (response.Error is not (0 or 2 or 3))
        {
            Console.Error.WriteLine(
                $"{DateTime.UtcNow:O} op={request.Op}; error={response.Error}; handle={request.Handle}; access={request.Access:X8}; mode={request.Mode}");
        }
        return response;
    }

    /// <summary>
    /// Reopens a handle discarded by a session replacement only when the newly
    /// authoritative identity witness matches its captured parent and object and
    /// every retained access/epoch lower bound is still satisfied. Any mismatch,
    /// identity-less descriptor, or eviction during reopen fails the operation:
    /// neither the HandleId number nor the path is an authority across replacement.
    /// </summary>
    private Response OpenLate(string path, Lease lease, uint access)
    {
        // An uncertain handle, or a descriptor opened without an OpenAuthority, gives no basis for
        // proving identity. The reopen is refused with error 6 before any RPC is sent.
        if (lease.Uncertain || lease.Authority is null)
        {
            return new Response { Error = 6 };
        }
        // The reopen uses the lease's captured connection and shares read, write and delete.
        // RequireModify is copied from the original authority so the server returns a comparable
        // modify epoch.
        var response = Call(new Request
        {
            Op = "open",
            Path = path,
            Access = access,
            Share = FileShare.Read | FileShare.Write | FileShare.Delete,
            RequireModify = lease.Authority.RequiresModify
        }, lease.Connection);
        // A failed open returns its own error unchanged. No descriptor exists, so nothing needs
        // closing.
        if (response.Error != 0)
        {
            return response;
        }
        // Identity tokens must match exactly (ordinal) and the read epoch must be equal. The
        // modify epoch is compared only when the original open required modify. A missing token or
        // authority on either side counts as a mismatch.
        if (lease.IdentityToken is null ||
            !string.Equals(response.IdentityToken, lease.IdentityToken, StringComparison.Ordinal) ||
            lease.Authority is not { } captured ||
            response.OpenAuthority is not { } now ||
            captured.ReadEpoch != now.ReadEpoch ||
            captured.RequiresModify && captured.ModifyEpoch != now.ModifyEpoch)
        {
            // The descriptor that was opened but rejected is closed before failing, so a
            // mismatched reopen leaves no remote handle behind.
            CloseTemporary(lease, response.Handle);
            return new Response { Error = 6 };
        }
        return response;
    }

    /// <summary>Closes a temporary descriptor promptly, including when close response is lost.</summary>
    private void CloseTemporary(Lease lease, long handle)
    {
        // Close runs on the lease's connection. The finally block records uncertainty even when
        // Call throws, and the exception then propagates.
        try
        {
            Call(new Request { Op = "close", Handle = handle }, lease.Connection);
        }
        finally
        {
            // If the connection reports this handle as uncertain, the Context is flagged. From
            // then on Lease.Uncertain is true and every later OpenLate on it fails.
            lease.ObserveUncertainty(handle);
        }
    }

    /// <summary>Runs a remote call for an open file.</summary>
    private Response ForFile(IDokanFileInfo info, Request request)
    {
        // The lease holds the descriptor's monitor until the response returns. Without a Context,
        // the Handle is 0 and the request goes to sessions.Current.
        using var lease = new Lease(info, sessions);
        return lease.Cleaned
            ? new Response { Error = 6 }
            : Call(request with { Handle = lease.Handle }, lease.Connection);
    }

    /// <summary>Opens a remote path.</summary>
    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode,
        FileOptions options, FileAttributes attributes, IDokanFileInfo info)
    {
        // The connection is read once and reused both for the open and for the Context. This way
        // the stored handle and its connection cannot come from different sessions.
        var connection = sessions.Current;
        var response = Call(new Request
        {
            Op = "open",
            Path = fileName,
            Access = (uint)access,
            Share = share,
            Mode = mode,
            Options = options,
            Attributes = attributes,
            Directory = info.IsDirectory
        }, connection);
        // A denial (error 5) on an open that asked for Delete access is reported as CannotDelete
        // instead of the generic conversion.
        if (response.Error == 5 && (access & FileAccess.Delete) != 0)
        {
            return NtStatus.CannotDelete;
        }
        // On failure no Context is stored, so later calls for this open run through a Lease
        // without a descriptor.
        if (response.Error != 0)
        {
            return Status(response);
        }
        // Capture the descriptor beside its connection so Cleanup closes exactly
        // what this open created.
        info.Context = new Context(connection, response.Handle, response.IdentityToken,
                                   (uint)access, response.OpenAuthority);
        // The directory flag Dokan sees comes from the remote entry's attributes, replacing the
        // IsDirectory value the caller supplied.
        info.IsDirectory = (response.Entry.Attributes & FileAttributes.Directory) != 0;
        // The Flag from the server, combined with Create or OpenOrCreate mode, returns
        // ObjectNameCollision in place of Success. Any other mode returns Success even when the
        // Flag is set.
        return response.Flag && mode is FileMode.Create or FileMode.OpenOrCreate
            ? NtStatus.ObjectNameCollision
            : NtStatus.Success;
    }

    /// <summary>
    /// Closes the descriptor from this open instance, not from a path.
    /// </summary>
    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        // Opens that failed or were never recorded have no Context and need no close.
        if (info.Context is not Context context)
        {
            return;
        }
        // This is the same monitor that Lease takes, so Cleanup waits for any in-flight operation
        // on this descriptor. Concurrent or repeated Cleanups close the descriptor only once.
        lock (context)
        {
            if (context.Cleaned)
            {
                return;
            }
            // The delete-pending state is copied at cleanup time so that later paging reads and
            // writes can refuse a file pending deletion.
            context.DeletePending = info.DeletePending;
            // Cleaned is set before the close RPC, so the Context counts as cleaned even if Call
            // throws.
            context.Cleaned = true;
            // Only the Context's own descriptor and connection are used, never a lookup by path.
            Call(new Request { Op = "close", Handle = context.Id }, context.Connection);
        }
    }

    /// <summary>Safety close if Cleanup was skipped.</summary>
    public void CloseFile(string fileName, IDokanFileInfo info)
    {
        // Cleanup is idempotent through the Cleaned flag, so calling it after an earlier Cleanup
        // sends no second close.
        Cleanup(fileName, info);
        // Clearing the Context makes any later call for this open behave as one with no
        // descriptor.
        info.Context = null;
    }

    /// <summary>Reads one byte range.</summary>
    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        // This wrapper only records diagnostics. The actual read happens in ReadFileCore, and the
        // finally block records the outcome even when ReadFileCore throws.
        long started = Stopwatch.GetTimestamp();
        bytesRead = 0;
        // Unsuccessful stays in place if ReadFileCore throws, so the event is recorded as "failed"
        // before the exception propagates.
        var status = NtStatus.Unsuccessful;
        ReadPattern observedPattern = ReadPattern.Unknown;
        TimeSpan? leaseWait = null;
        try
        {
            status = ReadFileCore(fileName, buffer, out bytesRead, offset, info, out observedPattern, out leaseWait);
            return status;
        }
        finally
        {
            // Status maps to a label. For example, IoTimeout gives "timeout", and any status
            // outside the four listed gives "failed".
            string drive = status == NtStatus.Success ? "ok" :
                status == NtStatus.AccessDenied ? "denied" :
                status == NtStatus.IoTimeout ? "timeout" :
                status == NtStatus.Cancelled ? "cancelled" : "failed";
            // The rpc label mirrors the drive label, with "denied" becoming "access", "failed"
            // becoming "native", and success becoming "none".
            string rpc = drive is not "ok" ? drive switch
            {
                "denied" => "access",
                "timeout" => "timeout",
                "cancelled" => "cancelled",
                _ => "native"
            } : "none";
            // The read pattern is reported only for a successful read. Otherwise the event carries
            // Unknown, whatever the tracker observed.
            DiagnosticEvents.Record(
                "drive-read",
                drive,
                Stopwatch.GetElapsedTime(started),
                bytesRead,
                rpc,
                nativeKind: status == NtStatus.Success ? "none" : "unknown",
                pattern: status == NtStatus.Success ? observedPattern : ReadPattern.Unknown,
                stages: new DiagnosticStages(leaseWait, null, null, null, null, null));
        }
    }

    /// <summary>
    /// Performs the read under a Lease. It reads through the open descriptor, or through a
    /// temporary one when the Context is cleaned or absent. The read is split into RPC chunks, and
    /// the completed range is fed to the read-pattern tracker.
    /// </summary>
    private NtStatus ReadFileCore(
        string fileName,
        byte[] buffer,
        out int bytesRead,
        long offset,
        IDokanFileInfo info,
        out ReadPattern pattern,
        out TimeSpan? leaseWait)
    {
        bytesRead = 0;
        pattern = ReadPattern.Unknown;
        leaseWait = null;

        // The time spent inside the Lease constructor, mostly waiting for the descriptor's
        // monitor, is measured and reported as its own event.
        long waitStarted = Stopwatch.GetTimestamp();
        using var lease = new Lease(info, sessions, observeRead: true);
        leaseWait = Stopwatch.GetElapsedTime(waitStarted);
        DiagnosticEvents.Record("drive-read-wait", "ok", leaseWait, null, "none", null, null, ReadPattern.Unknown,
                                new DiagnosticStages(leaseWait, null, null, null, null, null));
        bool success = false;
        try
        {
            // After cleanup, a read is allowed only as paging I/O on a file that is not pending
            // deletion, that has an identity token, and whose original access included at least
            // one bit of 0x90000001. Anything else is InvalidHandle.
            if (lease.Cleaned && (!info.PagingIo || lease.DeletePending || lease.IdentityToken is null ||
                                  (lease.Access & 0x90000001U) == 0))
            {
                bytesRead = 0;
                return NtStatus.InvalidHandle;
            }
            bytesRead = 0;
            long handle = lease.Handle;
            bool temporary = false;
            // Handle 0 means there is no usable descriptor, either because the Context was cleaned
            // or because none exists. A temporary read descriptor is opened for this request.
            if (handle == 0)
            {
                // A cleaned Context must pass OpenLate's identity checks. Without a Context, the
                // path is opened directly on the lease's connection (sessions.Current).
                var opened = lease.Cleaned
                    ? OpenLate(fileName, lease, 0x80000000)
                    : Call(new Request
                    {
                        Op = "open",
                        Path = fileName,
                        Access = 0x80000000,
                        Share = FileShare.Read | FileShare.Write | FileShare.Delete
                    }, lease.Connection);
                if (opened.Error != 0)
                {
                    return Status(opened);
                }
                handle = opened.Handle;
                temporary = true;
            }
            try
            {
                // Each RPC asks for at most 1048576 bytes. For example, a 3000000-byte buffer
                // takes chunks of 1048576, 1048576 and 902848, unless a short reply stops the loop
                // early.
                while (bytesRead < buffer.Length)
                {
                    int chunk = Math.Min(1048576, buffer.Length - bytesRead);
                    var response = Call(new Request { Op = "read", Handle = handle, Offset = offset + bytesRead, Length = chunk }, lease.Connection);
                    if (response.Error != 0)
                    {
                        return Status(response);
                    }
                    var bytes = response.Data;
                    // Data is copied at the current fill position, so chunks land back to back in
                    // the caller's buffer.
                    bytes.CopyTo(buffer.AsSpan(bytesRead));
                    bytesRead += bytes.Length;
                    // A reply shorter than requested ends the read. bytesRead then holds the total
                    // actually returned, which can be less than the buffer size.
                    if (bytes.Length < chunk) break;
                }
            }
            finally
            {
                // The temporary descriptor is closed on success, on error and on exception, so a
                // one-off read leaves no open remote handle.
                if (temporary)
                {
                    CloseTemporary(lease, handle);
                }
            }
            success = true;
            return NtStatus.Success;
        }
        finally
        {
            // Observe the completed Win32/Dokan ReadFile, not each backend chunk.
            pattern = lease.ObserveRead(offset, bytesRead, success);
        }
    }

    /// <summary>Writes one byte range.</summary>
    public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
    {
        // The lease is held for the whole write, including any temporary reopen and close.
        using var lease = new Lease(info, sessions);
        bytesWritten = 0;
        // After cleanup, only a paging write that does not append is accepted. It also needs no
        // pending delete, an identity token, and an original access with a bit of 0x50000002. Any
        // other write is InvalidHandle.
        if (lease.Cleaned && (!info.PagingIo || info.WriteToEndOfFile || lease.DeletePending ||
                              lease.IdentityToken is null || (lease.Access & 0x50000006U) == 0 ||
                              (!info.WriteToEndOfFile && (lease.Access & 0x50000002U) == 0)))
        {
            return NtStatus.InvalidHandle;
        }
        // A negative offset is valid only when appending. In that case the offset is ignored and 0
        // is sent.
        if (offset < 0 && !info.WriteToEndOfFile)
        {
            return NtStatus.InvalidParameter;
        }
        long handle = lease.Handle;
        bool temporary = false;
        // A cleaned Context is written through a descriptor reopened by OpenLate. A Context that
        // is not cleaned keeps using its own handle.
        if (lease.Cleaned)
        {
            var reopened = OpenLate(fileName, lease, 0x40000000);
            if (reopened.Error != 0)
            {
                return Status(reopened);
            }
            handle = reopened.Handle;
            temporary = true;
        }
        try
        {
            // Writes go in chunks of at most 1048576 bytes. Each chunk is copied out of the
            // caller's buffer by the range slice.
            while (bytesWritten < buffer.Length)
            {
                int chunk = Math.Min(1048576, buffer.Length - bytesWritten);
                // Version 2 requests carry the appending Flag and the paging I/O flag. When
                // appending, each chunk is sent with offset 0 and the server decides the position.
                var response = Call(new Request
                {
                    Version = 2,
                    Op = "write",
                    Handle = handle,
                    Data = buffer[bytesWritten..(bytesWritten + chunk)],
                    Offset = info.WriteToEndOfFile ? 0 : offset + bytesWritten,
                    Flag = info.WriteToEndOfFile,
                    PagingIo = info.PagingIo
                }, lease.Connection);
                if (response.Error != 0)
                {
                    return Status(response);
                }
                // The server's byte count is converted with a checked cast, so a value beyond int
                // range throws OverflowException instead of wrapping.
                bytesWritten += checked((int)response.Value);
                // A partial write by the server stops the loop. bytesWritten then reports only
                // what the server confirmed.
                if (response.Value < chunk) break;
            }
            return NtStatus.Success;
        }
        finally
        {
            // The temporary descriptor from OpenLate is closed whether the write succeeded, failed
            // or threw.
            if (temporary)
            {
                CloseTemporary(lease, handle);
            }
        }
    }

    /// <summary>Flushes the backend.</summary>
    public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
    {
        // A cleaned Context yields the error 6 response from ForFile, not a flush.
        var result = Status(ForFile(info, new Request { Op = "flush" }));
        // NotImplemented from the backend is reported to Dokan as Unsuccessful.
        return result == NtStatus.NotImplemented ? NtStatus.Unsuccessful : result;
    }

    /// <summary>Fetches metadata.</summary>
    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        // Both the path and the descriptor handle are sent, and the returned Entry is converted by
        // Describe with pre-file-time instants clamped.
        var response = ForFile(info, new Request { Op = "stat", Path = fileName });
        if (response.Error != 0)
        {
            fileInfo = default;
            return Status(response);
        }
        fileInfo = Describe(response.Entry);
        return NtStatus.Success;
    }

    /// <summary>Enumerates a directory.</summary>
    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        => FindFilesObserved(fileName, out files, info, out _);

    /// <summary>
    /// Enumerates a directory and reports whether the listing is flagged as unverified.
    /// </summary>
    internal NtStatus FindFilesObserved(string fileName, out IList<FileInformation> files, IDokanFileInfo info, out bool unverified)
    {
        unverified = false;
        using var lease = new Lease(info, sessions);
        // A cleaned Context cannot list, and the caller receives an empty list along with the
        // error.
        if (lease.Cleaned)
        {
            files = [];
            return NtStatus.InvalidHandle;
        }
        // Listing goes through the connection's own method rather than Call, so it is neither
        // traced nor logged here.
        var response = lease.Connection.ListDirectory(fileName, lease.Handle);
        if (response.Error != 0)
        {
            files = [];
            return Status(response);
        }
        // The response Flag marks the listing as unverified. FindFiles discards this, and only
        // callers of this method see it.
        unverified = response.Flag;
        files = response.Entries.Select(Describe).ToArray();
        return NtStatus.Success;
    }

    /// <summary>Filters a full directory listing for Dokan.</summary>
    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
    {
        var status = FindFiles(fileName, out files, info);
        if (status == NtStatus.Success)
        {
            // The full listing is filtered locally with Dokan's wildcard matcher, ignoring case. A
            // failed listing is returned without filtering.
            files = files.Where(f => DokanHelper.DokanIsNameInExpression(searchPattern, f.FileName, true)).ToArray();
        }
        return status;
    }

    /// <summary>Updates Windows attributes.</summary>
    public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
        => Status(ForFile(info, new Request { Op = "basic", Path = fileName, Attributes = attributes & ~FileAttributes.Directory }));

    /// <summary>Updates timestamps.</summary>
    public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
        => Status(ForFile(info, new Request
        {
            Op = "basic",
            Path = fileName,
            CreationUtc = creationTime?.ToUniversalTime(),
            AccessUtc = lastAccessTime?.ToUniversalTime(),
            WriteUtc = lastWriteTime?.ToUniversalTime()
        }));

    /// <summary>Marks or unmarks deletion.</summary>
    public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
        => Status(ForFile(info, new Request { Op = "delete", Flag = info.DeletePending }));

    /// <summary>Marks or unmarks directory deletion.</summary>
    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info) => DeleteFile(fileName, info);

    /// <summary>Renames through the source descriptor's parent epoch and absolute target.</summary>
    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
        => Status(ForFile(info, new Request { Op = "rename", Target = newName, Flag = replace }));

    /// <summary>Sets end-of-file.</summary>
    public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
        => Status(ForFile(info, new Request { Version = 2, Op = "length", Length = length }));

    /// <summary>Sets allocation size without changing visible length.</summary>
    public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
    {
        using var lease = new Lease(info, sessions);
        // A cleaned Context returns InvalidHandle directly. The request shares the "length" op
        // with SetEndOfFile, and Flag = true selects allocation size.
        return lease.Cleaned
            ? NtStatus.InvalidHandle
            : Status(Call(new Request { Version = 2, Op = "length", Handle = lease.Handle, Length = length, Flag = true }, lease.Connection));
    }

    /// <summary>Locks a range.</summary>
    public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
        => Status(ForFile(info, new Request { Op = "lock", Offset = offset, Length = length }));

    /// <summary>Unlocks a range.</summary>
    public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
        => Status(ForFile(info, new Request { Op = "unlock", Offset = offset, Length = length }));


    /// <summary>Reports volume size.</summary>
    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes,
        out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        // No descriptor is involved, so the request runs on sessions.Current.
        var response = Call(new Request { Op = "space" });
        if (response.Error != 0)
        {
            freeBytesAvailable = totalNumberOfBytes = totalNumberOfFreeBytes = 0;
            return Status(response);
        }
        // Response.Value serves as both free-bytes outputs, so per-caller quota and volume free
        // space are reported as equal.
        freeBytesAvailable = totalNumberOfFreeBytes = response.Value;
        // The total size travels in the response's Handle field.
        totalNumberOfBytes = response.Handle;
        return NtStatus.Success;
    }

    /// <summary>Reports volume name capabilities.</summary>
    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features,
        out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
    {
        // For example, a 40-character label is reported as its first 32 characters.
        volumeLabel = label.Length > 32 ? label[..32] : label;
        fileSystemName = "Sysatia";
        maximumComponentLength = 255;
        features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
        // The fixed volume values are returned together with the status of a "hello" RPC, so an
        // unreachable backend fails this query.
        return Status(Call(new Request { Op = "hello" }));
    }

    /// <summary>Explicitly exposes no security descriptor rather than a synthetic one.</summary>
    public NtStatus GetFileSecurity(string fileName, out System.Security.AccessControl.FileSystemSecurity security,
        System.Security.AccessControl.AccessControlSections sections, IDokanFileInfo info)
    {
        // The out parameter must be assigned. Null is paired with NotImplemented.
        security = null!;
        return NtStatus.NotImplemented;
    }

    /// <summary>Security descriptor changes are denied.</summary>
    public NtStatus SetFileSecurity(string fileName, System.Security.AccessControl.FileSystemSecurity security,
        System.Security.AccessControl.AccessControlSections sections, IDokanFileInfo info)
        => NtStatus.AccessDenied;

    /// <summary>Console status.</summary>
    public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
    {
        // Prints the mount point to standard output and accepts the mount.
        Console.WriteLine("MOUNTED " + mountPoint);
        return NtStatus.Success;
    }

    /// <summary>Console status.</summary>
    public NtStatus Unmounted(IDokanFileInfo info)
    {
        Console.WriteLine("UNMOUNTED");
        return NtStatus.Success;
    }

    /// <summary>No named streams.</summary>
    public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
    {
        // An empty list with NotImplemented reports that no stream enumeration is offered.
        streams = [];
        return NtStatus.NotImplemented;
    }

    /// <summary>One open descriptor. It is local so the drive stays replaceable.</summary>
    private sealed class Context(RemoteConnection connection, long id, string? identityToken, uint access,
        OpenAuthority? authority)
    {
        /// <summary>
        /// The connection that opened the descriptor. All later calls and the close for this open
        /// go to it, even after the session changes.
        /// </summary>
        public RemoteConnection Connection { get; } = connection;
        /// <summary>
        /// Remote descriptor number. Lease reports it as Handle only while the Context is not
        /// cleaned.
        /// </summary>
        public long Id { get; } = id;
        /// <summary>
        /// Identity returned at open time. OpenLate compares it exactly, and reads or writes after
        /// cleanup need it to be present.
        /// </summary>
        public string? IdentityToken { get; } = identityToken;
        /// <summary>
        /// Access mask requested at open. Post-cleanup reads and writes test it against fixed bit
        /// masks.
        /// </summary>
        public uint Access { get; } = access;
        /// <summary>
        /// Epochs captured at open. OpenLate needs them to match before a reopened descriptor is
        /// accepted.
        /// </summary>
        public OpenAuthority? Authority { get; } = authority;
        /// <summary>
        /// Set only by Cleanup, under the Context's monitor. Once set, Lease hands out Handle 0.
        /// </summary>
        public bool Cleaned { get; set; }
        /// <summary>
        /// Copied from Dokan at cleanup. When true, it blocks paging reads and writes after
        /// cleanup.
        /// </summary>
        public bool DeletePending { get; set; }
        /// <summary>
        /// Set by CloseTemporary when a temporary close left its handle uncertain. It permanently
        /// disables OpenLate for this Context.
        /// </summary>
        public bool Uncertain { get; set; }
        /// <summary>
        /// Per-open tracker fed by completed ReadFile ranges while diagnostics are enabled.
        /// </summary>
        public ReadPatternTracker ReadPattern { get; } = new(null);
    }

    /// <summary>Serializes one descriptor while preserving an already-cleared context.</summary>
    private sealed class Lease : IDisposable
    {
        /// <summary>
        /// Null when Dokan holds no Context. In that case the lease takes no lock and falls back to
        /// sessions.Current.
        /// </summary>
        private readonly Context? context;
        /// <summary>
        /// True only when the caller asked for read observation and diagnostics were enabled at
        /// construction. This keeps Begin and End paired even if diagnostics toggle midway.
        /// </summary>
        private readonly bool observingRead;
        /// <summary>
        /// Token from ReadPattern.Begin, handed back to Complete for the same read.
        /// </summary>
        private readonly ReadPatternTracker.Observation observation;

        public RemoteConnection Connection { get; }
        public long Handle { get; }
        public bool Cleaned => context?.Cleaned ?? false;
        public string? IdentityToken => context?.IdentityToken;
        public bool DeletePending => context?.DeletePending ?? false;
        public uint Access => context?.Access ?? 0;
        public OpenAuthority? Authority => context?.Authority;
        /// <summary>
        /// True when the Context was flagged or when the connection currently reports the
        /// descriptor as uncertain.
        /// </summary>
        public bool Uncertain => context is not null && (context.Uncertain || Connection.IsHandleUncertain(context.Id));

        /// <param name="observeRead">
        /// Set for a read whose completed byte range feeds the read-pattern tracker
        /// while diagnostics are enabled.
        /// </param>
        public Lease(IDokanFileInfo info, MountSessions sessions, bool observeRead = false)
        {
            // A Context of any other type is treated as absent.
            context = info.Context as Context;
            if (context is not null)
            {
                observingRead = observeRead && DiagnosticEvents.IsEnabled;
                if (observingRead)
                {
                    // The observation begins before the monitor is taken, so concurrent reads are
                    // registered with the tracker while they wait.
                    observation = context.ReadPattern.Begin();
                }
                // Dokan can invoke calls for one open instance concurrently; the
                // descriptor lock serializes them.
                try
                {
                    // The monitor stays held until Dispose. Every operation using a Lease must
                    // therefore dispose it, which the callers do with using.
                    Monitor.Enter(context);
                }
                catch
                {
                    // If taking the lock fails, the observation already begun is ended before
                    // rethrowing, because Dispose will not run for a lease that was never
                    // constructed.
                    if (observingRead)
                    {
                        context.ReadPattern.End();
                    }
                    throw;
                }
            }
            // Connection and Handle are read after the lock is held, so they reflect any Cleanup
            // that finished while this call was waiting.
            Connection = context?.Connection ?? sessions.Current;
            // Handle 0 signals no usable descriptor. ReadFileCore relies on this to open a
            // temporary one.
            Handle = context is { Cleaned: false } ? context.Id : 0;
        }

        /// <summary>
        /// Releases the monitor taken in the constructor. The finally block ends the read
        /// observation even if the exit throws.
        /// </summary>
        public void Dispose()
        {
            if (context is null)
            {
                return;
            }
            try
            {
                Monitor.Exit(context);
            }
            finally
            {
                if (observingRead)
                {
                    context.ReadPattern.End();
                }
            }
        }

        /// <summary>
        /// Completes a whole ReadFile interval; an unobserved read forgets the tracked pattern.
        /// </summary>
        public ReadPattern ObserveRead(long offset, int bytes, bool success)
        {
            // Without a Context there is no tracker to update.
            if (context is null)
            {
                return ReadPattern.Unknown;
            }
            // A read that was not observed clears the tracker's pattern, so the next observed read
            // does not join a sequence containing an unseen gap.
            if (!observingRead)
            {
                context.ReadPattern.Forget();
                return ReadPattern.Unknown;
            }
            // The range counts as successful only if the read succeeded on the Context's own
            // handle. Reads through a temporary descriptor, or after cleanup, are passed as
            // unsuccessful.
            return context.ReadPattern.Complete(
                observation,
                offset,
                bytes,
                success && Handle != 0 && !context.Cleaned);
        }

        /// <summary>
        /// Called after closing a temporary descriptor. It checks that handle, not the Context's
        /// own Id.
        /// </summary>
        public void ObserveUncertainty(long handle)
        {
            // A flag set here is never cleared, so one uncertain temporary close blocks all later
            // reopens for this open instance.
            if (context is not null && Connection.IsHandleUncertain(handle))
            {
                context.Uncertain = true;
            }
        }
    }
}
