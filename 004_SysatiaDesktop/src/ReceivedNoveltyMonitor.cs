using System.Diagnostics;
using Sysatia.Core;

namespace Sysatia.Desktop;

internal sealed partial class ReceivedNoveltyMonitor : IAsyncDisposable
{
    private readonly object gate = new();
    private readonly Dictionary<string, Tracked> tracked = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource stopping = new();
    private readonly Func<KnownComputer, (Func<Request, Response> Call, IDisposable Close)> connect;
    private readonly Func<HostConfiguration> configuration;
    private readonly Func<DateTime> utcNow;
    private readonly string directory, overlayPath;
    private readonly Task worker;
    private (string Key, string Mount)[] mounts = [];
    private string[] published = [];
    private readonly HashSet<string> pendingDeletes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> dirty = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<Guid>> retainedShares = new(StringComparer.OrdinalIgnoreCase);
    private long presentationGeneration;
    private HashSet<string>? retainedPeers;
    private long cleanupGeneration;
    private const int MaxTracked = 64;
    private const int MaxStateBytes = 1024 * 1024;

    internal string[] ConsultationRoots()
    {
        lock (gate)
        {
            return mounts.Where(m =>
                    CanonicalLocalPath(m.Mount) &&
                    tracked.TryGetValue(m.Key, out var c) && c.Loaded && Visible(c) &&
                    c.Tracker.HasNew("\\"))
                .Select(m => m.Mount).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    internal sealed record Consultation(
        object Monitor, object Owner, ShareNoveltyTracker Tracker,
        long Generation, long Revision, string Key, string Mount, string Folder);

    internal Consultation? CaptureConsultation(string folder)
    {
        if (!CanonicalLocalPath(folder)) return null;
        lock (gate)
        {
            // Overlapping mounts are ambiguous, so exactly one mount must contain the folder;
            // Take(2) is enough to tell one from several.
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

    internal bool AcknowledgeVisible(
        Consultation observation, IReadOnlyList<string> visiblePaths)
    {
        // More than 256 visible paths rejects the whole acknowledgement rather than marking a
        // partial set seen.
        if (visiblePaths.Count > 256)
        {
            NoveltyDiagnosticCounters.Shared.Record(
                NoveltyDiagnosticEvent.AckRejectedInput);
            return false;
        }
        var relatives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in visiblePaths)
        {
            // Each path must be canonical, lie under the captured mount, and be either the
            // captured folder itself or a direct child of it; one bad path rejects the whole
            // batch.
            if (!CanonicalLocalPath(path) || !Within(path, observation.Mount)
                || (!path.Equals(observation.Folder, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetDirectoryName(path), observation.Folder,
                        StringComparison.OrdinalIgnoreCase)))
            {
                NoveltyDiagnosticCounters.Shared.Record(
                    NoveltyDiagnosticEvent.AckRejectedInput);
                return false;
            }
            // The mount root contributes no relative entry; a child such as "X:\Share\a.txt" under
            // mount "X:\Share" yields "\a.txt", keeping the leading backslash.
            if (!path.Equals(observation.Mount, StringComparison.OrdinalIgnoreCase))
                relatives.Add(path[observation.Mount.Length..]);
        }
        lock (gate)
        {
            // The consultation is honoured only if nothing moved since capture: same monitor, same
            // presentation generation, the same Tracked and tracker instances, and the same key
            // still mounted at the same folder.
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
                // The revision captured at consultation time is passed so items that arrived after
                // the snapshot are not marked seen.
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
            dirty.Add(observation.Key);
            // Bumping the generation invalidates every other outstanding consultation, so a second
            // acknowledgement needs a fresh capture.
            presentationGeneration++;
            NoveltyDiagnosticCounters.Shared.Record(
                NoveltyDiagnosticEvent.AckAccepted);
            return true;
        }
    }

    private static bool Within(string path, string parent) =>
        path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);

    private static bool CanonicalLocalPath(string path)
    {
        // Accepts only drive-letter paths such as "C:\x": no forward slashes, no colon after the
        // drive, no trailing backslash, at least four characters.
        if (string.IsNullOrEmpty(path) || path.Length > 2048 || path.Length < 4 ||
            !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' ||
            path.Contains('/') || path.IndexOf(':', 2) >= 0 || path.EndsWith('\\'))
            return false;
        // A path that GetFullPath would rewrite (relative segments, "..", trailing dots) is not
        // canonical and is rejected.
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
        // The overlay file name carries the session id so separate sessions do not share one
        // overlay file.
        overlayPath = Path.Combine(directory, $"overlay-{Process.GetCurrentProcess().SessionId}.txt");
        worker = startWorker ? Task.Run(Work) : Task.CompletedTask;
    }
    private static string Key(string pin, Guid share) => pin.ToUpperInvariant() + "-" + share.ToString("N");
    private string StatePath(string key) => Path.Combine(directory, key + ".json");
    /// <summary>
    /// A pin is valid only at exactly MaxTracked (64) hex digits.
    /// </summary>
    private static bool ValidPin(string pin) => pin.Length == MaxTracked && pin.All(Uri.IsHexDigit);
    internal void Reconcile(HostConfiguration config, PeerResult[] peers, MountedFolder[] folders)
        => Reconcile(config, peers,
            folders.Where(f => f.Running && !f.Failed)
                .Select(f => (f.Computer.Fingerprint, f.Share.Id, f.FolderPath)).ToArray());
    internal void Reconcile(HostConfiguration config, PeerResult[] peers,
        (string Fingerprint, Guid Share, string Folder)[] folders)
    {
        lock (gate)
        {
            var before = tracked.Where(p => Visible(p.Value)).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var oldMounts = mounts;
            var known = config.Computers.Where(p => ValidPin(p.Fingerprint))
                .Select(p => p.Fingerprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The first reconcile seeds the retained peers; later ones can only shrink the set by
            // intersection.
            if (retainedPeers is null) retainedPeers = new(known, StringComparer.OrdinalIgnoreCase);
            else retainedPeers.IntersectWith(known);
            foreach (var peer in peers.Where(p => p.Error is null && known.Contains(p.Computer.Fingerprint)))
            {
                if (retainedShares.TryGetValue(peer.Computer.Fingerprint, out var shares))
                    shares.IntersectWith(peer.Shares.Select(s => s.Id));
                else retainedShares[peer.Computer.Fingerprint] = peer.Shares.Select(s => s.Id).ToHashSet();
            }
            // Advanced on every reconcile so cleanup work can tell which reconcile it belongs to.
            cleanupGeneration++;
            foreach (var pair in tracked.ToArray())
            {
                var answer = peers.FirstOrDefault(p =>
                    p.Computer.Fingerprint.Equals(pair.Value.Peer.Fingerprint, StringComparison.OrdinalIgnoreCase));
                // A share is dropped when its peer is no longer configured, or when the peer
                // answered without error and no longer lists it; a peer that errored keeps its
                // shares, only marked unavailable.
                if (!known.Contains(pair.Value.Peer.Fingerprint)
                    || (answer is { Error: null } && !answer.Shares.Any(s => s.Id == pair.Value.Share)))
                {
                    // Its state file is queued for deletion and any unsaved change discarded.
                    tracked.Remove(pair.Key); pendingDeletes.Add(pair.Key);
                    dirty.Remove(pair.Key);
                    continue;
                }
                pair.Value.Available = answer is { Error: null };
            }
            foreach (var peer in peers.Where(p => p.Error is null && known.Contains(p.Computer.Fingerprint)))
            {
                foreach (var share in peer.Shares)
                {
                    var id = Key(peer.Computer.Fingerprint, share.Id);
                    if (!tracked.TryGetValue(id, out var item))
                    {
                        // New shares beyond 64 tracked are skipped until a slot frees; Status
                        // reports the limit for them.
                        if (tracked.Count >= MaxTracked) continue;
                        tracked[id] = item = new(peer.Computer, share.Id);
                        // A key whose state file is still queued for deletion is treated as
                        // already loaded, so the stale file is not read back.
                        if (pendingDeletes.Contains(id)) item.Loaded = true;
                    }
                    item.Peer = peer.Computer; item.Available = true;
                    item.Confirmed = peer.CheckedAt.ToUniversalTime();
                }
            }
            mounts = folders.Select(f => (Key(f.Fingerprint, f.Share), f.Folder)).ToArray();
            // Markers need refreshing only when the set of visible shares or the mount list
            // changed; both sides are sorted so order alone never counts as a change.
            if (!before.SetEquals(tracked.Where(p => Visible(p.Value)).Select(p => p.Key))
                || !oldMounts.OrderBy(m => m.Key).ThenBy(m => m.Mount).SequenceEqual(
                    mounts.OrderBy(m => m.Key).ThenBy(m => m.Mount)))
                presentationGeneration++;
        }
    }
    internal bool HasNew(string pin, Guid share, string relative = "\\")
    {
        // Corrupt relative paths make the tracker throw InvalidDataException, reported here as no
        // news.
        try { lock (gate) return tracked.TryGetValue(Key(pin, share), out var item) && Visible(item) && item.Tracker.HasNew(relative); }
        catch (InvalidDataException) { return false; }
    }
    internal string Status(string pin, Guid share)
    {
        lock (gate) return tracked.TryGetValue(Key(pin, share), out var item)
            ? (Current(item) ? item.Status : "Nouveautés à revérifier")
            : $"Suivi des nouveautés en attente (limite : {MaxTracked} partages)";
    }
    internal void MarkSeen(string pin, Guid share)
    {
        lock (gate)
        {
            if (tracked.TryGetValue(Key(pin, share), out var item) && Visible(item) &&
                item.Tracker.MarkSeen())
            {
                dirty.Add(Key(pin, share));
                presentationGeneration++;
            }
        }
    }
    /// <summary>
    /// Availability expires 20 seconds after the last confirmation; a confirmation time in the
    /// future also counts as stale.
    /// </summary>
    private bool Current(Tracked item) => item.Available && utcNow() >= item.Confirmed && utcNow() - item.Confirmed < TimeSpan.FromSeconds(20);
    private bool Visible(Tracked item) => Current(item) && !item.Suppressed;
    internal void Poll()
    {
        // Pending saves are flushed before and after the scan so a scan's result reaches disk and
        // the shell in the same poll.
        PersistAndPublish();
        Tracked? item;
        // Only one share, the most overdue current one, is scanned per poll.
        lock (gate) item = tracked.Values.Where(t => Current(t) && t.Due <= utcNow()).OrderBy(t => t.Due).FirstOrDefault();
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
                await Task.Delay(1000, stopping.Token);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        finally
        {
            // On stop the overlay is removed and the shell told, so no stale markers remain.
            try { File.Delete(overlayPath); NoveltyShellRefresh.Notify(published); }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException) { }
        }
    }
    private void DeleteState(string key)
    {
        var path = StatePath(key); File.Delete(path); File.Delete(path + ".tmp");
    }
    private static void AtomicWrite(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        // Writing to a temporary file then moving it over the target means readers see either the
        // old or the new file, never a partial one.
        File.Move(temporary, path, true);
    }
    public async ValueTask DisposeAsync()
    {
        // The worker is awaited before the final save so Poll never runs concurrently with it.
        stopping.Cancel(); await worker;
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

    private sealed class Tracked(KnownComputer peer, Guid share)
    {
        public KnownComputer Peer = peer; public Guid Share = share;
        public ShareNoveltyTracker Tracker = new(null);
        public bool Loaded, Available, Suppressed;
        public DateTime Due; public DateTime Confirmed;
        public string Status = "Premier relevé en attente";
    }
}
