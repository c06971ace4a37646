/*
 * Tracks which shared folders have directory listings that came back incomplete, manages
 * connections and session recovery for one associated peer computer, and stores that peer's share
 * aliases in a JSON file. ListingCompleteness hands out one Attempt per listing request, then
 * folds its result into per-directory slots and per-share counts under one lock, raising Changed
 * outside the lock when a share's overall state flips. PeerAccess publishes each accepted
 * catalogue and keeps the session pool and listing state limited to the published shares. Every
 * network step first checks that the peer is still associated and that the object is not disposed.
 * PeerAliasStore reads and atomically replaces the alias file under a named mutex and refuses any
 * save that would drop or rename an existing entry.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Sysatia.Core;

namespace Sysatia.Dokan;

/// <summary>
/// A share counts as incomplete while it has any slot marked incomplete or has entered the overflow
/// set; all state is guarded by gate.
/// </summary>
public sealed class ListingCompleteness
{
    /// <summary>
    /// Bounds on tracking: at most 4096 directory slots, and at most one million characters of
    /// directory names kept as keys.
    /// </summary>
    const int MaxTrackedDirectories = 4096;
    const int MaxRetainedCharacters = 1_000_000;
    readonly object gate = new();
    // Sequences increase when a directory is opened, but network replies may
    // finish in any order.
    readonly Dictionary<(Guid Share, string Directory), Slot> slots = [];
    /// <summary>
    /// Number of incomplete slots per share; a share has no entry rather than a zero count.
    /// </summary>
    readonly Dictionary<Guid, int> incompleteByShare = [];
    /// <summary>
    /// Shares whose overflow listing reported incomplete; membership is removed only by
    /// RetainOnlyCore.
    /// </summary>
    readonly HashSet<Guid> overflowShares = [];
    /// <summary>
    /// One shared pending counter per share for listings begun past the tracking limits.
    /// </summary>
    readonly Dictionary<Guid, OverflowAttemptState> overflowAttempts = [];
    /// <summary>
    /// While null, every share is accepted; after the first RetainOnly only the listed shares are.
    /// </summary>
    HashSet<Guid>? allowedShares;
    long sequence;
    /// <summary>
    /// Starts at -1 so a first snapshot with revision 0 is still applied.
    /// </summary>
    long appliedCatalogueRevision = -1;
    /// <summary>
    /// Sum of the directory lengths of all keys in slots, compared against MaxRetainedCharacters.
    /// </summary>
    int retainedCharacters;

    /// <summary>
    /// Raised with the share id and its new state, true when it becomes incomplete and false when
    /// it clears.
    /// </summary>
    public event Action<Guid, bool>? Changed;

    /// <summary>
    /// Pending counts unfinished attempts; LatestApplied is the sequence number of the newest
    /// result applied, so older replies are ignored.
    /// </summary>
    internal sealed class Slot
    {
        public long LatestApplied;
        public int Pending;
        public bool Incomplete;
    }

    internal sealed class OverflowAttemptState
    {
        public int Pending;
    }

    /// <summary>
    /// Holds everything Finish needs, so completing the attempt does not look it up again.
    /// </summary>
    public sealed class Attempt : IDisposable
    {
        ListingCompleteness? owner;
        readonly Guid share;
        readonly string directory;
        readonly long number;
        readonly Slot? slot;
        readonly OverflowAttemptState? overflow;
        readonly bool enabled;

        internal Attempt(ListingCompleteness owner, Guid share, string directory, long number,
            Slot? slot, OverflowAttemptState? overflow, bool enabled)
        {
            this.owner = owner;
            this.share = share; this.directory = directory; this.number = number;
            this.slot = slot;
            this.overflow = overflow; this.enabled = enabled;
        }

        /// <summary>
        /// Exchanging owner with null lets only the first Complete or Dispose reach Finish; later
        /// calls do nothing.
        /// </summary>
        public void Complete(bool? incomplete) =>
            Interlocked.Exchange(ref owner, null)?.Finish(
                share, directory, number, slot, overflow,
                enabled, incomplete);

        /// <summary>
        /// Disposing without a verdict only releases the pending count and leaves the incomplete
        /// flag as it was.
        /// </summary>
        public void Dispose() => Complete(null);
    }

    /// <summary>
    /// The sequence number is taken before any filtering, so numbers keep increasing across all
    /// shares and directories.
    /// </summary>
    public Attempt Begin(Guid share, string directory)
    {
        if (share == Guid.Empty || string.IsNullOrEmpty(directory))
            throw new ArgumentException("A listing needs its share and directory.");
        lock (gate)
        {
            // One slot per share and directory, so an open never evicts
            // another directory's warning.
            var key = (share, directory);
            var number = ++sequence;
            // A share outside the retained set gets a disabled attempt, which Finish discards.
            if (allowedShares is not null && !allowedShares.Contains(share))
                return new Attempt(this, share, directory, number,
                    null, null, false);
            // The length test is written as a subtraction so it cannot overflow; with 999,990
            // characters retained, a 20-character directory fails because 20 > 10 and falls back
            // to share-wide tracking.
            if (!slots.TryGetValue(key, out var slot))
            {
                // Beyond the tracking limits, the listing is tracked for
                // the whole share instead of its directory.
                if (slots.Count >= MaxTrackedDirectories ||
                    directory.Length >
                        MaxRetainedCharacters - retainedCharacters)
                {
                    if (!overflowAttempts.TryGetValue(share, out var overflow))
                        overflowAttempts.Add(share, overflow = new());
                    overflow.Pending++;
                    return new Attempt(this, share, directory, number,
                        null, overflow, true);
                }
                // The directory's length is added here and taken back when the slot is removed in
                // Finish or RetainOnlyCore.
                slot = new();
                slots.Add(key, slot);
                retainedCharacters += directory.Length;
            }
            slot.Pending++;
            return new Attempt(this, share, directory, number,
                slot, null, true);
        }
    }

    /// <summary>
    /// Snapshots carry a revision, so an older catalogue arriving late is ignored.
    /// </summary>
    public void RetainOnly(PeerNamespaceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        RetainOnlyCore(snapshot.Folders.Select(folder => folder.ShareId)
            .ToHashSet(), snapshot.Revision);
    }

    /// <summary>
    /// A plain share set has no revision and is always applied.
    /// </summary>
    public void RetainOnly(IEnumerable<Guid> shares) =>
        RetainOnlyCore(shares.ToHashSet(), null);

    void RetainOnlyCore(HashSet<Guid> next, long? revision)
    {
        Guid[] cleared;
        lock (gate)
        {
            if (revision is { } number)
            {
                // Equal revisions are also skipped, so republishing the same snapshot has no
                // effect.
                if (number <= appliedCatalogueRevision) return;
                appliedCatalogueRevision = number;
            }
            bool unpublish(Guid id) => !next.Contains(id) &&
                HasIncompleteLocked(id);
            // Found before pruning, because once the entries are removed HasIncompleteLocked could
            // no longer report which shares were incomplete.
            cleared = slots.Keys.Select(key => key.Share).Concat(
                    incompleteByShare.Keys).Concat(overflowShares).Concat(
                    allowedShares ?? [])
                .Distinct().ToArray().Where(unpublish).ToArray();
            foreach (var key in slots.Keys.Where(
                key => !next.Contains(key.Share)).ToArray())
            {
                slots.Remove(key);
                retainedCharacters -= key.Directory.Length;
            }
            foreach (var id in incompleteByShare.Keys.Where(
                id => !next.Contains(id)).ToArray()) incompleteByShare.Remove(id);
            overflowShares.RemoveWhere(id => !next.Contains(id));
            foreach (var id in overflowAttempts.Keys.Where(
                id => !next.Contains(id)).ToArray()) overflowAttempts.Remove(id);
            // Later Begin and Finish calls for shares missing from next are turned away by this
            // set.
            allowedShares = next;
        }
        // Raised after the lock is released so handlers can call back into this object without
        // deadlock.
        foreach (var id in cleared) RaiseChanged(id, false);
    }

    public bool HasIncomplete(Guid share)
    {
        lock (gate) return HasIncompleteLocked(share);
    }

    /// <summary>
    /// True if any share has an incomplete slot or has entered the overflow set.
    /// </summary>
    public bool HasAnyIncomplete
    {
        get
        {
            lock (gate)
                return incompleteByShare.Count != 0 ||
                    overflowShares.Count != 0;
        }
    }

    bool HasIncompleteLocked(Guid share) =>
        overflowShares.Contains(share) ||
        incompleteByShare.ContainsKey(share);

    /// <summary>
    /// Applies one attempt's result and reports a change only when the share's overall state
    /// differs from before.
    /// </summary>
    void Finish(Guid share, string directory, long number,
        Slot? attemptSlot, OverflowAttemptState? attemptOverflow,
        bool enabled, bool? incomplete)
    {
        bool? changed = null;
        lock (gate)
        {
            // A completed request for a share that is no longer retained
            // is discarded.
            if (!enabled || allowedShares is not null &&
                !allowedShares.Contains(share)) return;
            bool before = HasIncompleteLocked(share);
            if (attemptSlot is null)
            {
                // Only disabled attempts carry neither a slot nor an overflow state, and those
                // have already returned.
                if (attemptOverflow is null) return;
                attemptOverflow.Pending--;
                // If RetainOnlyCore dropped the share's overflow state and a newer one replaced
                // it, this attempt's verdict is ignored.
                if (overflowAttempts.TryGetValue(share, out var active) &&
                    ReferenceEquals(active, attemptOverflow))
                {
                    // A complete overflow listing never clears the flag, since it cannot tell
                    // which directory recovered.
                    if (incomplete == true) overflowShares.Add(share);
                    if (attemptOverflow.Pending == 0)
                        overflowAttempts.Remove(share);
                }
            }
            else
            {
                var key = (share, directory);
                // A pruned or recreated slot is a different instance, so a result from before the
                // change is dropped.
                if (!slots.TryGetValue(key, out var slot) ||
                    !ReferenceEquals(slot, attemptSlot)) return;
                slot.Pending--;
                // For two opens numbered 5 and 6, if 6 completes first with false, LatestApplied
                // becomes 6 and 5's later true is ignored.
                if (incomplete is { } value && number > slot.LatestApplied)
                {
                    slot.LatestApplied = number;
                    if (slot.Incomplete != value)
                    {
                        slot.Incomplete = value;
                        // The share count goes up or down by one only when the slot's flag
                        // changes, so it always equals the number of incomplete slots.
                        if (value)
                            incompleteByShare[share] =
                                incompleteByShare.GetValueOrDefault(share) + 1;
                        else if (incompleteByShare[share] == 1)
                            incompleteByShare.Remove(share);
                        else incompleteByShare[share]--;
                    }
                }
                // An incomplete slot is kept so its warning persists until a newer listing of the
                // same directory completes.
                if (slot.Pending == 0 && !slot.Incomplete)
                {
                    slots.Remove(key);
                    retainedCharacters -= directory.Length;
                }
            }
            bool after = HasIncompleteLocked(share);
            if (before != after) changed = after;
        }
        if (changed is { } open) RaiseChanged(share, open);
    }

    /// <summary>
    /// A failing handler is logged by exception type only and does not reach the caller of Finish
    /// or RetainOnlyCore.
    /// </summary>
    void RaiseChanged(Guid share, bool state)
    {
        try
        {
            Changed?.Invoke(share, state);
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            Console.Error.WriteLine(
                $"{DateTime.UtcNow:O} listing-presentation; reason={caught.GetType().Name}");
        }
    }
}

/// <summary>Access to one associated peer's shared folders, plus its live sessions.</summary>
public sealed class PeerAccess : IDisposable
{
    readonly X509Certificate2 identity;
    readonly Func<bool> associated;
    /// <summary>
    /// Set first in Dispose so new calls fail in RequireAssociation and recovery callbacks stop.
    /// </summary>
    volatile bool stopped;
    KnownComputer computer;
    public KnownComputer Computer => Volatile.Read(ref computer);
    public PeerNamespace Catalogue { get; }
    public PeerSessionPool Pool { get; }
    public bool Interrupted => Pool.Interrupted;
    /// <summary>
    /// Set when the latest accepted reply reported an error; cleared by the next successful one.
    /// </summary>
    volatile bool unavailable;
    public bool Unavailable => unavailable;
    readonly object updateGate = new();
    readonly object spaceGate = new();
    /// <summary>
    /// CheckedAt of the newest reply accepted by Apply.
    /// </summary>
    DateTime latestObservation = DateTime.MinValue;

    /// <summary>
    /// The pool gets Selected as its factory for new share sessions.
    /// </summary>
    public PeerAccess(KnownComputer computer, X509Certificate2 identity,
        PeerAliasStore aliases, Func<bool> associated)
    {
        this.computer = computer;
        this.identity = identity;
        this.associated = associated;
        Catalogue = new(aliases);
        Pool = new(id => Selected(id), 24);
        // Starts with an empty share set; Apply later passes the published folder ids.
        Pool.RetainOnly(new HashSet<Guid>());
    }

    /// <summary>
    /// Checked before and after network work, because association can be withdrawn at any time.
    /// </summary>
    void RequireAssociation()
    {
        ObjectDisposedException.ThrowIf(stopped, this);
        if (!associated())
            throw new UnauthorizedAccessException(
                "Cet ordinateur n'est plus associé.");
    }

    /// <summary>
    /// Metadata connections get a three-second time span instead of ten.
    /// </summary>
    RemoteConnection Connect(bool metadata = false)
    {
        RequireAssociation();
        var current = Computer;
        return new(current.Host, current.Port, identity,
            current.Fingerprint,
            metadata ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Opens a connection bound to one share, optionally replacing a previous session token so the
    /// owner can resume it.
    /// </summary>
    RemoteConnection Selected(Guid id, Guid? replaces = null)
    {
        var connection = Connect();
        try
        {
            var error = connection.Call(new()
            {
                Op = "select",
                ShareId = id,
                ReplacesSession = replaces
            }).Error;
            // A successful select without a usable session token is treated as an owner that
            // cannot resume sessions.
            if (error == 0 && (connection.SelectedSessionToken is not { } token ||
                token == default))
                throw new IOException(
                "Mettez à jour Frérèche sur l'autre ordinateur pour permettre la reprise automatique.");
            if (error == 0) error = connection.Call(new() { Op = "stat" }).Error;
            if (error != 0)
                throw new IOException("Ce dossier n'est plus accessible. Code Windows : " + error);
            // Checked again because association may have ended during the round trips.
            RequireAssociation();
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>Downloads and publishes the owner's current catalogue.</summary>
    public void RefreshFromOwner()
    {
        // Holding updateGate across download and Apply serializes refreshes; Monitor is reentrant,
        // so Apply can take it again.
        lock (updateGate)
        {
            using var connection = Connect(true);
            var catalogue = connection.Call(new() { Op = "catalog" });
            if (catalogue.Error != 0 || catalogue.Shares is null)
                throw new IOException(
                    "Les dossiers de « " + Computer.Name + " » ne sont pas accessibles.");
            // Only the error code is checked here, to refuse a catalogue when the owner does not
            // answer this operation.
            if (connection.Call(new() { Op = "peer-space" }).Error != 0)
                throw new IOException(
                    "L'accès regroupé à « " + Computer.Name +
                    " » n'est pas disponible. Vérifiez que Frérèche est "
                    + "à jour sur ce PC et que les dossiers restent accessibles.");
            // A null error marks the result as a successful catalogue.
            Apply(new(Computer, catalogue.Shares, null, DateTime.Now));
        }
    }

    public void Apply(PeerResult result)
    {
        // Guards against a result from a different peer replacing this one's catalogue and
        // address.
        if (!result.Computer.Fingerprint.Equals(Computer.Fingerprint,
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Le catalogue appartient à un autre ordinateur.", nameof(result));
        lock (updateGate)
        {
            RequireAssociation();
            // Slow probes finish out of order. An older reply must not
            // overwrite the owner's address, names, or folder list.
            if (result.CheckedAt < latestObservation) return;
            // Equal timestamps are accepted, so two replies from the same moment are both applied
            // in arrival order.
            latestObservation = result.CheckedAt;
            if (result.Error is not null)
            {
                // A discovery failure is not evidence that this peer stopped
                // sharing, so the last catalogue is kept.
                unavailable = true;
                return;
            }
            // Every successful reply carries a complete catalogue, including
            // an empty one.
            Catalogue.Publish(result.Shares);
            // The pool is narrowed to the newly published folders before cached sessions are
            // probed.
            Pool.RetainOnly(Catalogue.Current.Folders
                .Select(folder => folder.ShareId).ToHashSet());
            Volatile.Write(ref computer, result.Computer);
            unavailable = false;
            // Cached sessions may also recover. An unpublished share's
            // reconnect stops in its callback; a share that is not cached
            // is left closed until opened.
            foreach (var id in Pool.CachedShares) using (var lease =
                Pool.TryAcquireCached(id))
            {
                // Shares whose cached lease or sessions are no longer available are skipped.
                var sessions = lease?.Sessions;
                if (sessions is null) continue;
                try { Recover(id, sessions); }
                // One share's failure must not stop the others.
                catch (Exception caught) when (caught is IOException or
                    SocketException or AuthenticationException or
                    OperationCanceledException or ObjectDisposedException)
                {
                    Console.Error.WriteLine(
                        $"{DateTime.UtcNow:O} peer-recovery; reason={caught.GetType().Name}");
                }
            }
        }
    }

    /// <summary>Repairs one cached session using metadata-only probes.</summary>
    void Recover(Guid id, MountSessions sessions)
    {
        // A session that already failed is not probed again.
        if (!sessions.Failed) sessions.Current.Call(new() { Op = "stat" });
        // The replacement session reuses the current token, and the condition ends recovery once
        // the object stops, association ends, or the share is unpublished.
        sessions.TryRecover(
            () => Selected(id, sessions.Current.SelectedSessionToken),
            () => !stopped && associated() &&
                Catalogue.Current.Find(id) is not null);
    }

    /// <summary>Connects to and probes a shared folder.</summary>
    public PeerFolder OpenFolder(Guid id)
    {
        RequireAssociation();
        // Only shares in the current catalogue can be opened.
        var folder = Catalogue.Current.Find(id) ??
            throw new IOException("Ce dossier n'est plus partagé avec cet ordinateur.");
        // The lease is released when the method returns; the connected session stays with the
        // pool.
        using var lease = Pool.Acquire(id);
        Recover(id, lease.Sessions);
        int error = lease.Sessions.Current.Call(new() { Op = "stat" }).Error;
        return error == 0 ? folder : throw new IOException(
            $"Le dossier « {folder.Name} » sur « {Computer.Name} » est inaccessible. Code Windows : {error}.");
    }

    /// <summary>
    /// Uses only cached sessions, so checking a share never opens a connection.
    /// </summary>
    public bool FolderFailed(Guid id)
    {
        using var lease = Pool.TryAcquireCached(id);
        return unavailable || Catalogue.Current.Find(id) is null ||
            lease?.Sessions?.Failed == true;
    }

    /// <summary>
    /// spaceGate lets only one space query run at a time, each over its own short-lived metadata
    /// connection.
    /// </summary>
    public Response QuerySpace()
    {
        lock (spaceGate)
        {
            using var connection = Connect(metadata: true);
            return connection.Call(new() { Op = "peer-space" });
        }
    }

    /// <summary>
    /// Stopped is set before the pool is disposed, so recovery conditions already fail during
    /// teardown.
    /// </summary>
    public void Dispose() { stopped = true; Pool.Dispose(); }
}

/// <summary>An atomic per-owner alias file bound to one owner identity.</summary>
public sealed class PeerAliasStore
{
    /// <summary>
    /// Applies both to files read and to documents about to be saved.
    /// </summary>
    const int MaxFileBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Unknown or duplicate JSON properties make reading fail instead of being silently dropped.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = System.Text.Json.Serialization
            .JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false
    };
    readonly string path;
    readonly string fingerprint;
    /// <summary>
    /// Derived from the full path, so every instance saving the same file waits on the same mutex.
    /// </summary>
    readonly string mutexName;
    public PeerAliasStore(string path, string fingerprint)
    {
        // Requires exactly 64 hexadecimal characters.
        if (fingerprint.Length != 64 ||
            !fingerprint.All(char.IsAsciiHexDigit))
            throw new ArgumentException("Identité du PC invalide.", nameof(fingerprint));
        this.path = Path.GetFullPath(path);
        // Normalize hex letters so every saving instance serializes one
        // compatible document.
        this.fingerprint = fingerprint.ToUpperInvariant();
        // One coordination domain per owner file.
        mutexName = @"Local\Sysatia-alias-" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(this.path.ToUpperInvariant())));
    }

    /// <summary>
    /// A missing file or directory yields an empty alias map; any other problem throws.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> Read()
    {
        try
        {
            // Directories and reparse points are rejected before the file is opened.
            if ((File.GetAttributes(path) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException(
                    "Le fichier des noms de partages doit être un fichier ordinaire.");
            // Sharing delete access lets a concurrent Save replace the file while it is being
            // read.
            using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (stream.Length > MaxFileBytes)
                throw new InvalidDataException(
                    "Historique des noms de partages trop volumineux.");
            var document = System.Text.Json.JsonSerializer.Deserialize<Document>(
                stream, Json) ?? throw new InvalidDataException("Historique vide.");
            // The fingerprint is compared without case, so files written before upper-casing still
            // match.
            if (document.SchemaVersion != 1 ||
                !string.Equals(document.Fingerprint, fingerprint,
                    StringComparison.OrdinalIgnoreCase) || document.Aliases is null)
                throw new InvalidDataException(
                    "Historique provenant d'un autre ordinateur ou d'une version inconnue.");
            PeerNamespace.ValidateAliases(document.Aliases);
            return document.Aliases;
        }
        catch (FileNotFoundException)
        { return new Dictionary<Guid, string>(); }
        catch (DirectoryNotFoundException)
        { return new Dictionary<Guid, string>(); }
    }

    /// <summary>
    /// Saves only a superset of the stored aliases; for a stored file with A:x, saving A:x and B:y
    /// succeeds, while saving A:z or omitting A throws.
    /// </summary>
    public void Save(IReadOnlyDictionary<Guid, string> aliases)
    {
        PeerNamespace.ValidateAliases(aliases);
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new Document(1, fingerprint, new(aliases)), Json);
        // Checked before taking the mutex, so oversized input never holds the lock.
        if (bytes.Length > MaxFileBytes)
            throw new InvalidDataException("Historique des noms de partages trop volumineux.");
        using var mutex = new Mutex(false, mutexName);
        bool owned;
        // An abandoned mutex still transfers ownership, so the save goes on after a holder that
        // exited without releasing it.
        try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
            throw new IOException("Les noms de partages sont en cours d'enregistrement.");
        try
        {
            // Never overwrite from a stale caller snapshot; unrelated
            // additions remain valid.
            if (Read().Any(pair => !aliases.TryGetValue(pair.Key, out var name) ||
                name != pair.Value))
                throw new IOException("Les noms de partages ont changé ; rouvrez l'accès à cet ordinateur.");
            // The temporary file sits in the same directory so the replace or move stays on one
            // volume.
            string directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            string temporary = Path.Combine(directory,
                ".aliases-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew fails rather than reusing an existing file with the same name.
                using (var stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    // Flushing to disk before the swap means the target file is never replaced by
                    // unwritten data.
                    stream.Flush(flushToDisk: true);
                }
                // File.Replace needs an existing target, so a first save moves the temporary file
                // instead.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else File.Move(temporary, path, false);
            }
            finally
            {
                // Removes the temporary file only when the replace or move did not consume it.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Deserialized through its constructor; all three properties are checked in Read.
    /// </summary>
    sealed record Document(int SchemaVersion, string Fingerprint,
        Dictionary<Guid, string> Aliases);
}
