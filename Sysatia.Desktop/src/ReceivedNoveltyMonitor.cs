/*
 * Follows, for each share received from a paired computer, which of its paths are new, and shows
 * them as Explorer markers. Reconcile sets which shares are followed and where they are mounted. A
 * worker calls Poll once a second: Poll scans the share whose scan fell due earliest over a fresh
 * connection, feeds the result to that share's tracker, saves changed trackers as JSON files and
 * rewrites a per-session overlay of marked items. Shared state sits behind one lock.
 * presentationGeneration counts every change a viewer could notice, so a capture from
 * CaptureConsultation is acknowledged only if nothing moved in between.
 */
using System.Diagnostics;
using System.IO;
using Sysatia.Core;

namespace Sysatia.Desktop;

internal sealed partial class ReceivedNoveltyMonitor : IAsyncDisposable
{
    /// <summary>
    /// Guards the tracking collections, the generations and the fields of Tracked entries; file
    /// writes and the remote read run outside it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Followed shares by key (uppercase pin, a dash, then the share id as 32 hex digits).
    /// Reconcile caps them at MaxTracked entries.
    /// </summary>
    private readonly Dictionary<string, Tracked> tracked = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Opens a connection to a peer and returns its request function and the handle that closes it;
    /// Scan disposes that handle after each read.
    /// </summary>
    private readonly Func<KnownComputer, (Func<Request, Response> Call, IDisposable Close)> connect;
    private readonly Func<HostConfiguration> configuration;
    private readonly Func<DateTime> utcNow;
    /// <summary>
    /// overlayPath sits inside directory and carries the session id, so each Windows session writes
    /// its own overlay.
    /// </summary>
    private readonly string directory, overlayPath;
    private readonly Task worker;
    /// <summary>
    /// Key and folder of each running mount. One key can be mounted in several folders, and a mount
    /// whose key is not tracked is ignored.
    /// </summary>
    private (string Key, string Mount)[] mounts = [];
    /// <summary>
    /// The marked items last written to the overlay, compared with each new list so the shell hears
    /// only about items that changed.
    /// </summary>
    private string[] published = [];
    /// <summary>
    /// Keys whose state files must be deleted; a key stays here until its deletion succeeds.
    /// </summary>
    private readonly HashSet<string> pendingDeletes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> dirty = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per peer, the share ids listed by every successful answer so far; saved states of other
    /// shares are queued for deletion.
    /// </summary>
    private readonly Dictionary<string, HashSet<Guid>> retainedShares = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bumped by any change to what is visible or marked; a consultation captured under an older
    /// value is rejected.
    /// </summary>
    private long presentationGeneration;
    /// <summary>
    /// Null until the first Reconcile; after that it holds only the peers paired in every reconcile
    /// since. Stale state files are cleaned up only once it is set.
    /// </summary>
    private HashSet<string>? retainedPeers;
    /// <summary>
    /// Bumped by every reconcile; queuedCleanup makes QueueUnretainedStates run once per value.
    /// </summary>
    private long cleanupGeneration;
    private const int MaxTracked = 64;
    private const int MaxStateBytes = 1024 * 1024;

