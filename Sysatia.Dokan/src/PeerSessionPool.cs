/*
 * Keeps at most capacity connections, one per share id, and lends them out as PeerShareLease
 * objects. Acquire pins an entry and builds its connection lazily outside the lock, so a slow
 * connect does not block other callers; disposing the lease calls Release, which unpins it.
 * Unpinned entries stay cached until the least recently used one is evicted for a new share,
 * RetainOnly drops shares leaving the catalogue, or Dispose retires everything. Sessions are
 * always disposed outside the lock.
 */
using Sysatia.Core;
using Sysatia.Diagnostics;

namespace Sysatia.Dokan;

public sealed class PeerSessionCapacityException() : IOException("Trop de dossiers de cet ordinateur sont utilisés simultanément. Fermez un dossier inutilisé puis réessayez.");

public sealed class PeerSessionPool(Func<Guid, RemoteConnection> create, int capacity = 24) : IDisposable
{
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, Entry> entries = [];
    private HashSet<Guid>? allowedShares;
    private readonly Func<Guid, RemoteConnection> create = create ?? throw new ArgumentNullException(nameof(create));
    private readonly int capacity = capacity is < 1 or > 24 ? throw new ArgumentOutOfRangeException(nameof(capacity)) : capacity;
    /// <summary>
    /// A logical counter bumped on each pin and release; the lowest LastUse marks the least
    /// recently used entry.
    /// </summary>
    private long clock;
    private bool stopped;
    private bool interrupted;

    /// <summary>
    /// Sticky: once any live, evicted or released session was seen interrupted, this stays true.
    /// </summary>
    public bool Interrupted { get { lock (gate) { interrupted |= entries.Values.Any(e => e.Value.IsValueCreated && e.Value.Value.sessions.Interrupted); return interrupted; } } }
    public Guid[] CachedShares { get { lock (gate) return [.. entries.Keys]; } }

    public PeerShareLease? TryAcquireCached(Guid id)
    {
        lock (gate)
        {
            // Returns null instead of connecting or throwing when the pool is stopped or the share
            // has no finished connection.
            if (stopped || !entries.TryGetValue(id, out var entry) || entry.Retired || !entry.Value.IsValueCreated) return null;
            entry.Pins++;
            entry.LastUse = ++clock;
            var value = entry.Value.Value;
            return new(value.drive, () => Release(entry), value.sessions);
        }
    }

    public PeerShareLease Acquire(Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("Identifiant de partage absent.", nameof(id));
        Entry? evicted = null; Entry entry;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(stopped, this);
            if (allowedShares is not null && !allowedShares.Contains(id))
                throw new UnauthorizedAccessException("Ce partage a été retiré du catalogue.");
            if (!entries.TryGetValue(id, out entry!))
            {
                if (entries.Count >= capacity)
                {
                    // Only unpinned entries may be evicted; when every cached entry is pinned, the
                    // caller gets PeerSessionCapacityException.
                    evicted = entries.Values.Where(e => e.Pins == 0).MinBy(static e => e.LastUse);
                    if (evicted is null) throw new PeerSessionCapacityException();
                    interrupted |= evicted.Value.IsValueCreated && evicted.Value.Value.sessions.Interrupted;
                    evicted.Retired = true; entries.Remove(evicted.Id);
                }
                entry = new(id, create);
                entries.Add(id, entry);
            }
            entry.Pins++; entry.LastUse = ++clock;
        }
        try
        {
            evicted?.DisposeCreated();
            // Lazy with ExecutionAndPublication lets concurrent acquirers of one id share a single
            // create call, and caches its exception if it fails.
            var value = entry.Value.Value;
            bool retired;
            lock (gate) retired = entry.Retired;
            // RetainOnly or Dispose may have retired the entry while it was connecting; their
            // DisposeCreated found nothing created, so the sessions are disposed here.
            if (retired) { entry.DisposeCreated(); throw new ObjectDisposedException(nameof(PeerSessionPool)); }
            return new(value.drive, () => Release(entry), value.sessions);
        }
        catch
        {
            // Faulted makes the last Release drop the entry, so a later Acquire builds a new one
            // instead of reusing the cached failure.
            lock (gate) entry.Faulted = true;
            Release(entry); throw;
        }
    }

    private void Release(Entry entry)
    {
        bool dispose;
        lock (gate)
        {
            entry.Pins--; entry.LastUse = ++clock;
            interrupted |= entry.Value.IsValueCreated && entry.Value.Value.sessions.Interrupted;
            if (entry.Pins == 0 && entry.Faulted)
            {
                entry.Retired = true;
                // Removes it only if the map still holds this instance, leaving any newer entry
                // for the same id in place.
                if (entries.TryGetValue(entry.Id, out var current) && ReferenceEquals(current, entry)) entries.Remove(entry.Id);
            }
            dispose = entry.Retired;
        }
        if (dispose) entry.DisposeCreated();
    }

    public void RetainOnly(IReadOnlySet<Guid> allowed)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        var accepted = allowed.ToHashSet(); Entry[] removed;
        lock (gate)
        {
            allowedShares = accepted;
            removed = [.. entries.Values.Where(e => !accepted.Contains(e.Id))];
            foreach (var entry in removed) { entry.Retired = true; entries.Remove(entry.Id); }
        }
        foreach (var entry in removed) entry.DisposeCreated();
    }

    public void Dispose()
    {
        Entry[] snapshot;
        lock (gate) { if (stopped) return; stopped = true; snapshot = [.. entries.Values]; entries.Clear(); foreach (var e in snapshot) e.Retired = true; }
        foreach (var entry in snapshot) entry.DisposeCreated();
    }

    private sealed class Entry
    {
        public int Pins; public long LastUse; public bool Retired; public bool Faulted;
        private int disposed;
        /// <summary>
        /// Creation wraps the connection in MountSessions and a RemoteDrive over them;
        /// DisposeCreated never forces creation and disposes the sessions at most once.
        /// </summary>
        public Entry(Guid id, Func<Guid, RemoteConnection> create) { Id = id; Value = new(() => { var sessions = new MountSessions(create(id)); return (sessions, new RemoteDrive(sessions, false, "Frérèche")); }, LazyThreadSafetyMode.ExecutionAndPublication); }
        public Guid Id { get; }
        public Lazy<(MountSessions sessions, RemoteDrive drive)> Value { get; }
        public void DisposeCreated() { if (Value.IsValueCreated && Interlocked.Exchange(ref disposed, 1) == 0) Value.Value.sessions.Dispose(); }
    }
}
