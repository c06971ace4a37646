/*
 * Serves numbered file requests against one share root: Execute checks the protocol version, the
 * caller's share right and per-object gates, then dispatches by operation name to open, stat,
 * list, search, read, write, resize, attribute, delete, rename, lock and space handlers. Open
 * handles live in a table keyed by ids that count up from 1, so a request Handle of 0 means a
 * path-based request. At most one paged directory listing and one name search are active at a
 * time, and an idle listing expires after 15 seconds. Forks share the identity key and the
 * admission flag but keep their own tables, so stopping admissions in one makes every fork see no
 * right. Handles opened only for the length of a request are queued and closed, each under its
 * object gate, once the outermost Execute returns.
 */
using System.Diagnostics;
using System.IO;
using System.Buffers.Binary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Sysatia.Diagnostics;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;

namespace Sysatia.Core;
public sealed partial class FileSession : IForkableRequestSession, IDisposable
{
    /// <summary>
    /// Entry in the handle table. Access stores the access mask as the client sent it, not the
    /// adjusted mask used for the open, and ObjectId is the identity that gates every later
    /// operation and the close.
    /// </summary>
    sealed record Opened(SafeFileHandle Handle, string Path, uint Access,
        bool Directory, bool DeleteOnClose, bool RequiresModify, FileObjectId ObjectId)
    {
        /// <summary>
        /// Ranges added by "lock" and removed by "unlock". A set holds a repeated (offset, length)
        /// pair once, and any entry here makes ReleaseUnauthorizedHandles close the handle when the
        /// right is below Modify.
        /// </summary>
        public HashSet<(long Offset, long Length)> Locks { get; } = [];
        /// <summary>
        /// Last flag given by "delete". CloseOpened reads it on non-Windows systems to delete the
        /// entry before the close.
        /// </summary>
        public bool PendingDisposition { get; set; }
    }
    /// <summary>
    /// Shared by reference between a session and its forks, so setting Stopped through any of them
    /// ends admissions for all.
    /// </summary>
    sealed class AdmissionState
    {
        /// <summary>
        /// Volatile so a stop set on another thread is seen by the next CurrentRight call.
        /// </summary>
        internal volatile bool Stopped;
    }
    /// <summary>
    /// Keeps a probed object open for one request. Dispose enters the object's gate before closing,
    /// so the close does not interleave with a gated operation on the same object.
    /// </summary>
    sealed class ObjectProbe : IDisposable
    {
        readonly SafeFileHandle handle;
        internal FileObjectId Id { get; }
        public ObjectProbe(SafeFileHandle handle, FileObjectId id) { this.handle = handle; Id = id; }
        public void Dispose() { using (FileObjectGate.Enter(Id)) handle.Dispose(); }
    }
    /// <summary>
    /// One paged enumeration of a directory. The directory handle is owned, and later queued for
    /// close, only when the listing was opened by path; when listing by handle it is borrowed from
    /// an Opened entry.
    /// </summary>
    sealed class Listing : IDisposable
    {
        readonly SafeFileHandle directory;
        readonly bool ownsDirectory;
        /// <summary>
        /// Restarted by every Next; Expired turns true after 15 seconds without a page being
        /// fetched.
        /// </summary>
        readonly Stopwatch idle = Stopwatch.StartNew();
        /// <summary>
        /// Null steps are skipped but still use up the scan budget. The callback passed to
        /// EnumerateSteps sets Unverified, which each page reports in Flag.
        /// </summary>
        readonly IEnumerator<Entry?> steps;
        /// <summary>
        /// Number of enumeration steps per page, counting skipped ones, so a page can come back
        /// empty without being the last one.
        /// </summary>
        readonly int scanLimit;
        /// <summary>
        /// Entries returned over the whole listing, not per page.
        /// </summary>
        int visible;
        internal long Handle { get; }
        internal Guid Token { get; } = Guid.NewGuid();
        internal string Path { get; }
        internal FileObjectId ObjectId { get; }
        internal SafeFileHandle Directory => directory;
        internal bool Unverified { get; private set; }
        internal bool Expired => idle.Elapsed > TimeSpan.FromSeconds(15);
        internal SafeFileHandle? OwnedDirectory => ownsDirectory ? directory : null;
        internal Listing(SafeFileHandle directory, bool ownsDirectory, long handle, string path, int scanLimit, FileObjectId? knownId = null)
        {
            this.directory = directory; this.ownsDirectory = ownsDirectory; Handle = handle; Path = path; this.scanLimit = scanLimit;
            ObjectId = knownId ?? FileObjectId.From(directory);
            // Enumeration is started lazily; nothing is read from the directory until the first
            // Next.
            steps = NativeFiles.EnumerateSteps(directory, () => Unverified = true).GetEnumerator();
        }
        /// <summary>
        /// Fills one page. Example with scanLimit 256 and 300 visible entries: the first call
        /// returns 256 entries with ListComplete false and the Token; the second collects 44,
        /// reaches the end, and returns through the early exit.
        /// </summary>
        internal Response Next()
        {
            idle.Restart();
            var entries = new List<Entry>();
            for (int n = 0; n < scanLimit; n++)
            {
                // The end of enumeration returns whatever this call collected, which may be
                // nothing.
                if (!steps.MoveNext()) return new Response { Entries = [.. entries], Flag = Unverified };
                var entry = steps.Current;
                // Reparse points and names PathGuard.Reserved rejects are hidden from the client.
                if (entry is not null && (entry.Attributes & FileAttributes.ReparsePoint) == 0
                    && !PathGuard.Reserved(entry.Name))
                {
                    // The 10001st visible entry throws; Execute turns that into an error code and
                    // cancels the listing.
                    if (++visible > 10000) throw new Win32Exception(8);
                    entries.Add(entry);
                }
            }
            // Only a page cut short by scanLimit carries ListComplete false and the token the
            // client must send back.
            return new Response { Entries = [.. entries], Flag = Unverified, ListComplete = false,
                ListToken = Token };
        }
        /// <summary>
        /// Only ends the enumerator; CancelListing takes care of an owned directory handle.
        /// </summary>
        public void Dispose() => steps.Dispose();
    }
    /// <summary>
    /// permission returns the current right or null for none. rootIdentity, when set, makes each
    /// request lease an anchored root handle. ReadSharing is the full sharing mode forced on probes
    /// and on opens under a Read right.
    /// </summary>
    Func<ShareRight?> permission; string? rootIdentity; const FileShare ReadSharing = FileShare.Read | FileShare.Write | FileShare.Delete;
    /// <summary>
    /// identityKey is a random 32-byte HMAC key that forks share, so identity tokens for one file
    /// match across forks. cleanupFailure keeps only the first cleanup error.
    /// </summary>
    readonly Dictionary<long, Opened> handles = []; Exception? cleanupFailure; byte[] identityKey;
    long nextHandle; NameSearch? search; Listing? listing;
    /// <summary>
    /// Closed last-in first-out when the outermost Execute finishes, or at once outside Execute.
    /// </summary>
    readonly List<(SafeFileHandle Handle, FileObjectId? Id)> pendingTemporaryCloses = [];
    /// <summary>
    /// Nesting count of Execute; QueueTemporaryClose defers closes while it is above zero.
    /// </summary>
    int executionDepth;
    internal Action? BeforeTemporaryCloseForTest { get; set; }
    /// <summary>
    /// ThreadStatic, so each thread sees only the hook it set itself.
    /// </summary>
    [ThreadStatic] internal static Action<string>? AfterNewEntryOpenedForTest;
    internal static Action<string>? AfterAuthorizationForTest;
    [ThreadStatic] internal static Action<string, string>? AfterScopeForTest;
    /// <summary>
    /// listScanLimit is the per-page step budget given to each new Listing; the test constructor
    /// accepts 1 to 256.
    /// </summary>
    AdmissionState admissions; readonly string root; int listScanLimit = 256;
    public FileSession(string root, Func<ShareRight?> permission, string? rootIdentity = null)
    { this.permission = permission; this.rootIdentity = rootIdentity;
        identityKey = RandomNumberGenerator.GetBytes(32); admissions = new AdmissionState();
        // Normalized to a full path without a trailing separator so IsRoot can compare strings,
        // e.g. "share\" under the current directory becomes its full path with no final backslash.
        this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        SearchScanLimitForTest = 256; }
    /// <summary>
    /// Stopped is checked before and after the callback, so a stop that lands while permission runs
    /// still yields null.
    /// </summary>
    ShareRight? CurrentRight() { if (admissions.Stopped) return null; var right = permission(); return admissions.Stopped ? null : right; }
    /// <summary>
    /// The fork gets fresh handle, listing and search state but the same root, identity key and
    /// admission flag; permissionOverride, when given, replaces the callback.
    /// </summary>
    internal FileSession Fork(Func<ShareRight?>? permissionOverride = null) => new(root, permissionOverride ?? permission, rootIdentity)
    { identityKey = identityKey, admissions = admissions };
    IRequestSession IForkableRequestSession.Fork() => Fork();
    void IForkableRequestSession.StopAdmissions() => admissions.Stopped = true;
    internal int SearchScanLimitForTest { get; set; }
    /// <summary>
    /// Runs the public constructor first, then replaces the page size after a range check.
    /// </summary>
    internal FileSession(string root, Func<ShareRight?> permission, int listScanLimit) : this(root, permission)
    { if (listScanLimit is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(listScanLimit)); this.listScanLimit = listScanLimit; }
    public bool HasOpenHandles
    {
        // The getter has side effects: it disposes an expired search and cancels an expired
        // listing before counting.
        get
        {
            if (search?.Expired == true) { search.Dispose(); search = null; }
            if (listing?.Expired == true) CancelListing();
            return handles.Count != 0 || search is not null || listing is not null;
        }
    }
    void IRequestSession.ReleaseRevokedHandles() => ReleaseRevokedHandles();
    /// <summary>
    /// An expired listing is cancelled first, then handles are trimmed to what the current right
    /// allows.
    /// </summary>
    internal void ReleaseRevokedHandles()
    { if (listing?.Expired == true) CancelListing(); ReleaseUnauthorizedHandles(CurrentRight()); }
    /// <summary>
    /// Null right disposes the whole session; Modify keeps everything; any other right closes
    /// handles flagged RequiresModify or holding locks.
    /// </summary>
    void ReleaseUnauthorizedHandles(ShareRight? right)
    {
        if (right is null) { Dispose(); return; }
        if (right == ShareRight.Modify) return;
        // ToArray snapshots the matches because the loop removes from handles.
        foreach (var sticky in handles.Where(p => p.Value.RequiresModify || p.Value.Locks.Count > 0).ToArray())
        {
            // Removed before closing, so a failed close still leaves the entry gone from the
            // table.
            handles.Remove(sticky.Key);
            if (listing?.Handle == sticky.Key) CancelListing();
            // Failures are remembered rather than thrown so the remaining handles still close.
            try { CloseOpened(sticky.Value); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { RememberCleanupFailure(exception); }
        }
    }
    internal void InvalidateModifyHandles()
    {
        // Trims handles exactly as a drop to the Read right would.
        ReleaseUnauthorizedHandles(ShareRight.Read);
    }
    /// <summary>
    /// Step order matters: version check, release-only operations, right check, Modify check, path
    /// probe, object gate, right recheck, scope check, dispatch. Win32, access, IO and argument
    /// exceptions become error codes, and any failure of "list" also cancels the listing.
    /// </summary>
    public Response Execute(Request r)
    {
        // Raised first so that temporary handles queued anywhere below are closed only in the
        // finally block, after the response is built.
        executionDepth++;
        try
        {
            // "length" and "write" need version 2 and every other operation version 1; "read" sent
            // as version 2 is rejected the same way.
            if (r.Version != (r.Op is "length" or "write" ? 2 : 1))
                return new Response { Error = 1306 };
            if (listing?.Expired == true) CancelListing();
            // close, list-cancel, search-cancel and unlock run before any right check, so a client
            // whose right was revoked can still release what it holds. An unknown handle id closes
            // nothing and still succeeds.
            if (r.Op == "close")
            {
                if (listing?.Handle == r.Handle) CancelListing();
                if (handles.Remove(r.Handle, out var old)) CloseOpened(old);
                return new Response();
            }
            if (r.Op == "list-cancel")
            {
                // Cancels only when the token names the current listing; a stale token is ignored.
                if (r.ListToken is { } token && listing?.Token == token) CancelListing();
                return new Response();
            }
            if (r.Op == "search-cancel")
            {
                // Without a token any active search is cancelled; with one, only a matching
                // search.
                if (r.SearchToken is null || search?.Token == r.SearchToken) { search?.Dispose(); search = null; }
                return new Response();
            }
            if (r.Op == "unlock")
            {
                var subject = Find(r.Handle);
                // unlock takes the object gate itself because it returns before the general gate
                // selection below.
                using var unlockGate = FileObjectGate.Enter(subject.ObjectId);
                NativeFiles.Lock(subject.Handle, r.Offset, r.Length, unlock: true);
                subject.Locks.Remove((r.Offset, r.Length));
                return new Response();
            }
            var current = CurrentRight();
            // Closes Modify-only handles as soon as the right has dropped, before the request
            // itself is judged.
            ReleaseUnauthorizedHandles(current);
            if (current is null) { Dispose(); return new Response { Error = Win32Error.ERROR_ACCESS_DENIED }; }
            // An open counts as writing when it asks for Modify, uses any mode other than Open,
            // sets any bit of the access mask, or asks for delete on close.
            bool writes = r.Op is "write" or "length" or "basic" or "delete" or "rename" or "lock" ||
                r.Op == "open" && (r.RequireModify || r.Mode != FileMode.Open ||
                    (r.Access & 0x500D0156U) != 0 || (r.Options & FileOptions.DeleteOnClose) != 0);
            bool requiresModify = writes && current != ShareRight.Modify;
            // A Read right with any writing request is refused before any probing or gating.
            if (requiresModify)
                return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };
            // Path-based open, stat, list and basic probe the object at the path and hold it open
            // through the request. Creating modes tolerate an absent path, leaving expected null,
            // which later means the open must create.
            using var probe = r.Handle == 0 && r.Op is "open" or "stat" or "list" or "basic"
                ? ProbeObject(r.Path, r.Op == "open" && r.Mode is FileMode.CreateNew or FileMode.Create or FileMode.OpenOrCreate or FileMode.Append)
                : null;
            var expected = probe?.Id;
            // Rename by handle records the target's current identity now, before gates are taken,
            // so the rename can refuse if the target changes meanwhile.
            var expectedTarget = r.Op == "rename" && r.Handle != 0
                ? ProbeTargetObjectId(r.Target ?? throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER)) : null;
            var readStart = OperationDiagnostics.ReadStarted(r);
            // Rename gates the source and target together; other handle operations gate the
            // handle's object; path requests gate the probed object; requests with neither run
            // without a gate. An unknown handle id throws here and returns its error code.
            using var gate = r.Handle != 0 && r.Op == "rename"
                ? FileObjectGate.EnterPair(Find(r.Handle).ObjectId, expectedTarget)
                : (r.Handle != 0 && r.Op is "read" or "stat" or "list" or "lock" or "write" or "flush" or
                    "basic" or "length" or "delete" or "unlock")
                ? FileObjectGate.Enter(Find(r.Handle).ObjectId)
                : expected is { } gateId ? FileObjectGate.Enter(gateId) : null;
            // Gate wait time is recorded only when diagnostics started timing this request.
            if (readStart != 0 && gate is not null)
            {
                var waited = Stopwatch.GetElapsedTime(readStart);
                OperationDiagnostics.ReadStage("serve-read-gate", waited, new DiagnosticStages(null, null, null, null, waited, null));
            }
            // A same-path revoke can win while the operation waits for its file gate. Re-check share
            // authority, then invalidate modify handles.
            var afterGate = CurrentRight();
            // Denies when the right vanished, or when a Modify right was lowered while waiting for
            // the gate.
            if (afterGate is null || (current == ShareRight.Modify && afterGate != ShareRight.Modify))
            {
                // The gate is released before closing handles because CloseOpened enters object
                // gates itself.
                gate?.Dispose(); ReleaseUnauthorizedHandles(afterGate);
                return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };
            }
            Volatile.Read(ref AfterAuthorizationForTest)?.Invoke(r.Op);
            // With rootIdentity set, PathGuard resolves paths from this leased root handle for the
            // whole request.
            using var lease = rootIdentity is null ? null : ShareRootIdentity.Lease(root, rootIdentity);
            var rootHandle = lease?.Handle;
            // A nonzero Handle is accepted only for handle-capable operations; for example "open"
            // with a handle is an invalid parameter.
            if (r.Handle != 0 && r.Op is not ("stat" or "list" or "read" or "lock" or "write" or "flush" or
                "basic" or "length" or "delete" or "rename" or "unlock"))
                return new Response { Error = Win32Error.ERROR_INVALID_PARAMETER };
            // Scope confirms the handle still lies inside the share; when it does not, Scope
            // closes and removes the handle.
            using var scoped = r.Handle != 0 && r.Op != "unlock" ? Scope(r.Handle, gate is not null) : null;
            if (scoped is not null) Volatile.Read(ref AfterScopeForTest)?.Invoke(r.Op, scoped.FullPath);
            // No writing operation may act on the share root through a handle.
            if (scoped is not null && writes && IsRoot(scoped.FullPath))
                return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };
            switch (r.Op)
            {
                // Flag tells the client whether it may write.
                case "hello": return new Response { Flag = current == ShareRight.Modify };
                case "open": return Open(r, current.Value, rootHandle, expected);
                case "stat":
                    // Describes through the held handle, naming it after the last part of its
                    // scoped path.
                    if (r.Handle != 0) { var h = Find(r.Handle); return new Response { Entry = NativeFiles.Describe(h.Handle, Path.GetFileName(scoped!.FullPath)) }; }
                    using (var guard = new PathGuard(root, r.Path, rootHandle))
                    {
                        // The stat handle is queued for close in the finally block, so it outlives
                        // the response construction.
                        var handle = guard.Open((uint)FileAccessRights.ReadAttributes, ReadSharing, out _, (uint)FileMode.Open, 0, false, true);
                        FileObjectId? actual = null;
                        try
                        {
                            actual = FileObjectId.From(handle);
                            // A different identity than the probe saw means the path now names
                            // another object, so the request is refused.
                            if (actual != expected) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                            // HandleScope and CheckLeaf confirm the opened object is inside the
                            // share before it is described.
                            using var backing = new HandleScope(root, handle); PathGuard.CheckLeaf(handle);
                            return new Response { Entry = NativeFiles.Describe(handle, Path.GetFileName(guard.FullPath)) };
                        }
                        finally { QueueTemporaryClose(handle, actual); }
                    }
                case "list": return List(r, rootHandle, expected);
                case "search":
                    // A request without a token starts a new search, replacing any active one; a
                    // null query becomes an empty string.
                    if (r.SearchToken is null)
                    {
                        search?.Dispose(); search = null;
                        search = new NameSearch(root, r.Query ?? "", SearchScanLimitForTest, QueueTemporaryClose);
                    }
                    else if (search is null || search.Token != r.SearchToken || r.Query is not null)
                        return new Response { Error = Win32Error.ERROR_INVALID_PARAMETER };
                    // A continuation must match the active token and carry no Query, or it is an
                    // invalid parameter.
                    var page = search.Next(rootHandle: rootHandle);
                    // A completed search is dropped so HasOpenHandles no longer counts it.
                    if (page.Complete) { search.Dispose(); search = null; }
                    return new Response { Search = page };
                case "search-cancel": search?.Dispose(); search = null; return new Response();
                case "read":
                    // Reads are capped at 1048576 bytes; a Length of 1048577 or a negative offset
                    // is an invalid parameter.
                    if (r.Offset < 0 || r.Length < 0 || r.Length > 1048576) throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER);
                    // The buffer is sized to the request and sliced to the bytes actually read, so
                    // a read near end of file returns fewer bytes.
                    var data = new byte[(int)r.Length];
                    var subject = Find(r.Handle).Handle;
                    var nativeRead = OperationDiagnostics.ReadStarted(r);
                    int read;
                    try { read = RandomAccess.Read(subject, data, r.Offset); }
                    catch (Exception exception)
                    {
                        // Diagnostics record the failure only when timing was started; the
                        // exception is rethrown either way.
                        if (nativeRead != 0)
                        {
                            var failed = Stopwatch.GetElapsedTime(nativeRead);
                            DiagnosticEvents.RecordFailure("serve-read-native", exception, failed, new DiagnosticStages(OwnerRead: failed));
                        }
                        throw;
                    }
                    if (nativeRead != 0)
                    {
                        var elapsed = Stopwatch.GetElapsedTime(nativeRead);
                        DiagnosticEvents.Record("serve-read-native", "ok",
                            elapsed, read, "none", stages: new DiagnosticStages(OwnerRead: elapsed));
                    }
                    return new Response { Data = data[..read] };
                case "write":
                    // Writes are capped at 1048576 bytes per request.
                    if (r.Offset < 0 || r.Data is null || r.Data.Length > 1048576) throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER);
                    var opened = Find(r.Handle);
                    // Checked against the stored client access mask, not the adjusted mask used
                    // for the open.
                    if ((opened.Access & 0x50000006U) == 0) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                    // Flag means append: the write starts at the current file length and r.Offset
                    // is ignored.
                    var at = r.Flag ? RandomAccess.GetLength(opened.Handle) : r.Offset;
                    var count = r.Data.Length;
                    // Paging writes never extend the file. Example: length 100, offset 90 and 20
                    // bytes writes 10; offset 120 writes nothing and replies 0.
                    if (r.PagingIo && !r.Flag)
                    {
                        var known = RandomAccess.GetLength(opened.Handle);
                        if (at >= known) count = 0;
                        else count = (int)Math.Min(count, known - at);
                    }
                    if (count == 0) return new Response { Value = 0 };
                    RandomAccess.Write(opened.Handle, r.Data.AsSpan(0, count), at);
                    // Every write is flushed before the reply reports the count.
                    NativeFiles.Check(NativeFiles.FlushFileBuffers(opened.Handle));
                    return new Response { Value = count };
                case "flush":
                    var f = Find(r.Handle);
                    // Directories and handles without write bits skip the flush and still succeed.
                    if (!f.Directory && (f.Access & 0x50000006U) != 0) // canWrite
                        NativeFiles.Check(NativeFiles.FlushFileBuffers(f.Handle));
                    return new Response();
                case "length":
                    if (r.Length < 0) throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER);
                    var resize = Find(r.Handle);
                    // Flag means shrink only. Example: current length 500 with Flag set: Length
                    // 800 changes nothing, Length 300 truncates; without Flag any length is set.
                    if (!r.Flag || r.Length < RandomAccess.GetLength(resize.Handle))
                    {
                        RandomAccess.SetLength(resize.Handle, r.Length);
                        NativeFiles.Check(NativeFiles.FlushFileBuffers(resize.Handle));
                    }
                    return new Response();
                case "basic":
                    // Directory and reparse-point bits can never be set through attributes.
                    if ((r.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER);
                    if (r.Handle != 0)
                        NativeFiles.SetBasic(Find(r.Handle).Handle, r);
                    else using (var guard = new PathGuard(root, r.Path, rootHandle))
                    {
                        // The share root's attributes cannot be changed by path.
                        if (IsRoot(guard.FullPath)) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                        using var handle = guard.Open((uint)FileAccessRights.WriteAttributes, ReadSharing, out _, (uint)FileMode.Open, 0, false, true);
                        var actual = FileObjectId.From(NativeFiles.Information(handle));
                        // The handle's identity must still be the probed object.
                        if (expected != actual) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                        // The handle must resolve inside the share and pass CheckLeaf before
                        // attributes change.
                        using var backing = new HandleScope(root, handle); PathGuard.CheckLeaf(handle);
                        NativeFiles.SetBasic(handle, r);
                    }
                    return new Response();
                case "delete":
                    // Find runs first, so an unknown handle fails before the listing is touched.
                    var doomed = Find(r.Handle);
                    // A listing built on this handle is cancelled before its directory is marked.
                    if (listing?.Handle == r.Handle) CancelListing();
                    if (scoped!.FullPath.Equals(root, StringComparison.OrdinalIgnoreCase)) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                    // Flag sets or clears the delete mark; the value is kept so a close on
                    // non-Windows carries it out.
                    NativeFiles.Disposition(doomed.Handle, r.Flag);
                    doomed.PendingDisposition = r.Flag;
                    return new Response();
                case "rename":
                    // The source handle must exist before the listing is cancelled or the target
                    // resolved.
                    var rename = Find(r.Handle);
                    if (listing?.Handle == r.Handle) CancelListing();
                    // The share root cannot be renamed.
                    if (scoped!.FullPath.Equals(root, StringComparison.OrdinalIgnoreCase)) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                    using (var guard = new PathGuard(root, r.Target ?? throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER), rootHandle))
                    {
                        // The target cannot be the share root either.
                        if (IsRoot(guard.FullPath)) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                        // Check the lexical target in the same parent handle handed to OS rename.
                        var actualTarget = NativeFiles.ObjectIdAt(guard.ParentHandle, guard.LeafName);
                        // The target's identity must match what was probed before the gates, so a
                        // replaced or newly created target is refused.
                        if (actualTarget != expectedTarget) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                        // Replacing is requested only when Flag is set and a target was present at
                        // probe time.
                        NativeFiles.Rename(rename.Handle, guard.ParentHandle, guard.LeafName, r.Flag && expectedTarget is not null);
                        // The record copy updates the stored path; the handle and identity stay
                        // the same.
                        handles[r.Handle] = rename with { Path = guard.FullPath };
                    }
                    return new Response();
                case "lock":
                    var exclusive = Find(r.Handle);
                    // At most 4096 lock ranges across all handles in the session.
                    if (handles.Values.Sum(h => h.Locks.Count) >= 4096) throw new Win32Exception(8);
                    NativeFiles.Lock(exclusive.Handle, r.Offset, r.Length);
                    // Recorded only after the native lock succeeds.
                    exclusive.Locks.Add((r.Offset, r.Length));
                    return new Response();
                case "unlock":
                    var release = Find(r.Handle);
                    NativeFiles.Lock(release.Handle, r.Offset, r.Length, unlock: true);
                    release.Locks.Remove((r.Offset, r.Length));
                    return new Response();
                case "space":
                    var drive = new DriveInfo(Path.GetPathRoot(root)!);
                    // Value carries the available free space and the Handle field carries the
                    // volume's total size.
                    return new Response { Value = drive.AvailableFreeSpace, Handle = drive.TotalSize };
                // Any operation name not matched above returns error 50.
                default: return new Response { Error = 50 };
            }
        }
        catch (Win32Exception error) { if (r.Op == "list") CancelListing(); return new Response { Error = error.NativeErrorCode }; }
        catch (UnauthorizedAccessException) { if (r.Op == "list") CancelListing(); return new Response { Error = Win32Error.ERROR_ACCESS_DENIED }; }
        catch (IOException error) { if (r.Op == "list") CancelListing(); return new Response { Error = error.HResult & 0xffff }; }
        catch (ArgumentException) { if (r.Op == "list") CancelListing(); return new Response { Error = Win32Error.ERROR_INVALID_PARAMETER }; }
        finally
        {
            // Only the outermost Execute drains deferred closes; the test hook runs first, and the
            // drain happens even if the hook throws.
            if (--executionDepth == 0 && pendingTemporaryCloses.Count != 0)
                try { BeforeTemporaryCloseForTest?.Invoke(); }
                finally { ClosePendingTemporaryHandles(); }
        }
    }
    /// <summary>
    /// An unknown id throws Win32Exception(6), which Execute returns as its error code.
    /// </summary>
    Opened Find(long id) => handles.TryGetValue(id, out var found) ? found : throw new Win32Exception(6);
    /// <summary>
    /// Opens the object at path, for attributes only and sharing everything, and keeps it open for
    /// the request so its identity cannot be reused. Null when it is absent and may be (a create).
    /// </summary>
    ObjectProbe? ProbeObject(string path, bool mayBeAbsent)
    {
        SafeFileHandle handle;
        try
        {
            using var guard = new PathGuard(root, path);
            // Opened for attributes only with full sharing, so the probe does not block other
            // openers.
            handle = guard.Open((uint)FileAccessRights.ReadAttributes, ReadSharing, (uint)FileMode.Open, 0, false);
        }
        catch (Win32Exception failure) when (mayBeAbsent && failure.NativeErrorCode is 2 or 3) { return null; }
        // If reading the identity fails, the handle is closed before the exception leaves.
        try { return new ObjectProbe(handle, FileObjectId.From(handle)); }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Reads the identity at the leaf name inside the resolved parent without keeping a handle
    /// open.
    /// </summary>
    FileObjectId? ProbeTargetObjectId(string target)
    {
        using var guard = new PathGuard(root, target);
        return NativeFiles.ObjectIdAt(guard.ParentHandle, guard.LeafName);
    }
    /// <summary>
    /// Builds a 12-byte buffer from volume serial, index high and index low, each little-endian,
    /// HMACs it with the session key and returns the first 16 bytes as 32 hex characters. The raw
    /// file index is never sent; sessions made by the public constructor draw new keys, so their
    /// tokens for one file differ.
    /// </summary>
    string IdentityToken(NativeFiles.Info id)
    {
        Span<byte> bytes = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, id.VolumeSerial);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[4..], id.IndexHigh);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[8..], id.IndexLow);
        return Convert.ToHexString(HMACSHA256.HashData(identityKey, bytes)[..16]);
    }
    /// <summary>
    /// Works because root was normalized without a trailing separator in the constructor.
    /// </summary>
    bool IsRoot(string path) => path.Equals(root, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// On OutsideShareException the handle leaves the table, its listing is cancelled, and it is
    /// closed under its object gate, which is entered only when the caller does not already hold
    /// it; the exception then propagates.
    /// </summary>
    HandleScope Scope(long id, bool objectGateHeld)
    {
        var opened = Find(id);
        try { return new HandleScope(root, opened.Handle); }
        catch (HandleScope.OutsideShareException)
        {
            handles.Remove(id);
            if (listing?.Handle == id) CancelListing();
            IDisposable? ordinaryGate = null;
            try
            {
                if (!objectGateHeld) ordinaryGate = FileObjectGate.Enter(opened.ObjectId);
            }
            finally
            {
                // The handle is disposed even if entering the gate throws, and the gate is
                // released last.
                try { opened.Handle.Dispose(); }
                finally { ordinaryGate?.Dispose(); }
            }
            throw;
        }
    }
    Response Open(Request r, ShareRight right, SafeFileHandle? rootAnchor, FileObjectId? expectedPathObject)
    {
        // At most 4096 open handles per session.
        if (handles.Count >= 4096) throw new Win32Exception(4);
        if ((r.Attributes & FileAttributes.ReparsePoint) != 0) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
        if ((r.Access & 0x02000000U) != 0) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
        // The working mask is rewritten by the next lines; Opened still stores the original
        // r.Access.
        var access = r.Access;
        if ((access & 0x10000000U) != 0) access = (access & ~0x10000000U) | 0x1F01FFU;
        access &= ~0xC0000U;
        var deleteOnClose = (r.Options & FileOptions.DeleteOnClose) != 0;
        // Delete on close adds a further access bit so the open can set the delete mark later.
        if (deleteOnClose) access |= 0x00010000U;
        // The share root itself may only be opened in Open mode with no writing bits and no delete
        // on close.
        using var guard = new PathGuard(root, r.Path, rootAnchor); bool lexicalRoot = IsRoot(guard.FullPath);
        if (lexicalRoot
            && (r.Mode != FileMode.Open || (r.Access & 0x500D0110U) != 0 || deleteOnClose))
            throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
        bool existed = false, directory = false;
        try
        {
            // Existence check before the real open; CheckLeaf rejects an unsuitable existing leaf.
            using var existing = guard.Open((uint)FileAccessRights.ReadAttributes, ReadSharing, (uint)FileMode.Open, 0, false); PathGuard.CheckLeaf(existing);
            // Bit 0x10 of the attributes decides whether the existing object is a directory.
            existed = true; directory = (NativeFiles.Information(existing).Attributes & 0x10u) != 0;
        }
        catch (Win32Exception failure) when (failure.NativeErrorCode is 2 or 3) { }
        // Asking for a directory where a file exists fails with 267.
        if (r.Directory && existed && !directory) throw new Win32Exception(267);
        if (r.Directory && !existed)
        {
            // A missing directory can only be created by CreateNew, Create or OpenOrCreate;
            // otherwise 3.
            if (r.Mode is not (FileMode.CreateNew or FileMode.Create or FileMode.OpenOrCreate)) throw new Win32Exception(3);
            directory = true;
        }
        else if (directory && r.Mode == FileMode.CreateNew) throw new Win32Exception(183);
        // Create, OpenOrCreate and Append open the existing object when the probe found one, and
        // create otherwise. Example: Create on an existing file opens it and the truncation below
        // empties it.
        uint disposition = directory
            ? (existed ? 3u : 1)
            : r.Mode switch
            {
                FileMode.CreateNew => 1,
                FileMode.Open => 3,
                FileMode.Truncate => 3,
                FileMode.Create => expectedPathObject is null ? 1u : 3u, // overwrite, not recreate
                FileMode.OpenOrCreate or FileMode.Append => expectedPathObject is null ? 1u : 3u,
                _ => throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER)
            };
        // A Read right or the share root forces full sharing whatever the client asked for.
        var allowedShare = right == ShareRight.Read || lexicalRoot ? ReadSharing : r.Share;
        // created reports whether this open made a new entry.
        var handle = guard.Open(access, allowedShare, out var created, disposition, (uint)r.Attributes & 0xa7, directory, true);
        try
        {
            if (created) Volatile.Read(ref AfterNewEntryOpenedForTest)?.Invoke(guard.FullPath);
            // When the probe saw an object the open must reach that same object; when the probe
            // saw none, the open must have created. An entry appearing between probe and open is
            // refused.
            if ((expectedPathObject is not null && expectedPathObject != FileObjectId.From(handle))
                || (expectedPathObject is null && !created)) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
            // Create and Truncate confirm the identity again before the file is emptied.
            if (!directory && r.Mode is FileMode.Create or FileMode.Truncate
                && (expectedPathObject is { } expectedId ? expectedId != FileObjectId.From(NativeFiles.Information(handle)) : !created))
                throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
            // A new object had no probe gate, so its gate is entered here for the rest of the
            // open.
            using var gate = created ? FileObjectGate.Enter(FileObjectId.From(handle)) : null;
            using var backing = new HandleScope(root, handle);
            Volatile.Read(ref AfterScopeForTest)?.Invoke("open", backing.FullPath);
            // directory and existed are recomputed from the opened handle rather than the earlier
            // check.
            PathGuard.CheckLeaf(handle); directory = (NativeFiles.Information(handle).Attributes & 0x10u) != 0; existed = !created;
            if (deleteOnClose && (NativeFiles.Information(handle).Attributes & 1) != 0) // FILE_ATTRIBUTE_READONLY
                throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
            // Create and Truncate on an existing file empty it and flush.
            if (!directory && !created && r.Mode is FileMode.Create or FileMode.Truncate)
            {
                RandomAccess.SetLength(handle, 0); NativeFiles.Check(NativeFiles.FlushFileBuffers(handle));
            }
            var info = NativeFiles.Information(handle);
            var token = IdentityToken(info);
            var description = NativeFiles.Describe(handle, Path.GetFileName(guard.FullPath));
            // requiresModify marks handles that ReleaseUnauthorizedHandles closes when the right drops
            // to Read.
            var requiresModify = r.RequireModify || (access & 0x500D0156U) != 0 || deleteOnClose || !allowedShare.HasFlag(ReadSharing);
            // The id is raised before Add, so ids start at 1.
            long id = ++nextHandle; handles.Add(id, new(handle, guard.FullPath, r.Access,
                directory, deleteOnClose, requiresModify, FileObjectId.From(info)));
            // Flag reports whether the object already existed.
            return new Response { Handle = id, Flag = existed, Entry = description, IdentityToken = token,
                OpenAuthority = new OpenAuthority(Guid.Empty, Guid.Empty, requiresModify) };
        }
        catch { handle.Dispose(); throw; }
    }
    Response List(Request r, SafeFileHandle? rootAnchor, FileObjectId? expectedPathObject)
    {
        // A token without ListPaged fails with 1306.
        if (r.ListToken is not null && !r.ListPaged) throw new Win32Exception(1306);
        if (r.ListToken is Guid token)
        {
            // A continuation must match the listing's token and handle, and for a path listing its
            // path.
            if (listing is null || listing.Token != token || listing.Handle != r.Handle ||
                (r.Handle == 0 && !listing.Path.Equals(r.Path, StringComparison.OrdinalIgnoreCase)))
                throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER);
            // Path listings are reopened and rechecked on every page, so a directory moved or
            // replaced since the last page is refused.
            if (r.Handle == 0)
                using (var guard = new PathGuard(root, r.Path, rootAnchor))
                using (var current = guard.Open((uint)(FileAccessRights.ReadAttributes | FileAccessRights.ListDirectory), ReadSharing, (uint)FileMode.Open, 0, false))
                {
                    PathGuard.CheckLeaf(current);
                    if (FileObjectId.From(current) != listing.ObjectId) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                    using var directoryGate = new HandleScope(root, listing.Directory);
                    ConfirmListingPath(guard, r.Path, rootAnchor, listing.ObjectId);
                    return NextListingPage(r.ListPaged);
                }
            return NextListingPage(r.ListPaged);
        }
        // Starting a new listing cancels any current one.
        CancelListing();
        if (r.Handle != 0)
        {
            var opened = Find(r.Handle);
            // Listing through a handle requires a directory, else 267.
            if (!opened.Directory) throw new Win32Exception(267);
            // Borrows the handle, so cancelling the listing leaves the Opened entry open.
            listing = new(opened.Handle, false, r.Handle, r.Path, listScanLimit);
        }
        else
        {
            FileObjectId? opened = null;
            using var guard = new PathGuard(root, r.Path, rootAnchor);
            var handle = guard.Open((uint)(FileAccessRights.ReadAttributes | FileAccessRights.ListDirectory), ReadSharing, out _, (uint)FileMode.Open, 0, false, true);
            try
            {
                opened = FileObjectId.From(handle);
                // The directory must be the object probed before the gate.
                if (opened != expectedPathObject) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
                PathGuard.CheckLeaf(handle);
                // From here the listing owns the handle; a later failure is cleaned up through
                // CancelListing.
                listing = new(handle, true, 0, r.Path, listScanLimit, opened);
                using var directoryGate = new HandleScope(root, handle);
                // Checks that the name in the parent still resolves to the listed directory.
                ConfirmListingPath(guard, r.Path, rootAnchor, listing.ObjectId);
                return NextListingPage(r.ListPaged);
            }
            catch { if (listing is null) QueueTemporaryClose(handle, opened); throw; }
        }
        // Reached only by the handle branch.
        return NextListingPage(r.ListPaged);
    }
    static void ConfirmListingPath(PathGuard guard, string path, SafeFileHandle? rootAnchor,
        FileObjectId expected)
    {
        // The share root has no leaf name to recheck.
        if (rootAnchor is not null && path.Trim('\\').Length == 0) return;
        // The leaf name in the parent must still name the expected object.
        if (NativeFiles.ObjectIdAt(guard.ParentHandle, guard.LeafName) != expected)
            throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
    }
    /// <summary>
    /// A finished listing is dropped. A non-paged request that does not finish in one page is
    /// cancelled with 1306; e.g. 300 entries with limit 256 fail, 100 entries are returned whole.
    /// </summary>
    Response NextListingPage(bool paged)
    {
        var page = listing!.Next();
        if (page.ListComplete) CancelListing();
        else if (!paged) { CancelListing(); return new Response { Error = 1306 }; }
        return page;
    }
    void CancelListing()
    {
        // The field is cleared before disposal, so a throwing Dispose still leaves no listing
        // behind.
        var old = listing; listing = null;
        if (old is null) return;
        try { old.Dispose(); }
        finally { if (old.OwnedDirectory is { } handle) QueueTemporaryClose(handle, old.ObjectId); }
    }
    void QueueTemporaryClose(SafeFileHandle handle, FileObjectId? id)
    {
        // If the queue cannot grow, the handle is closed at once.
        try { pendingTemporaryCloses.Add((handle, id)); }
        catch { handle.Dispose(); throw; }
        // Outside Execute nothing would drain the queue later, so it is drained now.
        if (executionDepth == 0) ClosePendingTemporaryHandles();
    }
    void ClosePendingTemporaryHandles()
    {
        while (pendingTemporaryCloses.Count != 0)
        {
            // Each entry is removed before its close, so a throwing close is not retried.
            var (pending, id) = pendingTemporaryCloses[^1];
            pendingTemporaryCloses.RemoveAt(pendingTemporaryCloses.Count - 1);
            IDisposable? gate = null;
            // The handle is disposed even when entering its gate throws.
            try { if (id is { } pendingId) gate = FileObjectGate.Enter(pendingId); }
            finally { try { pending.Dispose(); } finally { gate?.Dispose(); } }
        }
    }
    void CloseOpened(Opened file)
    {
        IDisposable? gate = null;
        try
        {
            // The close happens under the object's gate, like every gated operation.
            gate = FileObjectGate.Enter(file.ObjectId);
            if (file.DeleteOnClose)
            {
                // The delete mark is set only while the handle scopes inside the share.
                using var backing = new HandleScope(root, file.Handle);
                NativeFiles.Disposition(file.Handle, true);
            }
            // Linux has no delete-on-close: the deletion asked for is done here, before the close.
            if ((file.DeleteOnClose || file.PendingDisposition) && !OperatingSystem.IsWindows()) LinuxNativeFiles.Delete(file.Handle);
        }
        finally { try { file.Handle.Dispose(); } finally { gate?.Dispose(); } }
    }
    /// <summary>
    /// Cleanup keeps going after individual failures. Only the first failure is rethrown, wrapped
    /// in an AggregateException, and only once.
    /// </summary>
    public void Dispose()
    {
        // Each stage records its failure and continues, so later stages still run.
        try { CancelListing(); } catch (Exception exception) when (exception is not OutOfMemoryException) { RememberCleanupFailure(exception); }
        // The field is cleared before disposal so no failure leaves a search behind.
        var active = search; search = null;
        try { active?.Dispose(); } catch (Exception exception) when (exception is not OutOfMemoryException) { RememberCleanupFailure(exception); }
        // The cascade contract takes precedence over a gate timeout: every Opened is disposed even
        // when the call reports cleanup failures as an AggregateException.
        foreach (var open in handles.Values) try { CloseOpened(open); } catch (Exception exception) when (exception is not OutOfMemoryException) { RememberCleanupFailure(exception); }
        // Cleared after every close was tried, so a later Dispose has nothing left to close.
        handles.Clear();
        if (cleanupFailure is { } failure)
        {
            cleanupFailure = null;
            throw new AggregateException("File session cleanup failed", failure);
        }
    }
    /// <summary>
    /// Keeps the first error for Dispose to throw, and writes each one to standard error with its
    /// type name and HResult only.
    /// </summary>
    void RememberCleanupFailure(Exception error)
    {
        cleanupFailure ??= error;
        Console.Error.WriteLine($"{DateTime.UtcNow:O} cleanup-failed; operation=session-release; reason={error.GetType().Name}; hresult={error.HResult:X8}");
    }
}