    internal string[] ConsultationRoots()
    {
        lock (gate)
        {
            // Mounts worth a consultation are canonical paths whose share is loaded, visible and
            // has news anywhere under its root. Several mounts of one share can appear, with
            // duplicates removed ignoring case.
            return mounts.Where(m =>
                    CanonicalLocalPath(m.Mount) &&
                    tracked.TryGetValue(m.Key, out var c) && c.Loaded && Visible(c) &&
                    c.Tracker.HasNew("\\"))
                .Select(m => m.Mount).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>
    /// Monitor, Owner and Tracker are compared by reference on acknowledgement, so a reconcile that
    /// replaces the entry or its tracker invalidates the capture.
    /// </summary>
    internal sealed record Consultation(
        object Monitor, object Owner, ShareNoveltyTracker Tracker,
        long Generation, long Revision, string Key, string Mount, string Folder);

    /// <summary>
    /// Returns null unless the folder is canonical, lies under exactly one mount, and that share is
    /// loaded, visible and has news. The generation and tracker revision are kept so that a later
    /// acknowledgement applies to what was shown.
    /// </summary>
    internal Consultation? CaptureConsultation(string folder)
    {
        if (!CanonicalLocalPath(folder)) return null;
        lock (gate)
        {
            // Two matches are enough to tell one from many: nested mounts E:\R and E:\R\sub both
            // contain E:\R\sub\x, so that folder gets no capture.
            var matches = mounts.Where(m => Within(folder, m.Mount)).Take(2).ToArray();
            if (matches.Length != 1) return null;
            var match = matches[0];
            if (!tracked.TryGetValue(match.Key, out var owner)
                || !owner.Loaded || !Visible(owner) || !owner.Tracker.HasNew("\\"))
                return null;
            return new(
                this, owner, owner.Tracker, presentationGeneration,
                owner.Tracker.Revision, match.Key, match.Mount, folder);
        }
    }

    /// <summary>
    /// Marks as seen exactly the listed paths of one captured folder. The input is checked before
    /// locking. Under the lock the capture must still match the live entry, mount and generation,
    /// and the tracker must accept the captured revision. Success bumps the generation, which makes
    /// every other outstanding capture stale.
    /// </summary>
    internal bool AcknowledgeVisible(
        Consultation observation, IReadOnlyList<string> visiblePaths)
    {
        if (visiblePaths.Count > 256)
        {
            NoveltyDiagnosticCounters.Shared.Record(
                NoveltyDiagnosticEvent.AckRejectedInput);
            return false;
        }
        var relatives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in visiblePaths)
        {
            // Each path must be the folder itself or a direct child of it. With folder E:\R\docs,
            // E:\R\docs\a.txt passes and E:\R\docs\x\b.txt fails, and one bad path rejects the
            // whole call.
            if (!CanonicalLocalPath(path) || !Within(path, observation.Mount)
                || (!path.Equals(observation.Folder, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetDirectoryName(path), observation.Folder,
                        StringComparison.OrdinalIgnoreCase)))
            {
                NoveltyDiagnosticCounters.Shared.Record(
                    NoveltyDiagnosticEvent.AckRejectedInput);
                return false;
            }
            if (!path.Equals(observation.Mount, StringComparison.OrdinalIgnoreCase))
                relatives.Add(path[observation.Mount.Length..]);
        }
        lock (gate)
        {
            // Any change since the capture fails here, whether another acknowledgement, a
            // reconcile that changed visibility or mounts, or a scan that applied news.
            if (observation.Monitor != this || observation.Generation != presentationGeneration
                || !tracked.TryGetValue(observation.Key, out var owner)
                || owner != observation.Owner || owner.Tracker != observation.Tracker
                || !mounts.Any(m => m.Key == observation.Key && m.Mount == observation.Mount))
            {
                NoveltyDiagnosticCounters.Shared.Record(
                    NoveltyDiagnosticEvent.AckRejectedGeneration);
                return false;
            }
            if (!Visible(owner))
            {
                NoveltyDiagnosticCounters.Shared.Record(
                    NoveltyDiagnosticEvent.AckRejectedVisibility);
                return false;
            }
            try
            {
                if (!owner.Tracker.MarkSeenExact(relatives, observation.Revision))
                {
                    NoveltyDiagnosticCounters.Shared.Record(
                        NoveltyDiagnosticEvent.AckRejectedRevisionOrNoMatch);
                    return false;
                }
            }
            catch (InvalidDataException)
            {
                NoveltyDiagnosticCounters.Shared.Record(
                    NoveltyDiagnosticEvent.AckRejectedInput);
                return false;
            }
            // The changed tracker is saved on the next PersistAndPublish.
            dirty.Add(observation.Key);
            owner.Status = Counted(owner.Tracker.NewPaths.Count);
            presentationGeneration++;
            NoveltyDiagnosticCounters.Shared.Record(
                NoveltyDiagnosticEvent.AckAccepted);
            return true;
        }
    }

    /// <summary>
    /// A prefix test at a separator boundary: E:\R contains E:\R\a but not E:\Rx.
    /// </summary>
    private static bool Within(string path, string parent) =>
        path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);

    private static bool CanonicalLocalPath(string path)
    {
        // Accepts only drive-letter paths of at least four characters, with no forward slash, no
        // further colon and no trailing backslash, so a bare root such as C:\ fails.
        if (string.IsNullOrEmpty(path) || path.Length > 2048 || path.Length < 4 ||
            !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' ||
            path.Contains('/') || path.IndexOf(':', 2) >= 0 || path.EndsWith('\\'))
            return false;
        // GetFullPath must return the same text, which rejects any form it would rewrite, such as
        // a . or .. segment.
        try { return Path.GetFullPath(path).Equals(path, StringComparison.OrdinalIgnoreCase); }
        catch (Exception exception) when (exception is ArgumentException or
            NotSupportedException or PathTooLongException) { return false; }
    }

