/*
 * Aggregates diagnostic events into per-UTC-day counters, sampled incidents and loss tallies in
 * memory, writes them as size-capped JSON batch files in a consent directory, and uploads at most
 * one batch per work pass. Record fills the in-memory window under the `memory` lock. Checkpoints,
 * background ticks, flushes and disposal run Persist, serialized in-process by the `worker`
 * semaphore and across processes by a queue.lock file, to move sealed and current windows to disk.
 * SendOneAsync then picks one file, renames it as an attempt and deletes it only after an accepted
 * reply. The consent generation prefixes every file and ties memory to disk, and per-session
 * marker files let a later run report a previous run that ended without a recorded shutdown.
 */
using System.Text.Json;

namespace Sysatia.Diagnostics;

public sealed class DiagnosticSession : IDisposable
{
    /// <summary>
    /// Lock object guarding the counters, context, incidents, losses, sealed windows, window day,
    /// metadata fields and the swap of the transport source; disk work mostly runs outside it.
    /// </summary>
    private readonly object memory = new();
    /// <summary>
    /// One counter per distinct six-part key within the open window; Record refuses a 65th key and
    /// counts it as an "events"/"capacity" loss.
    /// </summary>
    private readonly Dictionary<(string Operation, string Outcome, string Error, string NativeKind, int? NativeCode, string Pattern), DiagnosticCounter> counters = new();
    /// <summary>
    /// Recent non-frequent operations in arrival order, at most 32 and pruned to those under 30
    /// seconds old; incidents copy it as their context.
    /// </summary>
    private readonly Queue<(string Operation, string Outcome, long Timestamp)> context = new();
    /// <summary>
    /// At most four incidents per window, and at most one for each counter key.
    /// </summary>
    private readonly List<DiagnosticIncident> incidents = new();
    private readonly List<DiagnosticLoss> losses = new();
    /// <summary>
    /// Sealed windows waiting for Persist, oldest first. SealWindow keeps at most eight and turns
    /// the contents of dropped ones into loss tallies.
    /// </summary>
    private readonly Queue<DiagnosticBatch> windows = new();
    /// <summary>
    /// A null windowDay means no window is open; windowDate is the same UTC day kept as a DateTime
    /// for comparison in EnsureWindow.
    /// </summary>
    private string? windowDay;
    private DateTime windowDate;
    /// <summary>
    /// Single-slot semaphore so checkpoint, work and dispose passes never touch the disk state at
    /// the same time within this process.
    /// </summary>
    private readonly SemaphoreSlim worker = new(1, 1);
    /// <summary>
    /// Cancelled only by Dispose; it ends the background loop and any work linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Replaced after every cancel so an in-flight send is aborted while later sends start with a
    /// fresh token.
    /// </summary>
    private CancellationTokenSource transport = new();
    private readonly DiagnosticSessionOptions options;
    private readonly HttpClient client;
    /// <summary>
    /// In automatic mode the session uses an "automatic" subdirectory, treats consent as always
    /// active with a fixed generation, ignores SetEnabled and ConsentChanged, and never purges.
    /// </summary>
    private readonly bool automaticTechnique;
    private readonly string directory = "";
    private readonly string appVersion, component;
    private string fromVersion, toVersion;
    private string dokany = "unknown", dokanySource = "unknown", dokanyState = "unknown";
    /// <summary>
    /// Generation read from the consent state; every batch and marker file name starts with it
    /// followed by a dot, and a change of it clears memory.
    /// </summary>
    private string generation = "";
    private volatile bool enabled;
    private volatile bool locallyRevoked;
    /// <summary>
    /// 0 while live, 1 once Dispose has run; switched with Interlocked so disposal happens once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Open handle to this session's marker file, with the generation and day it was last written
    /// for.
    /// </summary>
    private FileStream? marker;
    private string? markerPath;
    private string markerGeneration = "";
    private string markerDay = "";
    /// <summary>
    /// UpdateMetadata bumps metadataRevision; markerRevision holds the value seen at the last
    /// marker write, so a difference makes MaintainMarkers rewrite the marker.
    /// </summary>
    private int metadataRevision, markerRevision;
    /// <summary>
    /// Set by a recorded shutdown with outcome ok, failed or cancelled, or by StopAsync. Once set,
    /// the next marker pass closes the marker as a normal end.
    /// </summary>
    private volatile bool normalEndObserved;

    internal string ConfigurationPath { get; }
    public bool IsEnabled => enabled && Volatile.Read(ref disposed) == 0;

