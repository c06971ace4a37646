/*
 * Runs a TCP file server. Accepted connections go into a pending table that is capped in total and
 * per source address. Each connection's requests run through a LiveSession that wraps an
 * IRequestSession. Ordinary requests are charged in bytes against a global budget and a per-peer
 * budget. Session capacity is enforced by retiring idle sessions, and a newly selected session can
 * replace an older generation named by its token. A once-per-second loop re-checks each peer's
 * authorization and releases revoked handles. The shared session state is guarded by the
 * `operations` lock, and the pending table by the `admission` lock.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Sysatia.Diagnostics;

namespace Sysatia.Core;

public sealed partial class FileServer : IAsyncDisposable
{
    /// <summary>
    /// The constructor picks the authorization predicate and the session factory. Only the
    /// root-based constructor sets legacyRoot, which Start then checks for existence.
    /// </summary>
    private readonly X509Certificate2 identity; private readonly Func<string, bool> authorized; private readonly Func<string, IRequestSession> session; private readonly string? legacyRoot;
    /// <summary>
    /// This is the floor for every request charge, and both byte budgets must be at least this
    /// large.
    /// </summary>
    private const long MinimumRequestCharge = 65_536;
    /// <summary>
    /// Holds the bytes charged by in-flight ordinary requests, read and written under `operations`.
    /// ProcessRequest's finally subtracts them.
    /// </summary>
    private long retainedRequestBytes;
    internal static Action<string>? BeforeNamespaceWaitForTest;
    internal Action<string>? AfterNamespaceAcquiredForTest;
    internal Action? AfterPreviousRetiredForTest;
    internal Action? AfterAdmissionsStoppedForTest;
    private TcpListener? listener; private Task? acceptLoop, authorizationLoop;
    /// <summary>
    /// activityOrder is a counter under `operations`, and each finished request stamps its next
    /// value into LastUse, so idle order does not depend on wall-clock time.
    /// </summary>
    private int nextClient, disposed; private long activityOrder;
    private readonly CancellationTokenSource stop = new();
    private readonly ConcurrentDictionary<int, TcpClient> clients = new();
    private readonly ConcurrentDictionary<int, Task> tasks = new();
    private readonly object admission = new();
    /// <summary>
    /// Maps each accepted client id to its source address for the eviction policy in Accept. It is
    /// only touched under `admission`.
    /// </summary>
    private readonly Dictionary<int, System.Net.IPAddress> pending = [];
    private readonly SemaphoreSlim admissionWork = new(32, 32);
    /// <summary>
    /// Holds per-connection state. Actor serialises use of Files, Writer serialises outgoing
    /// frames, and QueueStop is linked to server shutdown so cancelling either one aborts queued
    /// waits.
    /// </summary>
    private sealed class LiveSession(string peer, IRequestSession files, TcpClient client, CancellationToken serverStop)
    {
        /// <summary>
        /// SweepPending is a 0/1 flag changed with Interlocked. WorkCount counts in-flight
        /// requests, and OrdinaryWork and ControlWork are per-kind credits decremented when a
        /// request finishes or its response starts sending.
        /// </summary>
        public int SweepPending, WorkCount, OrdinaryWork, ControlWork;
        public string Peer { get; } = peer;
        public IRequestSession Files { get; } = files;
        public TcpClient Client { get; } = client;
        public SemaphoreSlim Actor { get; } = new(1, 1);
        public CancellationTokenSource QueueStop { get; } = CancellationTokenSource.CreateLinkedTokenSource(serverStop);
        public Guid Token { get; } = Guid.NewGuid();
        public Guid? ShareId { get; set; }
        public bool Retired { get; set; }
        /// <summary>
        /// A ReplacementOnly session may only run a select that replaces an existing generation.
        /// ReservedPredecessor and ReplacementBy link the two sessions while that select is in
        /// progress.
        /// </summary>
        public bool ReplacementOnly { get; set; }
        public LiveSession? ReplacementBy { get; set; }
        public LiveSession? ReservedPredecessor { get; set; }
        public Task<bool>? Retirement { get; set; }
        public bool Busy => WorkCount != 0;
        /// <summary>
        /// Completes once a retired session has no work left. Continuations run asynchronously, so
        /// the retirement task does not resume inside the `operations` lock that completes it.
        /// </summary>
        public TaskCompletionSource Drained { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public SemaphoreSlim Writer { get; } = new(1, 1);
        public long LastUse { get; set; }
    }
    private readonly object operations = new();
    private readonly long requestBudgetBytes = 64L * 1024 * 1024, peerRequestBudgetBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Retained bytes per peer, keyed case-insensitively like every other peer comparison here. An
    /// entry is removed when it drops to zero.
    /// </summary>
    private readonly Dictionary<string, long> retainedPeerBytes = new(StringComparer.OrdinalIgnoreCase);
    private readonly TimeSpan namespaceWaitLimit = TimeSpan.FromSeconds(10);
    private readonly int ordinaryLimit = 32, peerLimit = 28;
    /// <summary>
    /// selectedSessions indexes sessions by token after a successful select. activeSessions holds
    /// every session until its retirement finishes.
    /// </summary>
    private readonly Dictionary<Guid, LiveSession> selectedSessions = [];
    private readonly HashSet<LiveSession> activeSessions = [];
    public FileServer(string root, X509Certificate2 identity, Func<string, ShareRight?> permission)
    {
        // Each session re-queries `permission` through the closure, so a later change in rights
        // reaches sessions that already exist.
        legacyRoot = root; this.identity = identity; authorized = peer => permission(peer) != null;
        session = peer => new FileSession(root, () => permission(peer), null);
    }
    public FileServer(ConfigurationStore store, X509Certificate2 identity)
    {
        this.identity = identity; authorized = peer => ShareSession.Knows(store.ReadForAuthorization(), peer);
        session = peer => new ShareSession(store, peer);
    }
    internal FileServer(X509Certificate2 identity, Func<string, bool> authorized,
        Func<string, IRequestSession> session, TimeSpan? namespaceWaitLimit = null,
        int ordinaryLimit = 32, int peerLimit = 28,
        long requestBudgetBytes = 64L * 1024 * 1024, long peerRequestBudgetBytes = 32L * 1024 * 1024)
    {
        this.identity = identity; this.authorized = authorized; this.session = session;
        // Requires ordinaryLimit >= 2 and 1 <= peerLimit <= ordinaryLimit. For example, (32, 28)
        // is accepted and (2, 3) throws.
        if (ordinaryLimit < 2 || peerLimit < 1 || peerLimit > ordinaryLimit)
            throw new ArgumentOutOfRangeException(nameof(ordinaryLimit));
        this.ordinaryLimit = ordinaryLimit; this.peerLimit = peerLimit;
        // Both budgets must be at least 65,536 bytes, and the per-peer budget may not exceed the
        // global one.
        if (requestBudgetBytes < MinimumRequestCharge ||
            peerRequestBudgetBytes < MinimumRequestCharge ||
            peerRequestBudgetBytes > requestBudgetBytes)
            throw new ArgumentOutOfRangeException(nameof(requestBudgetBytes));
        this.requestBudgetBytes = requestBudgetBytes;
        this.peerRequestBudgetBytes = peerRequestBudgetBytes;
        // Passing null keeps the 10-second default. A zero or negative limit is rejected.
        if (namespaceWaitLimit is { } configured)
        {
            if (configured <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(namespaceWaitLimit));
            this.namespaceWaitLimit = configured;
        }
    }
    internal long RetainedRequestBytesForTest { get { lock (operations) return retainedRequestBytes; } }
    /// <summary>
    /// Throws until Start has created the listener.
    /// </summary>
    public int Port => listener?.LocalEndpoint is IPEndPoint endpoint
        ? endpoint.Port : throw new InvalidOperationException();

    /// <summary>
    /// Caller must hold `operations`. A ReplacementOnly session is not counted while it has no
    /// reserved predecessor, or while that predecessor is still active, because it takes over the
    /// predecessor's slot. For example, with A active and B ReplacementOnly reserving A, the peer
    /// counts 1, not 2. B counts only once A has left activeSessions.
    /// </summary>
    private (int Global, int Peer) OccupiedCapacityLocked(string peer)
    {
        var global = 0;
        var peerSessions = 0;
        foreach (var live in activeSessions)
        {
            if (live.ReplacementOnly && (live.ReservedPredecessor is not { } predecessor || activeSessions.Contains(predecessor))) continue;
            global++;
            if (live.Peer.Equals(peer, StringComparison.OrdinalIgnoreCase)) peerSessions++;
        }
        return (global, peerSessions);
    }
    public void Start(IPAddress address, int port)
    {
        // Start may run only once, and with a legacy root that directory must exist.
        if (listener != null) throw new InvalidOperationException("Already started");
        if (legacyRoot != null && !Directory.Exists(legacyRoot))
            throw new DirectoryNotFoundException(legacyRoot);
        // TCP SYN backlog: extra sockets only consume kernel queue until admission listing.
        listener = new TcpListener(address, port); listener.Start(32);
        // Both loops run on the thread pool, and DisposeAsync awaits both of them.
        acceptLoop = Task.Run(Accept);
        authorizationLoop = Task.Run(RefreshAuthorization);
    }

    private async Task RefreshAuthorization()
    {
        // WaitForNextTickAsync throws when `stop` is cancelled, and the filtered catch below ends
        // the loop quietly.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                LiveSession[] snapshot;
                // The snapshot is taken under the lock so the authorization checks run without
                // holding it.
                lock (operations) snapshot = activeSessions.Where(s => !s.Retired).ToArray();
                foreach (var live in snapshot)
                {
                    var allowed = Authorized(live.Peer);
                    // A peer that is no longer authorized is retired at once rather than swept.
                    if (!allowed) { lock (operations) RetireLocked(live); continue; }
                    // The compare-exchange keeps at most one sweep outstanding per session.
                    // SweepAuthorization clears the flag in its finally.
                    if (Interlocked.CompareExchange(ref live.SweepPending, 1, 0) == 0)
                        _ = Task.Run(() => SweepAuthorization(live));
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
    private void SweepAuthorization(LiveSession live)
    {
        try
        {
            // The blocking Actor wait keeps the sweep from overlapping a request on a serialised
            // session. The lock covers only the Retired check, so ReleaseRevokedHandles runs
            // outside `operations`.
            live.Actor.Wait();
            try { lock (operations) if (live.Retired) return; live.Files.ReleaseRevokedHandles(); }
            finally { live.Actor.Release(); }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // If the sweep fails, only the exception type is logged and the session is retired.
            Console.Error.WriteLine($"{DateTime.UtcNow:O} authorization-sweep-failed; reason={exception.GetType().Name}");
            lock (operations) RetireLocked(live);
        }
        finally { Interlocked.Exchange(ref live.SweepPending, 0); }
    }
    private async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                IPAddress source;
                // A failed accept, or a connection reset as it is accepted, ends only that
                // connection; the loop goes on accepting.
                try { client = await listener!.AcceptTcpClientAsync(stop.Token); }
                catch (SocketException) when (!stop.IsCancellationRequested) { continue; }
                // Reading the remote endpoint can throw if the peer has already reset, and in that
                // case the socket is dropped.
                try { client.NoDelay = true; source = ((IPEndPoint)client.Client.RemoteEndPoint!).Address; }
                catch (SocketException) { client.Dispose(); continue; }
                // Ids increase, so the lowest id in the pending table is the oldest admission.
                var id = Interlocked.Increment(ref nextClient);
                lock (admission)
                {
                    // If this source already has 4 pending, its oldest entry is evicted.
                    // Otherwise, at 32 pending, the oldest entry of the address with the most
                    // entries goes, and ties fall to the address whose oldest id is lowest. For
                    // example, with A at ids 1, 5, 6, B at ids 2, 3, 4 and 26 single addresses, A
                    // and B tie at three entries and id 1 is evicted.
                    int? retired = pending.Values.Count(ip => ip.Equals(source)) >= 4
                        ? pending.Where(slot => slot.Value.Equals(source)).Select(slot => slot.Key).Min()
                        : pending.Count >= 32
                            ? pending.GroupBy(slot => slot.Value)
                                .OrderByDescending(group => group.Count())
                                .ThenBy(group => group.Min(slot => slot.Key))
                                .First()
                                .Min(slot => slot.Key)
                            : null;
                    // Removing one entry before adding keeps the table at no more than 32 entries.
                    // The evicted connection's client is disposed if it is still registered.
                    if (retired is { } oldest) {
                        pending.Remove(oldest);
                        if (clients.TryGetValue(oldest, out var evicted)) evicted.Dispose();
                    }
                    pending.Add(id, source);
                }
                clients[id] = client;
                tasks[id] = Serve(id, client);
                // When Serve completes, the continuation drops its entry from `tasks`, so
                // DisposeAsync only awaits work that is still running.
                tasks[id].ContinueWith(_ => tasks.TryRemove(id, out Task? _), TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (SocketException) when (stop.IsCancellationRequested) { }
    }
    /// <summary>
    /// Acts only when global occupancy is at ordinaryLimit and the requesting peer is below
    /// peerLimit. Idle candidates from the peer holding the most sessions come first, then the
    /// least recently used. For example, if X holds 20 and Y holds 12, X's oldest idle session is
    /// tried first.
    /// </summary>
    private async Task TryRetireIdle(string peer)
    {
        LiveSession[] candidates;
        lock (operations)
        {
            var (global, peerSessions) = OccupiedCapacityLocked(peer);
            if (global < ordinaryLimit || peerSessions >= peerLimit) return;
            candidates = activeSessions
                .Where(s => !s.Retired && !s.ReplacementOnly && !s.Busy && s.ReplacementBy == null)
                .OrderByDescending(s => activeSessions.Count(other =>
                    !other.Retired && !other.ReplacementOnly &&
                    other.Peer.Equals(s.Peer, StringComparison.OrdinalIgnoreCase)))
                .ThenBy(s => s.LastUse)
                .ToArray();
        }
        foreach (var candidate in candidates)
        {
            // Wait(0) skips any session whose Actor is taken. Its state is re-checked under the
            // lock because it may have changed since the snapshot. The method stops after the
            // first successful retirement, and a failed retirement moves on to the next candidate.
            if (!candidate.Actor.Wait(0)) continue;
            Task<bool>? retirement = null;
            try
            {
                if (CanRetireIdle(candidate.Files))
                    lock (operations)
                        if (!candidate.Retired && !candidate.Busy && candidate.ReplacementBy == null &&
                            activeSessions.Contains(candidate)) retirement = RetireLocked(candidate);
            }
            finally { candidate.Actor.Release(); }
            if (retirement != null && await retirement) return;
        }
    }
    /// <summary>
    /// If inspection throws, the session is reported as not retirable, so it keeps its slot.
    /// </summary>
    internal static bool CanRetireIdle(IRequestSession files)
    {
        // Indeterminate descriptor state stays occupied; ordinary identities may be refused.
        try { return !files.HasOpenHandles; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Console.Error.WriteLine($"{DateTime.UtcNow:O} admission-inspection-failed; reason={exception.GetType().Name}");
            return false;
        }
    }
    /// <summary>
    /// Credit is returned exactly once. ReturnCreditOnce runs when the writer is acquired, and
    /// otherwise the finally returns it. Any exception retires the session. Control requests carry
    /// no byte charge, so only ordinary requests give bytes back.
    /// </summary>
    private async Task ProcessRequest(LiveSession live, SslStream tls, Request request, bool control, long retainedBytes)
    {
        var actorHeld = false; var creditReturned = false;
        void ReturnCreditOnce()
        {
            lock (operations)
            {
                if (control) live.ControlWork--; else live.OrdinaryWork--;
                creditReturned = true;
            }
        }
        try
        {
            if (live.Files is not ConcurrentRequestSession)
            {
                await live.Actor.WaitAsync(live.QueueStop.Token);
                actorHeld = true;
            }
            var response = await Execute(live, request);
            // If the session is still ReplacementOnly here, its select did not complete a
            // replacement. The response is dropped and the catch retires the session.
            if (live.ReplacementOnly) throw new IOException("Replacement required at capacity");
            response = response with { RequestId = request.RequestId };
            await SendResponse(live, tls, response, ReturnCreditOnce);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DiagnosticLog.Error(DiagnosticEvent.ClientClosed, exception);
            lock (operations) RetireLocked(live);
        }
        finally
        {
            if (actorHeld) live.Actor.Release();
            lock (operations)
            {
                if (!creditReturned) { if (control) live.ControlWork--; else live.OrdinaryWork--; }
                if (!control)
                {
                    retainedRequestBytes -= retainedBytes;
                    // An ordinary request's peer entry must exist here. Removing the entry at zero
                    // keeps the dictionary limited to peers that hold bytes.
                    var released = retainedPeerBytes[live.Peer] - retainedBytes;
                    if (released == 0) retainedPeerBytes.Remove(live.Peer); else retainedPeerBytes[live.Peer] = released;
                }
                live.WorkCount--; live.LastUse = ++activityOrder;
                // If this was the last request of a retired session, the retirement task waiting
                // on Drained is released.
                if (live.Retired && live.WorkCount == 0) live.Drained.TrySetResult();
            }
        }
    }
    private static int ValidateRequestEnvelope(Request request)
    {
        // write and length must be version 2 and every other op version 1, and a mismatch returns
        // 1306. Other failures return ERROR_INVALID_PARAMETER, and 0 means the request is
        // acceptable.
        var version = request.Op is "write" or "length" ? 2 : 1;
        if (request.Version != version) return 1306;
        // Enforces field limits: op up to 32 chars, a required path up to 2048, target up to 2048
        // and query up to 120. Only write may carry data, up to 1 MiB, and read lengths run from 0
        // to 1 MiB.
        if (string.IsNullOrEmpty(request.Op) || request.Op.Length > 32 || request.Path == null ||
            request.Path.Length > 2048 || request.Target?.Length > 2048 || request.Query?.Length > 120) return Win32Error.ERROR_INVALID_PARAMETER;
        if (request.Op == "write" && (request.Data == null || request.Data.Length > 1024 * 1024 || request.Offset < 0))
            return Win32Error.ERROR_INVALID_PARAMETER;
        if (request.Op != "write" && request.Data != null) return Win32Error.ERROR_INVALID_PARAMETER;
        if (request.Op == "read" && (request.Length < 0 || request.Length > 1024 * 1024 || request.Offset < 0))
            return Win32Error.ERROR_INVALID_PARAMETER;
        return 0;
    }
    // Maximum materialized payload; search bounds per-entry path expansion too.
    private static long RequestCharge(Request request)
    {
        // Reserves response room by op. For example, a read of 1 MiB with op "read" and an 8-char
        // path gives 4096 + 2*(4+8) + 1048576 = 1052696 bytes. A short request without data is
        // raised to 65,536, and list and search reserve 512 KiB and 768 KiB.
        var response = request.Op == "read" ? request.Length : request.Op == "search" ? 768L * 1024 : request.Op == "list" ? 512L * 1024 : 0;
        var envelope = 4096 + 2L * (request.Op.Length + request.Path.Length +
            (request.Target?.Length ?? 0) + (request.Query?.Length ?? 0)) +
            (request.Data?.Length ?? 0) + response;
        return Math.Max(MinimumRequestCharge, envelope);
    }
    private async Task SendResponse(LiveSession live, SslStream tls, Response response, Action? returnCredit = null)
    {
        // Holding Writer keeps frames from interleaving. The credit is returned only once this
        // connection's turn to write has come.
        await live.Writer.WaitAsync(live.QueueStop.Token);
        try
        {
            returnCredit?.Invoke();
            using var send = CancellationTokenSource.CreateLinkedTokenSource(live.QueueStop.Token);
            // Each send gets 10 seconds and is also cancelled by the session's QueueStop.
            send.CancelAfter(TimeSpan.FromSeconds(10));
            await Wire.Send(tls, response, send.Token);
        }
        finally { live.Writer.Release(); }
    }
    private async Task<Response> Execute(LiveSession live, Request request)
    {
        LiveSession? previous = null;
        var reserved = false;
        lock (operations)
        {
            // A ReplacementOnly session is refused unless it sends a version 1 select naming a
            // non-ReplacementOnly generation with the same share and peer.
            if (live.Retired || live.ReplacementBy != null) throw new IOException("Session replaced");
            if (live.ReplacementOnly &&
                (request.Version != 1 || request.Op is not ("select") ||
                 request.ReplacesSession is not { } predecessor ||
                 FindGenerationLocked(predecessor) is not { ReplacementOnly: false } target ||
                 target.ShareId != request.ShareId ||
                 !target.Peer.Equals(live.Peer, StringComparison.OrdinalIgnoreCase)))
                return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };
            // Replacement needs a version 1 select with a ShareId and a non-empty token. An
            // unknown predecessor is allowed and nothing is retired. A known one must not be this
            // session, must match share and peer, and must not already be claimed.
            if (request.ReplacesSession is { } predecessorToken)
            {
                if (request.Version != 1 || request.Op != "select" ||
                    request.ShareId == null || predecessorToken == Guid.Empty)
                    return new Response { Error = Win32Error.ERROR_INVALID_PARAMETER };
                previous = FindGenerationLocked(predecessorToken);
                if (previous != null && (ReferenceEquals(previous, live) ||
                    previous.ShareId != request.ShareId ||
                    !previous.Peer.Equals(live.Peer, StringComparison.OrdinalIgnoreCase) ||
                    previous.ReplacementBy != null))
                    return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };
                if (previous != null)
                {
                    // Claiming the predecessor makes a competing replacement get
                    // ERROR_ACCESS_DENIED, and TryRetireIdle skips it.
                    previous.ReplacementBy = live;
                    if (live.ReplacementOnly) live.ReservedPredecessor = previous;
                    reserved = true;
                }
            }
        }
        try
        {
            // Files.Execute runs outside `operations`. Errors and anything other than a successful
            // select with a share return unchanged.
            var response = live.Files.Execute(request);
            if (response.Error != 0 || request.Op != "select" || request.ShareId is not { } share)
                return response;
            Task<bool>? retirement = null;
            lock (operations)
            {
                if (live.Retired) throw new IOException("Session replaced");
                // The predecessor is retired only after the select succeeds. A false result means
                // its cleanup failed, and the IOException makes ProcessRequest retire this
                // session.
                if (previous != null) retirement = RetireLocked(previous);
            }
            if (retirement != null && !await retirement)
                throw new IOException("Previous session cleanup failed");
            if (retirement != null) AfterPreviousRetiredForTest?.Invoke();
            lock (operations)
            {
                if (live.Retired) throw new IOException("Session replaced");
                selectedSessions.Add(live.Token, live);
                // Clearing ReplacementOnly lets OccupiedCapacityLocked count this session
                // normally.
                live.ShareId = share; live.ReplacementOnly = false; live.ReservedPredecessor = null;
            }
            return response with { SessionToken = live.Token };
        }
        finally
        {
            // The claim is undone only if it still points at this session, so after a failed
            // select the predecessor can be replaced again.
            if (reserved && previous != null)
                lock (operations)
                {
                    if (ReferenceEquals(previous.ReplacementBy, live)) previous.ReplacementBy = null;
                    if (ReferenceEquals(live.ReservedPredecessor, previous)) live.ReservedPredecessor = null;
                }
        }
    }

    /// <summary>
    /// Selected sessions are looked up first, and then any active session with that token,
    /// including unselected ones.
    /// </summary>
    private LiveSession? FindGenerationLocked(Guid token)
        => selectedSessions.GetValueOrDefault(token) ??
            activeSessions.FirstOrDefault(live => live.Token == token);

    /// <summary>
    /// Caller holds `operations`. Repeat calls return the same task. The background part cancels
    /// queued waits, closes the socket, waits for in-flight work, and disposes Files under the
    /// Actor. A session leaves activeSessions only if all of that succeeds, so on failure it keeps
    /// occupying capacity.
    /// </summary>
    private Task<bool> RetireLocked(LiveSession live)
    {
        if (live.Retirement != null) return live.Retirement;
        live.Retired = true;
        selectedSessions.Remove(live.Token);
        if (live.Files is ConcurrentRequestSession concurrent) concurrent.StopAdmissions();
        AfterAdmissionsStoppedForTest?.Invoke();
        if (live.WorkCount == 0) live.Drained.TrySetResult();
        live.Retirement = Task.Run(async () =>
        {
            try
            {
                await live.QueueStop.CancelAsync();
                live.Client.Dispose();
                await live.Drained.Task;
                live.Actor.Wait();
                try { live.Files.Dispose(); }
                finally { live.Actor.Release(); }
                lock (operations) activeSessions.Remove(live);
                return true;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Console.Error.WriteLine($"{DateTime.UtcNow:O} session-retirement-failed; reason={exception.GetType().Name}");
                return false;
            }
        });
        return live.Retirement;
    }
    public async ValueTask DisposeAsync()
    {
        // The exchange makes disposal run once. Cancelling `stop` and stopping the listener end
        // the accept loop, and the clients are disposed before the loops and the remaining Serve
        // tasks are awaited.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        await stop.CancelAsync(); listener?.Stop();
        foreach (var c in clients.Values) c.Dispose();
        if (acceptLoop != null) await acceptLoop;
        if (authorizationLoop != null) await authorizationLoop;
        await Task.WhenAll(tasks.Values); stop.Dispose();
    }
}