    internal ReceivedNoveltyMonitor(
        string directory,
        Func<KnownComputer, (Func<Request, Response> Call, IDisposable Close)> connect,
        Func<HostConfiguration> configuration,
        Func<DateTime> utcNow,
        bool startWorker)
    {
        this.directory = directory;
        this.connect = connect;
        this.configuration = configuration;
        this.utcNow = utcNow;
        overlayPath = Path.Combine(directory, $"overlay-{Process.GetCurrentProcess().SessionId}.txt");
        // With startWorker false nothing polls on its own, and the caller drives Poll.
        worker = startWorker ? Task.Run(Work) : Task.CompletedTask;
    }
    /// <summary>
    /// The share id is written as 32 lowercase hex digits after the uppercased pin.
    /// QueueUnretainedStates requires this exact form when it parses file names back.
    /// </summary>
    private static string Key(string pin, Guid share) => pin.ToUpperInvariant() + "-" + share.ToString("N");
    private string StatePath(string key) => Path.Combine(directory, key + ".json");
    /// <summary>
    /// A pin is valid only at exactly 64 hex digits.
    /// </summary>
    private static bool ValidPin(string pin) => pin.Length == 64 && pin.All(Uri.IsHexDigit);
    /// <summary>
    /// Only running mounts that have not failed count; a folder that stopped drops out of mounts,
    /// and its markers go on the next publish.
    /// </summary>
    internal void Reconcile(HostConfiguration config, PeerResult[] peers, MountedFolder[] folders)
        => Reconcile(config, peers,
            folders.Where(f => f.Running && !f.Failed)
                .Select(f => (f.Computer.Fingerprint, f.Share.Id, f.FolderPath)).ToArray());
    /// <summary>
    /// Applies one round of peer answers. It drops entries whose peer is unpaired or answered
    /// without the share, marks the rest available only if their peer answered without error, adds
    /// newly listed shares up to MaxTracked and replaces the mounts. A peer that is absent or
    /// erroring keeps its entries, but they stop being current.
    /// </summary>
    internal void Reconcile(HostConfiguration config, PeerResult[] peers,
        (string Fingerprint, Guid Share, string Folder)[] folders)
    {
        lock (gate)
        {
            var before = tracked.Where(p => Visible(p.Value)).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var oldMounts = mounts;
            var known = config.Computers.Where(p => ValidPin(p.Fingerprint))
                .Select(p => p.Fingerprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The first reconcile seeds the set; later ones can only shrink it, so a peer unpaired
            // once is not added back even if paired again.
            if (retainedPeers is null) retainedPeers = new(known, StringComparer.OrdinalIgnoreCase);
            else retainedPeers.IntersectWith(known);
            foreach (var peer in peers.Where(p => p.Error is null && known.Contains(p.Computer.Fingerprint)))
            {
                // Shares are intersected the same way: answers listing {A,B} and then {B,C} leave
                // {B}.
                if (retainedShares.TryGetValue(peer.Computer.Fingerprint, out var shares))
                    shares.IntersectWith(peer.Shares.Select(s => s.Id));
                else retainedShares[peer.Computer.Fingerprint] = peer.Shares.Select(s => s.Id).ToHashSet();
            }
            cleanupGeneration++;
            foreach (var pair in tracked.ToArray())
            {
                var answer = peers.FirstOrDefault(p =>
                    p.Computer.Fingerprint.Equals(pair.Value.Peer.Fingerprint, StringComparison.OrdinalIgnoreCase));
                // A removed share has its state file queued for deletion and any unsaved change
                // dropped, so its history is discarded.
                if (!known.Contains(pair.Value.Peer.Fingerprint)
                    || (answer is { Error: null } && !answer.Shares.Any(s => s.Id == pair.Value.Share)))
                {
                    tracked.Remove(pair.Key); pendingDeletes.Add(pair.Key);
                    dirty.Remove(pair.Key);
                    continue;
                }
                // With no answer or an errored one, Available is false, so the entry is neither
                // scanned nor visible.
                pair.Value.Available = answer is { Error: null };
            }
            foreach (var peer in peers.Where(p => p.Error is null && known.Contains(p.Computer.Fingerprint)))
            {
                foreach (var share in peer.Shares)
                {
                    var id = Key(peer.Computer.Fingerprint, share.Id);
                    if (!tracked.TryGetValue(id, out var item))
                    {
                        // Past the cap a new share is skipped, and Status reports the limit
                        // message for it.
                        if (tracked.Count >= MaxTracked) continue;
                        tracked[id] = item = new(peer.Computer, share.Id);
                        // A share dropped and listed again before its old file is deleted starts
                        // with an empty tracker and does not read that file. Deletions run before
                        // saves in PersistAndPublish, so its new state survives.
                        if (pendingDeletes.Contains(id)) item.Loaded = true;
                    }
                    item.Peer = peer.Computer; item.Available = true;
                    // Current treats the entry as current only for 20 seconds after this check
                    // time.
                    item.Confirmed = peer.CheckedAt.ToUniversalTime();
                }
            }
            mounts = folders.Select(f => (Key(f.Fingerprint, f.Share), f.Folder)).ToArray();
            // Both comparisons ignore order, so reordering the folders alone does not bump the
            // generation.
            if (!before.SetEquals(tracked.Where(p => Visible(p.Value)).Select(p => p.Key))
                || !oldMounts.OrderBy(m => m.Key).ThenBy(m => m.Mount).SequenceEqual(
                    mounts.OrderBy(m => m.Key).ThenBy(m => m.Mount)))
                presentationGeneration++;
        }
    }
    internal bool HasNew(string pin, Guid share, string relative = "\\")
    {
        // A relative path that the tracker rejects with InvalidDataException reads as no news.
        try { lock (gate) return tracked.TryGetValue(Key(pin, share), out var item) && Visible(item) && item.Tracker.HasNew(relative); }
        catch (InvalidDataException) { return false; }
    }
    internal string Status(string pin, Guid share)
    {
        // The not-tracked case covers both a share not yet listed and one skipped at the cap.
        lock (gate) return tracked.TryGetValue(Key(pin, share), out var item)
            ? (Current(item) ? item.Status : "Nouveautés à revérifier")
            : $"Suivi des nouveautés en attente (limite : {MaxTracked} partages)";
    }
    internal void MarkSeen(string pin, Guid share)
    {
        lock (gate)
        {
            // Only a visible share whose tracker reports a change is saved, recounted and bumps
            // the generation.
            if (tracked.TryGetValue(Key(pin, share), out var item) && Visible(item) &&
                item.Tracker.MarkSeen())
            {
                dirty.Add(Key(pin, share));
                item.Status = Counted(item.Tracker.NewPaths.Count);
                presentationGeneration++;
            }
        }
    }
    /// <summary>
    /// An entry stays current only while it is available and was confirmed at most 20 seconds ago.
    /// A confirmation time in the future also fails, so entries stay current only if Reconcile
    /// confirms them again within that window.
    /// </summary>
    private bool Current(Tracked item) => item.Available && utcNow() >= item.Confirmed && utcNow() - item.Confirmed < TimeSpan.FromSeconds(20);
    private bool Visible(Tracked item) => Current(item) && !item.Suppressed;
    internal void Poll()
    {
        PersistAndPublish();
        Tracked? item;
        // Due starts at DateTime.MinValue, so a new entry is due at once; among due entries the
        // earliest goes first, and at most one is scanned per poll.
        lock (gate) item = tracked.Values.Where(t => Current(t) && t.Due <= utcNow()).OrderBy(t => t.Due).FirstOrDefault();
        // The scan runs outside the lock because it does disk and network work; the second
        // PersistAndPublish publishes its result in the same poll.
        if (item is not null) Scan(item);
        PersistAndPublish();
    }
    private async Task Work()
    {
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    Poll();
                }
                catch (Exception exception) when (exception is IOException or
                    InvalidDataException or UnauthorizedAccessException or
                    System.Text.Json.JsonException or ArgumentException)
                {
                    NoveltyDiagnosticCounters.Shared.Record(
                        NoveltyDiagnosticEvent.CacheLoopFailed);
                    Console.Error.WriteLine(
                        "novelties-cache; reason=" + exception.GetType().Name);
                }
                NoveltyDiagnosticCounters.Shared.FlushIfDue();
                // Cancellation throws out of the delay and ends the loop through the filtered
                // catch.
                await Task.Delay(1000, stopping.Token);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        finally
        {
            // On exit, removes the overlay and names every published item to the shell so their
            // markers clear.
            try { File.Delete(overlayPath); NoveltyShellRefresh.Notify(published); }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException) { }
        }
    }
    private void DeleteState(string key)
    {
        // File.Delete does nothing for a missing file, so removing a state that was never saved
        // succeeds; any .tmp left by an interrupted write goes too.
        var path = StatePath(key); File.Delete(path); File.Delete(path + ".tmp");
    }
    private static void AtomicWrite(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        // Writing a sibling file and moving it over the target with overwrite means the target
        // holds either the old bytes or all of the new ones.
        File.Move(temporary, path, true);
    }
    public async ValueTask DisposeAsync()
    {
        // Waiting for the worker first keeps the final save from running alongside a poll.
        stopping.Cancel(); await worker;
        // One last pass saves pending changes; the overlay is then removed whatever happened.
        try { PersistAndPublish(); }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException) { }
        finally
        {
            try { File.Delete(overlayPath); NoveltyShellRefresh.Notify(published); }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException) { }
            stopping.Dispose();
        }
    }

    private (string Key, Tracked Owner, ShareNoveltyState State) StateOf(string key) =>
        (key, tracked[key], tracked[key].Tracker.State);

    /// <summary>
    /// The monitor as the program runs it: each scan asks the owner over a new connection, and the
    /// worker polls once a second.
    /// </summary>
    internal ReceivedNoveltyMonitor(
        string directory,
        Func<KnownComputer, RemoteConnection> connect,
        Func<HostConfiguration?> configuration)
        : this(directory, peer =>
            {
                var connection = connect(peer);
                // The connection serves as both the request function's target and the handle Scan
                // closes.
                return (connection.Call, connection);
            }, () => configuration()!, () => DateTime.UtcNow, true)
    {
    }

    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The cleanupGeneration value for which QueueUnretainedStates last queued deletions.
    /// </summary>
    private long queuedCleanup;

    /// <summary>
    /// Reads the share's paths from its owner and applies them to the tracker, after its saved
    /// state is read on the first scan. The next scan falls due 30 seconds later, or 2 minutes
    /// after a failure; a share whose owner refuses access has its news suppressed until a scan
    /// succeeds again.
    /// </summary>
    private void Scan(Tracked item)
    {
        string key;
        // The key is read under the lock because Reconcile can replace Peer.
        lock (gate) key = Key(item.Peer.Fingerprint, item.Share);
        // A computer no longer paired is not asked; the next reconcile drops its shares.
        var peer = configuration()?.Computers.FirstOrDefault(p =>
            p.Fingerprint.Equals(item.Peer.Fingerprint, StringComparison.OrdinalIgnoreCase));
        // A null configuration counts as no peer. The saved state is read only on the first scan,
        // and a file that cannot be read postpones the scan by RetryInterval.
        if (peer is null || !item.Loaded && !Load(key, item))
        {
            lock (gate) item.Due = utcNow() + RetryInterval;
            return;
        }
        string[] snapshot;
        try
        {
            var (call, close) = connect(peer);
            using (close)
            {
                var selected = call(new Request { Op = "select", ShareId = item.Share });
                if (selected.Error == Win32Error.ERROR_ACCESS_DENIED) throw new UnauthorizedAccessException();
                if (selected.Error != 0) throw new IOException("Relevé des nouveautés indisponible.");
                // Reading with the stopping token lets disposal cancel a long read, which then
                // lands in the failure branch.
                snapshot = ShareNoveltyScan.Read(call, stopping.Token);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or ObjectDisposedException or OperationCanceledException or
            System.Net.Sockets.SocketException or System.Security.Authentication.AuthenticationException)
        {
            lock (gate)
            {
                // Suppression is set only on refusal, and any other failure lifts an earlier
                // suppression; every failure reschedules two minutes out.
                var refused = exception is UnauthorizedAccessException;
                if (item.Suppressed != refused) { item.Suppressed = refused; presentationGeneration++; }
                item.Status = refused
                    ? "Nouveautés masquées : l'autre PC refuse l'accès à ce dossier"
                    : "Relevé des nouveautés impossible pour le moment, nouvel essai dans 2 minutes";
                item.Due = utcNow() + RetryInterval;
            }
            return;
        }
        lock (gate)
        {
            // A share dropped while it was read keeps nothing of that read.
            if (!tracked.TryGetValue(key, out var current) || current != item) return;
            // A snapshot that changed the tracker is saved later and bumps the generation.
            if (item.Tracker.ApplySnapshot(snapshot)) { dirty.Add(key); presentationGeneration++; }
            if (item.Suppressed) { item.Suppressed = false; presentationGeneration++; }
            item.Status = Counted(item.Tracker.NewPaths.Count);
            item.Due = utcNow() + ScanInterval;
        }
    }

    /// <summary>The status of a share whose paths are known: how many of them are still new.</summary>
    private static string Counted(int count) => count == 0 ? "Aucune nouveauté" : $"{count} nouveauté(s) à consulter";

    /// <summary>
    /// Reads the share's saved state into its tracker. A missing state starts a new baseline, and
    /// so does one that is unreadable as a state; false leaves it unloaded when the file could not
    /// be read at all.
    /// </summary>
    private bool Load(string key, Tracked item)
    {
        ShareNoveltyTracker tracker;
        try
        {
            using var file = File.OpenRead(StatePath(key));
            // An oversized file counts as unreadable, so the share starts a new baseline.
            if (file.Length > MaxStateBytes) throw new InvalidDataException("État des nouveautés trop grand.");
            tracker = new(System.Text.Json.JsonSerializer.Deserialize<ShareNoveltyState>(file)
                ?? throw new InvalidDataException("État des nouveautés absent."));
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { tracker = new(null); }
        catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException)
        {
            NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.CacheHistoryFailed);
            tracker = new(null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.CacheHistoryFailed);
            return false;
        }
        lock (gate)
        {
            // If the entry was loaded meanwhile, the tracker read here is discarded; true is still
            // returned so the scan proceeds.
            if (!item.Loaded) { item.Tracker = tracker; item.Loaded = true; }
        }
        return true;
    }

    /// <summary>
    /// Deletes the states of shares no longer followed, saves those that changed, then rewrites the
    /// overlay that Explorer's markers read and tells the shell which items gained or lost one.
    /// </summary>
    private void PersistAndPublish()
    {
        // Without the directory nothing else runs, and dirty keys stay for the next poll.
        try { Directory.CreateDirectory(directory); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.CacheDirectoryFailed);
            return;
        }
        QueueUnretainedStates();
        string[] deletes;
        // The list is copied under the lock and the files are removed outside it; a failed
        // deletion keeps its key for the next poll.
        lock (gate) deletes = pendingDeletes.ToArray();
        foreach (var key in deletes)
        {
            try
            {
                DeleteState(key);
                lock (gate) pendingDeletes.Remove(key);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.CacheWriteFailed);
            }
        }
        (string Key, Tracked Owner, ShareNoveltyState State)[] changes;
        lock (gate)
        {
            // Dirty keys of shares that were dropped or not yet loaded are cleared without saving.
            changes = dirty.Where(key => tracked.TryGetValue(key, out var item) && item.Loaded).Select(StateOf).ToArray();
            dirty.Clear();
        }
        foreach (var (key, owner, state) in changes)
        {
            try
            {
                var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state);
                // An oversized state is not queued again, so it stays unsaved until the tracker
                // changes.
                if (bytes.Length > MaxStateBytes) throw new InvalidDataException("État des nouveautés trop grand.");
                AtomicWrite(StatePath(key), bytes);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.CacheWriteFailed);
                // A write that may succeed later is tried again while the same share is followed.
                lock (gate)
                    if (exception is not InvalidDataException && tracked.TryGetValue(key, out var current) && current == owner)
                        dirty.Add(key);
            }
        }
        string[] marked;
        lock (gate)
        {
            // After ordering, at most 10000 items are kept, namely the first ones in
            // case-insensitive order.
            marked = mounts
                .Where(m => tracked.TryGetValue(m.Key, out var item) && item.Loaded && Visible(item))
                .SelectMany(m => Marked(m.Mount, tracked[m.Key].Tracker.NewPaths))
                .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
                .Take(10000).ToArray();
        }
        // An unchanged list causes no write and no shell notification.
        if (marked.SequenceEqual(published, StringComparer.OrdinalIgnoreCase)) return;
        try
        {
            // An empty list deletes the overlay instead of writing an empty file.
            if (marked.Length == 0) File.Delete(overlayPath);
            else AtomicWrite(overlayPath, System.Text.Encoding.UTF8.GetBytes(string.Join("\r\n", marked)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            NoveltyDiagnosticCounters.Shared.Record(marked.Length == 0
                ? NoveltyDiagnosticEvent.CacheOverlayDeleteFailed
                : NoveltyDiagnosticEvent.CacheOverlayWriteFailed);
            // published stays unchanged, so the same difference is retried on the next poll.
            return;
        }
        // The symmetric difference: published {A,B} and marked {B,C} give {A,C}.
        var changed = published.Union(marked, StringComparer.OrdinalIgnoreCase)
            .Except(published.Intersect(marked, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase).ToArray();
        published = marked;
        NoveltyShellRefresh.Notify(changed);
    }

    /// <summary>
    /// The items Explorer marks for the new paths of one mounted share: each path, every folder
    /// above it and the mounted folder itself.
    /// </summary>
    private static IEnumerable<string> Marked(string mount, IEnumerable<string> relatives)
    {
        foreach (var relative in relatives)
        {
            // For mount E:\R and relative \a\b.txt this yields E:\R\a\b.txt, then E:\R\a, then
            // stops at the empty string before the mount itself. Each relative path must begin
            // with a backslash for the cut to reach empty; duplicates are removed by the caller.
            for (var path = relative; path.Length != 0; path = path[..path.LastIndexOf('\\')])
                yield return mount + path;
            yield return mount;
        }
    }

    /// <summary>
    /// Once per reconcile, queues for deletion the saved states that no reconcile retained: those
    /// of a computer no longer paired and those of a share its owner stopped listing, including
    /// states left by an earlier session that this one does not follow.
    /// </summary>
    private void QueueUnretainedStates()
    {
        long generation;
        lock (gate)
        {
            // Nothing runs before the first reconcile or twice for the same reconcile.
            if (retainedPeers is null || queuedCleanup == cleanupGeneration) return;
            generation = cleanupGeneration;
        }
        string[] keys;
        // A failed listing leaves queuedCleanup unchanged, so it is retried on the next poll.
        try { keys = Directory.GetFiles(directory, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>().ToArray(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.CacheHistoryFailed);
            return;
        }
        lock (gate)
        {
            foreach (var key in keys)
            {
                var cut = key.IndexOf('-');
                // Names that do not round-trip through Key exactly, such as one with a lowercase
                // pin, are left alone, and so are the states of followed shares.
                if (cut < 0 || !ValidPin(key[..cut]) || !Guid.TryParseExact(key[(cut + 1)..], "N", out var share) ||
                    key != Key(key[..cut], share) || tracked.ContainsKey(key))
                    continue;
                var pin = key[..cut];
                // A peer that never answered has no share set, so its states are kept until an
                // answer lists its shares.
                if (!retainedPeers.Contains(pin) || retainedShares.TryGetValue(pin, out var shares) && !shares.Contains(share))
                    pendingDeletes.Add(key);
            }
            // The generation was taken before listing, so a reconcile that came in meanwhile
            // leaves queuedCleanup behind and the next poll runs the cleanup again.
            queuedCleanup = generation;
        }
    }

    /// <summary>Forgets the folders mounted on a drive that is closed, so no marker points into it.</summary>
    internal void Unmount(string drive)
    {
        lock (gate)
        {
            // Given "X:", the mount X:\Docs goes and the mount Y:\Docs stays; the generation moves
            // only if something was removed.
            var kept = mounts.Where(m => !Within(m.Mount, drive)).ToArray();
            if (kept.Length == mounts.Length) return;
            mounts = kept;
            presentationGeneration++;
        }
    }

    private sealed class Tracked(KnownComputer peer, Guid share)
    {
        public KnownComputer Peer = peer; public Guid Share = share;
        /// <summary>
        /// An empty tracker until Load installs the saved state.
        /// </summary>
        public ShareNoveltyTracker Tracker = new(null);
        public bool Loaded, Available, Suppressed;
        /// <summary>
        /// Both default to DateTime.MinValue: the entry is due at once but is not current until a
        /// reconcile confirms it.
        /// </summary>
        public DateTime Due; public DateTime Confirmed;
        public string Status = "Premier relevé en attente";
    }
}