    /// <summary>
    /// The component falls back to "desktop" unless it is one of the three known values, and
    /// versions are normalized through DiagnosticSchema.Version before use.
    /// </summary>
    internal DiagnosticSession(string configurationPath, string appVersion, string component, string fromVersion = "unknown", string toVersion = "unknown", DiagnosticSessionOptions? options = null, bool automaticTechnique = false)
    {
        this.options = options ?? new(); this.automaticTechnique = automaticTechnique; ConfigurationPath = configurationPath;
        this.appVersion = DiagnosticSchema.Version(appVersion); this.component = component is "desktop" or "installer" or "uninstaller" ? component : "desktop";
        this.fromVersion = DiagnosticSchema.Version(fromVersion, true); this.toVersion = DiagnosticSchema.Version(toVersion, true);
        // The client has no timeout of its own; every request is bounded by cancellation tokens
        // instead, mainly the three-second deadline in WorkAsync. A supplied handler is used as
        // given, without these settings.
        client = new HttpClient(this.options.Handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, Credentials = null }) { Timeout = Timeout.InfiniteTimeSpan };
        // Any failure while resolving the directory or reading consent leaves the session disabled
        // instead of throwing from the constructor.
        try
        {
            var baseDirectory = DiagnosticConsent.DirectoryPath(configurationPath);
            directory = automaticTechnique ? Path.Combine(baseDirectory, "automatic") : baseDirectory;
            // Generation and enabled are set before any background work starts.
            RefreshCollectionState();
            // The background task first checkpoints, which persists and creates this session's
            // marker, then runs the periodic loop until disposal.
            if (this.options.BackgroundEnabled)
                _ = Task.Run(async () => { await CheckpointCoreAsync(lifetime.Token).ConfigureAwait(false); await BackgroundAsync().ConfigureAwait(false); });
        }
        catch { enabled = false; }
    }

    internal void Record(string operation, string outcome, TimeSpan? elapsed, long? bytes, string? error, int? nativeCode, string? nativeKind = null, ReadPattern pattern = ReadPattern.Unknown, DiagnosticStages? stages = null)
    {
        // Cheap check without the lock, repeated inside it because consent revocation or Dispose
        // may land in between.
        if (!enabled || Volatile.Read(ref disposed) != 0) return;
        lock (memory)
        {
            if (!enabled || Volatile.Read(ref disposed) != 0) return;
            // The window is opened or rolled to today first, so even a rejected event's loss tally
            // lands in the current day.
            EnsureWindow();
            if (!DiagnosticSchema.IsOperation(operation) || !DiagnosticSchema.IsOutcome(outcome)) { Loss("events", "invalid", 1); return; }
            // The `is` pattern covers all three outcomes. Such a shutdown makes the next marker
            // pass treat the run as ended normally.
            if (operation == "shutdown" && outcome is "ok" or "failed" or "cancelled") normalEndObserved = true;
            // Order matters: the native kind is normalized using the raw code, then the code is
            // normalized against the normalized kind.
            error = DiagnosticSchema.Error(error); nativeKind = DiagnosticSchema.NativeKind(nativeKind, nativeCode); nativeCode = DiagnosticSchema.NativeCode(nativeCode, nativeKind);
            var patternText = DiagnosticSchema.Pattern(pattern);
            var key = (operation, outcome, error, nativeKind, nativeCode, patternText);
            if (!counters.TryGetValue(key, out var counter))
            {
                if (counters.Count >= 64) { Loss("events", "capacity", 1); return; }
                counter = new() { Operation = operation, Outcome = outcome, Error = error, NativeKind = nativeKind, NativeCode = nativeCode, Pattern = patternText };
                counters.Add(key, counter);
            }
            // A counter at MaximumCount stops growing; further hits become "events"/"capacity"
            // losses instead of overflowing.
            if (counter.Count >= DiagnosticSchema.MaximumCount) { Loss("events", "capacity", 1); return; }
            counter.Count++;
            counter.Duration[DiagnosticSchema.Duration(elapsed)]++;
            counter.Size[DiagnosticSchema.Size(bytes)]++;
            var now = options.Timestamp();
            // Stale context is pruned before an incident copies it.
            PruneContext(now);
            // The incident is built before this event joins the context, so its context lists only
            // earlier operations.
            if (DiagnosticSchema.IsIncident(operation, outcome, elapsed)) RecordIncident(operation, outcome, error, nativeKind, nativeCode, patternText, elapsed, bytes, stages, now);
            // Frequent operations never enter the context; the queue keeps only the newest 32
            // entries.
            if (!DiagnosticSchema.IsFrequent(operation)) { context.Enqueue((operation, outcome, now)); while (context.Count > 32) context.Dequeue(); }
        }
    }

    /// <summary>
    /// Keeps one sampled example per counter key and window. A repeat key counts as
    /// "examples"/"sampling", and a fifth distinct key counts as "examples"/"capacity". The context
    /// copy keeps only entries aged from zero up to just under 30 seconds relative to now, and
    /// stores each age as a duration bucket.
    /// </summary>
    private void RecordIncident(string operation, string outcome, string error, string nativeKind, int? nativeCode, string patternText, TimeSpan? elapsed, long? bytes, DiagnosticStages? stages, long now)
    {
        if (incidents.Any(i => i.Operation == operation && i.Outcome == outcome && i.Error == error && i.NativeKind == nativeKind && i.NativeCode == nativeCode && i.Pattern == patternText))
        { Loss("examples", "sampling", 1); return; }
        if (incidents.Count >= 4) { Loss("examples", "capacity", 1); return; }
        incidents.Add(new() { Operation = operation, Outcome = outcome, Error = error, NativeKind = nativeKind, NativeCode = nativeCode, Pattern = patternText, Duration = DiagnosticSchema.Duration(elapsed), Size = DiagnosticSchema.Size(bytes), Stages = stages?.Snapshot() ?? [], Context = context.Where(e => options.Elapsed(e.Timestamp, now) >= TimeSpan.Zero && options.Elapsed(e.Timestamp, now) < TimeSpan.FromSeconds(30)).Select(e => new DiagnosticContext { Operation = e.Operation, Outcome = e.Outcome, Age = DiagnosticSchema.Duration(options.Elapsed(e.Timestamp, now)) }).ToList() });
    }

    /// <summary>
    /// Returns false if any supplied value is not already in normalized form or is outside the
    /// allowed sets, and also on disposal or error. It returns true when nothing changes or the
    /// change is applied. Null arguments keep the current value.
    /// </summary>
    public bool UpdateMetadata(string? fromVersion = null, string? toVersion = null, string? dokany = null, string? dokanySource = null, string? dokanyState = null)
    {
        try
        {
            if (fromVersion is not null && fromVersion != DiagnosticSchema.Version(fromVersion, true) ||
                toVersion is not null && toVersion != DiagnosticSchema.Version(toVersion, true) ||
                dokany is not null && dokany != DiagnosticSchema.Version(dokany, true) ||
                dokanySource is not null && dokanySource is not ("unknown" or "driver-file") ||
                dokanyState is not null && dokanyState is not ("unknown" or "available" or "unavailable" or "restart-required")) return false;
            lock (memory)
            {
                if (Volatile.Read(ref disposed) != 0) return false;
                // Values identical to the current ones return true without sealing, so repeated
                // calls do not split the window.
                if ((fromVersion ?? this.fromVersion) == this.fromVersion && (toVersion ?? this.toVersion) == this.toVersion && (dokany ?? this.dokany) == this.dokany && (dokanySource ?? this.dokanySource) == this.dokanySource && (dokanyState ?? this.dokanyState) == this.dokanyState) return true;
                // The open window is sealed before the fields change, so events already counted
                // stay labelled with the old metadata. The revision bump makes the marker be
                // rewritten.
                SealWindow(); this.fromVersion = fromVersion ?? this.fromVersion; this.toVersion = toVersion ?? this.toVersion; this.dokany = dokany ?? this.dokany; this.dokanySource = dokanySource ?? this.dokanySource; this.dokanyState = dokanyState ?? this.dokanyState; metadataRevision++;
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// The queue is in time order, so pruning stops at the first entry younger than 30 seconds. An
    /// entry with a negative age, stamped after now, is dropped as well.
    /// </summary>
    private void PruneContext(long now) { while (context.Count > 0) { var age = options.Elapsed(context.Peek().Timestamp, now); if (age >= TimeSpan.Zero && age < TimeSpan.FromSeconds(30)) break; context.Dequeue(); } }
    /// <summary>
    /// When revoking, memory is cleared before the consent file is written so no event slips in.
    /// When enabling, the stored value is read back instead of assuming the write took effect.
    /// </summary>
    public void SetEnabled(bool value) { if (automaticTechnique) return; if (!value) ConsentChanged(false); DiagnosticConsent.SetEnabled(ConfigurationPath, value); if (value) ConsentChanged(DiagnosticConsent.IsEnabled(ConfigurationPath)); }
    internal void ConsentChanged(bool value)
    {
        if (automaticTechnique) return;
        if (!value)
        {
            // Flags drop first so Record stops accepting events, then any upload is aborted, then
            // buffered data is discarded.
            locallyRevoked = true; enabled = false; CancelTransport();
            lock (memory) ClearMemory();
        }
        else
        {
            locallyRevoked = false; RefreshCollectionState();
            // Re-enabling starts a checkpoint in the background so a marker and queue maintenance
            // happen without waiting for the next tick.
            if (options.BackgroundEnabled && Volatile.Read(ref disposed) == 0) _ = Task.Run(() => CheckpointCoreAsync(lifetime.Token));
        }
    }
    /// <summary>
    /// Done under the memory lock so SendOneAsync reads either the cancelled source or its
    /// replacement, never one caught mid-swap.
    /// </summary>
    internal void CancelTransport()
    {
        lock (memory)
        {
            try { transport.Cancel(); }
            catch { }
            transport = new CancellationTokenSource();
        }
    }
    /// <summary>
    /// An explicit flush lets an uninstaller use its once-per-day final send; a tick never does.
    /// </summary>
    public Task FlushAsync(CancellationToken cancellationToken = default) => Task.Run(() => WorkAsync(true, cancellationToken));
    internal Task TickAsync() => Task.Run(() => WorkAsync(false, default));
    public async Task CheckpointAsync(TimeSpan budget)
    {
        try
        {
            // The budget is clamped to 0–500 ms, and zero or negative returns at once. The wait
            // ends at the deadline even if Persist is still running in the background task.
            var milliseconds = Math.Clamp(budget.TotalMilliseconds, 0, 500);
            if (milliseconds <= 0) return;
            using var deadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(milliseconds));
            await Task.Run(() => CheckpointCoreAsync(deadline.Token)).WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch { }
    }
    /// <summary>
    /// Persists memory to disk without sending. The token only bounds the wait for the worker,
    /// because Persist itself is not cancellable.
    /// </summary>
    private async Task CheckpointCoreAsync(CancellationToken cancellationToken)
    {
        var acquired = false;
        try
        {
            await worker.WaitAsync(cancellationToken).ConfigureAwait(false);
            acquired = true;
            // Acquisition may succeed just as the deadline fires; checking again avoids starting
            // disk work after the caller gave up.
            if (cancellationToken.IsCancellationRequested) return;
            RefreshCollectionState();
            Persist();
        }
        catch { }
        finally { if (acquired) worker.Release(); }
    }
    public async Task StopAsync(TimeSpan budget)
    {
        // Marked before flushing so the flush and the final dispose pass close the marker as a
        // normal end.
        normalEndObserved = true;
        try
        {
            // The flush gets at most three seconds. Whether it finishes or fails, Dispose always
            // runs afterward.
            var milliseconds = Math.Clamp(budget.TotalMilliseconds, 0, 3_000);
            using var deadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(milliseconds));
            if (milliseconds > 0) await FlushAsync(deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch { }
        finally { Dispose(); }
    }
    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try { lifetime.Cancel(); } catch { }
        CancelTransport();
        // The final persist runs in the background and waits up to three seconds for the worker.
        // If the wait fails, nothing more is written, but the HTTP client is still disposed.
        _ = Task.Run(async () =>
        {
            // CloseMarker(true) writes a normal-end marker and deletes its file, so later runs do
            // not report this session as unconfirmed.
            try { if (await worker.WaitAsync(3_000).ConfigureAwait(false)) try { RefreshCollectionState(); Persist(); CloseMarker(true); } finally { worker.Release(); } }
            catch { }
            finally { client.Dispose(); }
        });
    }

    private async Task BackgroundAsync()
    {
        try
        {
            // Ticks until the lifetime token is cancelled; any exception ends the loop quietly.
            using var timer = new PeriodicTimer(options.Interval);
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false)) await WorkAsync(false, lifetime.Token).ConfigureAwait(false);
        }
        catch { }
    }

    private async Task WorkAsync(bool explicitFlush, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref disposed) != 0) return;
        // One three-second deadline, linked with the caller's token and the session lifetime,
        // covers waiting for the worker and the upload.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        var acquired = false;
        try
        {
            await worker.WaitAsync(deadline.Token).ConfigureAwait(false);
            acquired = true;
            RefreshCollectionState();
            // If consent is gone, stored data is purged instead of persisted.
            if (!enabled) { PurgeWithdrawn(); return; }
            Persist();
            // Persist cannot be cancelled, so the deadline and consent are checked again before
            // trying an upload.
            if (!options.CanSend() || !enabled || deadline.IsCancellationRequested) return;
            await SendOneAsync(explicitFlush, deadline.Token).ConfigureAwait(false);
        }
        catch { }
        finally { if (acquired) worker.Release(); }
    }

    private CollectionState ReadCollectionState()
    {
        if (automaticTechnique) return new(true, "automatic-v2");
        var state = DiagnosticConsent.Read(directory);
        return new(state.Enabled, state.Generation);
    }
    private void RefreshCollectionState()
    {
        var state = ReadCollectionState();
        lock (memory)
        {
            // A revoked consent or a new generation discards everything buffered, so counts never
            // carry across generations.
            if (!state.Active || state.Epoch != generation) { ClearMemory(); generation = state.Epoch; }
            // Local revocation overrides stored consent until ConsentChanged(true) clears it,
            // except in automatic mode.
            enabled = state.Active && (automaticTechnique || !locallyRevoked);
        }
    }
    /// <summary>
    /// Setting windowDay to null lets the next Record open a fresh window for the current day.
    /// </summary>
    private void ClearMemory() { counters.Clear(); incidents.Clear(); context.Clear(); losses.Clear(); windows.Clear(); windowDay = null; }
    private void EnsureWindow()
    {
        var day = options.UtcNow().UtcDateTime.Date;
        // An event arriving after UTC midnight seals the previous day's window before a new one
        // opens, so each batch covers one UTC day.
        if (windowDay is not null && day != windowDate) SealWindow();
        if (windowDay is null) { windowDate = day; windowDay = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    }
    /// <summary>
    /// Zero or negative counts are ignored. EnsureWindow makes sure a tally recorded after a seal
    /// lands in a freshly opened window.
    /// </summary>
    private void Loss(string unit, string reason, int count) { if (count <= 0) return; EnsureWindow(); AddLoss(losses, unit, reason, count); }
    private static void AddLoss(List<DiagnosticLoss> target, string unit, string reason, int count)
    {
        var loss = target.FirstOrDefault(l => l.Unit == unit && l.Reason == reason);
        // Tallies merge by unit and reason and saturate at MaximumCount; the long addition keeps
        // the sum from wrapping before the clamp.
        if (loss is null) target.Add(new() { Unit = unit, Reason = reason, Count = Math.Min(DiagnosticSchema.MaximumCount, count) });
        else loss.Count = (int)Math.Min(DiagnosticSchema.MaximumCount, (long)loss.Count + count);
    }
    private DiagnosticBatch? CaptureWindow()
    {
        // An empty window produces no batch but is still closed.
        if (counters.Count == 0 && incidents.Count == 0 && losses.Count == 0) { windowDay = null; return null; }
        // The batch takes the metadata current at capture time; UpdateMetadata seals before
        // changing it, so the labels match the events.
        var batch = NewBatch(windowDay!);
        batch.Counters = counters.Values.ToList(); batch.Incidents = incidents.ToList(); batch.Losses = losses.ToList();
        counters.Clear(); incidents.Clear(); losses.Clear(); windowDay = null;
        return batch;
    }
    private void SealWindow()
    {
        // Context is cleared too, so incidents in the next window do not cite operations from the
        // sealed one.
        var batch = CaptureWindow(); context.Clear();
        if (batch is not null) windows.Enqueue(batch);
        // With nine sealed windows the oldest is dropped. Its counter totals and incident count
        // are re-added as "capacity" losses to the open window, and its own loss tallies are
        // carried over there.
        while (windows.Count > 8)
        {
            var dropped = windows.Dequeue();
            Loss("events", "capacity", dropped.Counters.Sum(c => c.Count));
            Loss("examples", "capacity", dropped.Incidents.Count);
            foreach (var item in dropped.Losses) AddLoss(losses, item.Unit, item.Reason, item.Count);
        }
    }
    /// <summary>
    /// Order of steps: take queue.lock, recheck consent under the lock, handle markers, trim the
    /// queue, take a snapshot of memory, write batches, trim again. It returns false only when the
    /// lock or the automatic directory check fails.
    /// </summary>
    private bool Persist(int lockBudgetMilliseconds = 250)
    {
        // When disabled, the marker closes as a normal end and stored data is purged; that counts
        // as success.
        if (!enabled) { CloseMarker(true); PurgeWithdrawn(); return true; }
        // In automatic mode nothing is written unless DiagnosticConsent.SafeDirectory accepts the
        // parent directory.
        if (automaticTechnique && !DiagnosticConsent.SafeDirectory(Path.GetDirectoryName(directory), true)) return false;
        using var queueLock = DiagnosticConsent.Acquire(directory, "queue.lock", lockBudgetMilliseconds);
        if (queueLock is null) return false;
        var state = ReadCollectionState();
        // Consent changed since the last refresh: memory is refreshed (and so cleared) and nothing
        // is written under the old generation.
        if (!state.Active || state.Epoch != generation || (!automaticTechnique && locallyRevoked)) { RefreshCollectionState(); return true; }
        MaintainMarkers(state.Epoch); TrimQueue(state.Epoch);
        List<DiagnosticBatch> pending;
        lock (memory)
        {
            if (!enabled) return true;
            // Pending batches are the sealed windows oldest first, then the current window.
            var current = CaptureWindow(); pending = windows.ToList(); windows.Clear();
            if (current is not null) pending.Add(current);
        }
        foreach (var batch in pending) PersistWindow(batch, state.Epoch);
        // The second trim enforces the byte cap after the new files were added.
        TrimQueue(state.Epoch);
        return true;
    }
    /// <summary>
    /// Writes one window as one or more files. Items are added one at a time and the batch
    /// re-serialized; when it passes MaximumBatchBytes, the batch without the last item is written
    /// and a new one starts with it. Loss tallies go only into the first file, and an item too big
    /// for a batch alone ends up counted as a "batches"/"capacity" loss.
    /// </summary>
    private void PersistWindow(DiagnosticBatch window, string epoch)
    {
        var today = options.UtcNow().UtcDateTime.Date;
        // Only days from six days ago through today are kept; older or future windows become
        // "expired" losses in memory.
        if (!DateTime.TryParseExact(window.Day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var windowDate) || windowDate > today || windowDate < today.AddDays(-6))
        { lock (memory) Loss("events", "expired", window.Counters.Sum(c => c.Count)); lock (memory) Loss("examples", "expired", window.Incidents.Count); return; }
        var counters = window.Counters; var incidents = window.Incidents; var current = EmptyLike(window); current.Losses = window.Losses;
        foreach (var item in counters)
        {
            current.Counters.Add(item);
            if (JsonSerializer.SerializeToUtf8Bytes(current, DiagnosticSchema.Json).Length > DiagnosticSchema.MaximumBatchBytes) { current.Counters.RemoveAt(current.Counters.Count - 1); WriteBatch(current, epoch); current = EmptyLike(window); current.Counters.Add(item); }
        }
        foreach (var item in incidents)
        {
            current.Incidents.Add(item);
            if (JsonSerializer.SerializeToUtf8Bytes(current, DiagnosticSchema.Json).Length > DiagnosticSchema.MaximumBatchBytes) { current.Incidents.RemoveAt(current.Incidents.Count - 1); WriteBatch(current, epoch); current = EmptyLike(window); current.Incidents.Add(item); }
        }
        WriteBatch(current, epoch);
    }
    /// <summary>
    /// Copies the metadata and day of a batch but leaves its counters, incidents and losses empty.
    /// </summary>
    private static DiagnosticBatch EmptyLike(DiagnosticBatch source) => new()
    { AppVersion = source.AppVersion, Component = source.Component, FromVersion = source.FromVersion, ToVersion = source.ToVersion, Dokany = source.Dokany, DokanySource = source.DokanySource, DokanyState = source.DokanyState, Windows = source.Windows, Day = source.Day };
    private DiagnosticBatch NewBatch(string? day = null)
    {
        lock (memory)
        {
            // The Windows label is windows11 from build 22000, windows10 from version 10.0, and
            // windows otherwise.
            return new() { AppVersion = appVersion, Component = component, FromVersion = fromVersion, ToVersion = toVersion, Dokany = dokany, DokanySource = dokanySource, DokanyState = dokanyState, Windows = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22_000) ? "windows11" : OperatingSystem.IsWindowsVersionAtLeast(10, 0) ? "windows10" : "windows", Day = day ?? options.UtcNow().UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) };
        }
    }
    private void WriteBatch(DiagnosticBatch batch, string epoch)
    {
        // A batch with no counters, incidents or losses creates no file.
        if (batch.Counters.Count == 0 && batch.Incidents.Count == 0 && batch.Losses.Count == 0) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(batch, DiagnosticSchema.Json);
        if (bytes.Length > DiagnosticSchema.MaximumBatchBytes) { lock (memory) Loss("batches", "capacity", 1); return; }
        try
        {
            // Folding into an existing unsent file is tried first, to keep the file count low;
            // otherwise a new file named generation.BatchId.json is written.
            if (TryMergeUnattempted(batch, epoch)) return;
            DiagnosticConsent.AtomicWrite(Path.Combine(directory, epoch + "." + batch.BatchId + ".json"), bytes);
        }
        catch { lock (memory) Loss("batches", "persistence", 1); }
    }
    /// <summary>
    /// Looks for a not-yet-attempted file of this generation, newest first, with identical metadata
    /// and day and room for the incoming incidents within four. It refuses a file if the merge
    /// would need a 65th counter, push a counter past MaximumCount, or exceed MaximumBatchBytes,
    /// and then tries the next file. Returns true only after a merged file was written.
    /// </summary>
    private bool TryMergeUnattempted(DiagnosticBatch incoming, string epoch)
    {
        // Files with ".a." in their name are in flight to the server, so they are never changed.
        foreach (var path in Directory.EnumerateFiles(directory, epoch + ".*.json").Where(p => !Path.GetFileName(p).Contains(".a.", StringComparison.Ordinal)).OrderByDescending(File.GetLastWriteTimeUtc))
        {
            var existing = DiagnosticValidation.Read(path, options.UtcNow().UtcDateTime.Date, false);
            if (existing is null || existing.AppVersion != incoming.AppVersion || existing.Component != incoming.Component || existing.Windows != incoming.Windows || existing.Dokany != incoming.Dokany || existing.DokanySource != incoming.DokanySource || existing.DokanyState != incoming.DokanyState || existing.FromVersion != incoming.FromVersion || existing.ToVersion != incoming.ToVersion || existing.Day != incoming.Day || existing.Incidents.Count + incoming.Incidents.Count > 4) continue;
            var merged = true;
            foreach (var next in incoming.Counters)
            {
                var current = existing.Counters.FirstOrDefault(c => c.Operation == next.Operation && c.Outcome == next.Outcome && c.Error == next.Error && c.NativeKind == next.NativeKind && c.NativeCode == next.NativeCode && c.Pattern == next.Pattern);
                if (current is null) { if (existing.Counters.Count >= 64) { merged = false; break; } existing.Counters.Add(next); continue; }
                if ((long)current.Count + next.Count > DiagnosticSchema.MaximumCount) { merged = false; break; }
                current.Count += next.Count;
                for (var i = 0; i < current.Duration.Length; i++) current.Duration[i] += next.Duration[i];
                for (var i = 0; i < current.Size.Length; i++) current.Size[i] += next.Size[i];
            }
            if (!merged) continue;
            foreach (var item in incoming.Losses) AddLoss(existing.Losses, item.Unit, item.Reason, item.Count);
            existing.Incidents.AddRange(incoming.Incidents);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(existing, DiagnosticSchema.Json);
            if (bytes.Length <= DiagnosticSchema.MaximumBatchBytes) { DiagnosticConsent.AtomicWrite(path, bytes); return true; }
        }
        return false;
    }

    /// <summary>
    /// Deletes temporary files, then every JSON batch that has the wrong generation prefix, is
    /// oversized, is a reparse point, fails to parse, or is dated in the future, counting each as
    /// an "invalid" loss. Batches older than six days count as "expired". Then it deletes the
    /// remaining files in order until the queue fits MaximumQueueBytes.
    /// </summary>
    private void TrimQueue(string epoch)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*.tmp")) try { File.Delete(file); } catch { }
        var files = Directory.EnumerateFiles(directory, "*.json").Select(p => new FileInfo(p)).ToList();
        // The total counts a fixed 256 bytes plus all batch and session files against the cap.
        long total = 256 + files.Sum(f => f.Length) + Directory.EnumerateFiles(directory, "*.session").Sum(p => new FileInfo(p).Length);
        var today = options.UtcNow().UtcDateTime.Date; var retained = new List<(FileInfo File, DiagnosticBatch? Parsed)>();
        foreach (var file in files)
        {
            var invalid = !file.Name.StartsWith(epoch + ".", StringComparison.Ordinal) || file.Length > DiagnosticSchema.MaximumBatchBytes || DiagnosticConsent.IsReparse(file.FullName);
            var reason = "invalid";
            DiagnosticBatch? parsed = null;
            if (!invalid)
            {
                try
                {
                    parsed = DiagnosticValidation.Read(file.FullName, today, true);
                    invalid = parsed is null;
                    if (parsed is not null && string.CompareOrdinal(parsed.Day, today.AddDays(-6).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) < 0) { invalid = true; reason = "expired"; }
                    if (parsed is not null && string.CompareOrdinal(parsed.Day, today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) > 0) invalid = true;
                }
                catch { invalid = true; }
            }
            // Losses are added under the memory lock because TrimQueue runs outside it. A file
            // whose deletion fails stays counted in the total.
            if (invalid) { try { File.Delete(file.FullName); total -= file.Length; lock (memory) Loss("batches", reason, 1); } catch { } continue; }
            retained.Add((file, parsed));
        }
        // Unimportant batches sort first (false before true), oldest first within each group. With
        // a cap one file over, the oldest routine batch goes before any failure batch.
        foreach (var entry in retained.OrderBy(e => Important(e.Parsed!)).ThenBy(e => e.File.LastWriteTimeUtc))
        {
            if (total <= DiagnosticSchema.MaximumQueueBytes) break;
            try { File.Delete(entry.File.FullName); total -= entry.File.Length; lock (memory) Loss("batches", "capacity", 1); } catch { }
        }
    }
    /// <summary>
    /// A batch is important if it holds an incident, or a counter with a failure outcome or an
    /// error other than none or cancelled, from any operation except the diagnostics upload itself.
    /// </summary>
    private static bool Important(DiagnosticBatch batch) => batch.Incidents.Any(i => i.Operation != "diagnostics-send") || batch.Counters.Any(c => c.Operation != "diagnostics-send" && (c.Outcome is "failed" or "timeout" or "abnormal" or "incomplete" or "unconfirmed" || c.Error is not ("none" or "cancelled")));

    /// <summary>
    /// Closes a marker from another generation, then scans the other marker files. Those of other
    /// generations or reparse points are deleted. A valid marker without a normal end is reported
    /// as an "unconfirmed" shutdown batch dated today and then deleted. Finally it creates or
    /// refreshes this session's own marker.
    /// </summary>
    private void MaintainMarkers(string epoch)
    {
        if (marker is not null && markerGeneration != epoch) CloseMarker(true);
        var today = options.UtcNow().UtcDateTime.Date;
        foreach (var path in Directory.EnumerateFiles(directory, "*.session"))
        {
            if (path == markerPath) continue;
            if (!Path.GetFileName(path).StartsWith(epoch + ".", StringComparison.Ordinal))
            {
                try { File.Delete(path); } catch { }
                continue;
            }
            try
            {
                if (DiagnosticConsent.IsReparse(path)) { File.Delete(path); continue; }
                // The open asks for read-write access while sharing only deletion, so a marker
                // still held open by a live session fails with an IOException and is left alone.
                using var stored = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete);
                var length = stored.Length;
                if (length > 0 && length <= 1_024)
                {
                    var buffer = new byte[(int)stored.Length]; stored.ReadExactly(buffer);
                    var value = JsonSerializer.Deserialize<DiagnosticSessionMarker>(buffer, DiagnosticSchema.Json);
                    // The unconfirmed shutdown is written as a batch with one counter and one
                    // incident, using the crashed session's metadata and today's date.
                    if (value is not null && !value.NormalEnd && ValidMarker(value, today)) WriteBatch(new() { AppVersion = value.AppVersion, Component = value.Component, Windows = value.Windows, Dokany = value.Dokany, DokanySource = value.DokanySource, DokanyState = value.DokanyState, FromVersion = value.FromVersion, ToVersion = value.ToVersion, Day = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), Counters = [new DiagnosticCounter { Operation = "shutdown", Outcome = "unconfirmed", Count = 1, Duration = [0, 0, 0, 0, 0, 0, 0, 0, 1], Size = [0,0,0,0,0,0,0,1] }], Incidents = [new DiagnosticIncident { Operation = "shutdown", Outcome = "unconfirmed" }] }, epoch);
                }
                File.Delete(path);
            }
            catch (IOException) { } catch { try { File.Delete(path); } catch { } }
        }
        // After a normal end was seen, the marker is finalized and no new one is created.
        if (normalEndObserved) { CloseMarker(true); return; }
        var day = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // An open marker is rewritten only when the day or the metadata revision changed.
        if (marker is not null) { if (markerDay != day || markerRevision != Volatile.Read(ref metadataRevision)) WriteMarker(day, false); return; }
        // No new marker is created while sixteen or more marker files exist.
        if (Directory.EnumerateFiles(directory, "*.session").Take(16).Count() >= 16) return;
        var candidate = Path.Combine(directory, epoch + "." + Guid.NewGuid().ToString("N") + ".session");
        // CreateNew with a random name never reuses an existing file; if creation or the first
        // write fails, the handle is released without deleting anything.
        try { marker = new FileStream(candidate, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete); markerPath = candidate; markerGeneration = epoch; WriteMarker(day, false); }
        catch { CloseMarker(true); }
    }
    /// <summary>
    /// Accepts schema 2 with the known enum values, versions already in normalized form, and a day
    /// from six days ago through today.
    /// </summary>
    private static bool ValidMarker(DiagnosticSessionMarker value, DateTime today) => value is { Schema: 2, AppVersion: var version, Component: "desktop" or "installer" or "uninstaller", Windows: "windows" or "windows10" or "windows11", Dokany: var dokany, DokanySource: "unknown" or "driver-file", DokanyState: "unknown" or "available" or "unavailable" or "restart-required", FromVersion: var fromVersion, ToVersion: var toVersion, Day: var day } && version == DiagnosticSchema.Version(version) && dokany == DiagnosticSchema.Version(dokany, true) && fromVersion == DiagnosticSchema.Version(fromVersion, true) && toVersion == DiagnosticSchema.Version(toVersion, true) && DateTime.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDay) && parsedDay <= today && parsedDay >= today.AddDays(-6);
    private void WriteMarker(string day, bool normalEnd)
    {
        if (marker is null) return;
        DiagnosticBatch batch; int revision;
        // Metadata and revision are read together under the lock, so the recorded revision matches
        // the written fields.
        lock (memory) { batch = NewBatch(); revision = metadataRevision; }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new DiagnosticSessionMarker { Schema = 2, AppVersion = batch.AppVersion, Component = batch.Component, Windows = batch.Windows, Dokany = batch.Dokany, DokanySource = batch.DokanySource, DokanyState = batch.DokanyState, FromVersion = batch.FromVersion, ToVersion = batch.ToVersion, Day = day, NormalEnd = normalEnd }, DiagnosticSchema.Json);
        // Overwritten from the start, truncated to the new length, and flushed to disk so a crash
        // right after still leaves a readable marker.
        marker.Position = 0; marker.Write(bytes); marker.SetLength(bytes.Length); marker.Flush(true); markerDay = day; markerRevision = revision;
    }
    /// <summary>
    /// With normalEnd, a final normal-end marker is written and the file deleted. Otherwise the
    /// handle closes and the file stays for a later run to report.
    /// </summary>
    private void CloseMarker(bool normalEnd)
    {
        if (marker is null) return;
        var path = markerPath;
        try { if (normalEnd) WriteMarker(options.UtcNow().UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), true); } catch { }
        try { marker.Dispose(); } catch { }
        marker = null; markerPath = null; markerGeneration = ""; markerDay = "";
        if (normalEnd && path is not null) try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// send.lock is taken without waiting, so at most one process uploads at a time. A file is
    /// chosen and renamed under queue.lock, the attempt is logged, and then one POST runs outside
    /// the queue lock.
    /// </summary>
    private async Task SendOneAsync(bool explicitFlush, CancellationToken cancellationToken)
    {
        using var sendLock = DiagnosticConsent.Acquire(directory, "send.lock", 0);
        if (sendLock is null) return;
        var today = options.UtcNow().UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); string? file = null; string? attemptId = null; byte[]? serialized = null;
        using (var queueLock = DiagnosticConsent.Acquire(directory, "queue.lock", 250))
        {
            if (queueLock is null || !CollectionStillActive()) return;
            TrimQueue(generation);
            var attemptPath = Path.Combine(directory, "attempt.state");
            var state = ReadAttempt(attemptPath, today);
            var final = explicitFlush && component == "uninstaller";
            // Sending stops after four attempts in a UTC day. An ordinary send also needs six
            // hours since the last attempt. An uninstaller's explicit flush skips the six-hour gap
            // but gets only one final attempt per day.
            if (state.Day == today && state.Count >= 4 || (final && state.FinalAttemptDay == today) || !final && options.UtcNow() - state.LastUtc < TimeSpan.FromHours(6)) return;
            var candidates = Directory.EnumerateFiles(directory, generation + ".*.json").Select(p => (Path: p, Parsed: DiagnosticValidation.Read(p, options.UtcNow().UtcDateTime.Date, false))).Where(e => e.Parsed is not null);
            // A final send considers only today's batches from this exact component and version
            // set.
            if (final) candidates = candidates.Where(e => e.Parsed!.Component == component && e.Parsed.AppVersion == appVersion && e.Parsed.FromVersion == fromVersion && e.Parsed.ToVersion == toVersion && e.Parsed.Day == today);
            // A final send prefers unattempted files, then the newest, then important ones. An
            // ordinary send takes important files first and the oldest among them.
            var ordered = (final ? candidates.OrderBy(e => Path.GetFileName(e.Path).Contains(".a.", StringComparison.Ordinal)).ThenByDescending(e => File.GetLastWriteTimeUtc(e.Path)).ThenByDescending(e => Important(e.Parsed!))
                : candidates.OrderByDescending(e => Important(e.Parsed!)).ThenBy(e => File.GetLastWriteTimeUtc(e.Path)))
                .FirstOrDefault();
            // With no candidate, FirstOrDefault yields a default tuple whose Path is null.
            file = ordered.Path;
            if (file is null) return;
            var parsed = DiagnosticValidation.Read(file, options.UtcNow().UtcDateTime.Date, false);
            if (parsed is null) return;
            attemptId = parsed.BatchId;
            // Renaming to a ".a." name marks the batch as in flight, keeping merges away from it;
            // it keeps the generation prefix, so a later pass can retry it.
            if (!Path.GetFileName(file).Contains(".a.", StringComparison.Ordinal))
            {
                var attemptFile = Path.Combine(directory, generation + ".a." + attemptId + ".json");
                File.Move(file, attemptFile);
                file = attemptFile;
            }
            serialized = File.ReadAllBytes(file);
            // The attempt is recorded before the request, so a send that fails or never returns
            // still uses up the daily budget.
            DiagnosticConsent.AtomicWrite(attemptPath, JsonSerializer.SerializeToUtf8Bytes(new AttemptState { Day = today, Count = state.Day == today ? state.Count + 1 : 1, LastUtc = options.UtcNow(), FinalAttemptDay = final ? today : state.FinalAttemptDay }));
        }
        CancellationToken token;
        lock (memory) token = transport.Token;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, token);
        // The watcher polls consent and CanSend every 100 ms and cancels the request if either
        // fails.
        var watcher = WatchCollectionAsync(linked);
        var observed = false; var stopwatch = 0L;
        // These defaults stand if no response arrives, such as a connection failure recorded as
        // failed/network.
        var outcome = "failed"; var error = "network"; var nativeKind = "none"; int? nativeCode = null;
        Exception? failure = null;
        try
        {
            if (!CollectionStillActive() || !options.CanSend()) return;
            using var request = new HttpRequestMessage(HttpMethod.Post, options.Endpoint) { Content = new ByteArrayContent(serialized) };
            request.Headers.UserAgent.Add(new("Sysatia-Diagnostics", "1.0"));
            request.Content.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
            // Only requests that actually start are recorded.
            observed = true; stopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).WaitAsync(linked.Token).ConfigureAwait(false);
            nativeKind = "http"; nativeCode = (int)response.StatusCode;
            // A 200 stays "invalid-data" until the body is accepted. For example, 403 gives
            // failed/access and 504 gives timeout/timeout.
            error = nativeCode switch { 200 => "invalid-data", 401 or 403 => "access", 408 or 504 => "timeout", _ => "native" };
            if (error == "timeout") outcome = "timeout";
            // The body is read only when it is declared at most 1024 bytes or has no length.
            if (response.StatusCode == System.Net.HttpStatusCode.OK && (response.Content.Headers.ContentLength is null or <= 1024))
            {
                await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
                // One spare byte shows whether the body is longer than 1024 bytes, which then
                // fails the check below.
                var buffer = new byte[1025]; var total = 0;
                while (total < buffer.Length) { var read = await stream.ReadAsync(buffer.AsMemory(total), linked.Token).AsTask().WaitAsync(linked.Token).ConfigureAwait(false); if (read == 0) break; total += read; }
                // Success requires DiagnosticValidation.Accepted to approve the body for this
                // batch id.
                if (total <= 1024 && DiagnosticValidation.Accepted(buffer.AsSpan(0, total), attemptId!))
                {
                    outcome = "ok"; error = "none";
                    using var queueLock = DiagnosticConsent.Acquire(directory, "queue.lock", 250);
                    // The file is deleted only if consent is still active; otherwise it stays for
                    // purge to remove.
                    if (queueLock is not null && CollectionStillActive()) File.Delete(file);
                }
            }
        }
        catch (OperationCanceledException) { outcome = "cancelled"; error = "cancelled"; throw; }
        catch (Exception exception) { failure = exception; }
        finally
        {
            // The upload records itself as a diagnostics-send event, which is why Important
            // ignores that operation.
            if (observed) Record("diagnostics-send", outcome, System.Diagnostics.Stopwatch.GetElapsedTime(stopwatch), null, error, nativeCode, nativeKind);
            // Stops the watcher before awaiting it.
            linked.Cancel();
            try { await watcher.ConfigureAwait(false); } catch { }
        }
        // Other failures are rethrown only after being recorded; WorkAsync swallows them.
        if (failure is not null) throw failure;
    }

    /// <summary>
    /// Reads the consent state from disk on every call, so a change made by another process is
    /// noticed.
    /// </summary>
    private bool CollectionStillActive()
    {
        var state = ReadCollectionState();
        return enabled && (automaticTechnique || !locallyRevoked) && state.Active && state.Epoch == generation;
    }
    private static AttemptState ReadAttempt(string path, string today)
    {
        // No state file means no attempts yet.
        if (!File.Exists(path)) return new();
        // An unreadable, oversized or reparse-point state file counts as four tries today, which
        // blocks sending until the next day: it is rewritten as such where it can be, so that the
        // next day reads it afresh.
        try { if (DiagnosticConsent.IsReparse(path) || new FileInfo(path).Length > 256) throw new InvalidDataException(); return JsonSerializer.Deserialize<AttemptState>(File.ReadAllBytes(path)) ?? throw new InvalidDataException(); }
        catch
        {
            var blocked = new AttemptState { Day = today, Count = 4 };
            try { DiagnosticConsent.AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(blocked)); } catch { }
            return blocked;
        }
    }
    /// <summary>
    /// Takes queue.lock without waiting and re-reads consent under it before purging, so a
    /// re-enable that happened meanwhile is not undone.
    /// </summary>
    private void PurgeWithdrawn()
    {
        if (automaticTechnique) return;
        if (!Directory.Exists(directory)) return;
        using var queueLock = DiagnosticConsent.Acquire(directory, "queue.lock", 0);
        if (queueLock is null) return;
        if (!DiagnosticConsent.Read(directory).Enabled) DiagnosticConsent.Purge(directory);
    }
    /// <summary>
    /// Returns when the source is cancelled, whether by the caller, the transport, the send
    /// finishing, or this watcher itself.
    /// </summary>
    private async Task WatchCollectionAsync(CancellationTokenSource source)
    {
        try
        {
            while (!source.IsCancellationRequested)
            {
                await Task.Delay(100, source.Token).ConfigureAwait(false);
                if (!CollectionStillActive() || !options.CanSend()) { source.Cancel(); return; }
            }
        }
        catch { }
    }
}
