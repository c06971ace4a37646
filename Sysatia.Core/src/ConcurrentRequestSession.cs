/*
 * Runs protocol requests concurrently by giving each open file handle, listing, search stream or
 * one-off request its own lane: a session forked from the source, with its own gate lock so work
 * on one lane runs one request at a time. Execute and ExecuteObserved count each request, check
 * admission and route it: management operations go to the source under the management lock, and
 * open, list, search and handle operations go to lanes. The index lock guards the shared tables,
 * the counters and the shutdown flags, and it is the monitor Dispose waits on. StopAdmissions sets
 * retiring and closes lanes in the background; Dispose sets stopping, waits for requests and
 * sweeps to drain, then closes lanes and the source.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

namespace Sysatia.Core;

/// <summary>Executes lane-independent work concurrently while delegating independent file handles.</summary>
internal sealed class ConcurrentRequestSession : IRequestSession
{
    /// <summary>
    /// Called in OnHandle after the lane is looked up and before its gate is taken, so a test can
    /// interleave other work at that point.
    /// </summary>
    internal static Action<Request>? BeforeHandleWaitForTest;

    /// <summary>
    /// Caps lanes reserved at once and also caps the tracked lock ranges summed over all lanes.
    /// </summary>
    private const int MaximumLanes = 4096;

    private readonly int listingLimit;
    /// <summary>
    /// Guards handles, listings, lanes, the counters, the stopping/disposed/sourceFaulted flags and
    /// cleanupFailures. It is pulsed whenever requests, sweeps or disposed change. The shown code
    /// takes it inside a lane gate, never a gate inside it.
    /// </summary>
    private readonly object index = new();
    /// <summary>
    /// Serializes direct calls on the source: management operations, the source sweep and source
    /// disposal.
    /// </summary>
    private readonly object management = new();
    /// <summary>
    /// Held for the whole of each search request, so only one search stream is active at a time.
    /// </summary>
    private readonly object searchGate = new();
    /// <summary>
    /// Maps the external handle numbers issued by Open to their lanes.
    /// </summary>
    private readonly Dictionary<long, Lane> handles = new();
    /// <summary>
    /// Maps each pending list continuation token to the lane that owns that listing.
    /// </summary>
    private readonly Dictionary<Guid, Lane> listings = new();
    /// <summary>
    /// Lanes that were forked and not yet successfully disposed; snapshotted by sweeps and
    /// shutdown.
    /// </summary>
    private readonly HashSet<Lane> lanes = [];
    /// <summary>
    /// Failures from lane disposal, the source sweep and source disposal; Dispose throws them as
    /// one AggregateException.
    /// </summary>
    private readonly List<Exception> cleanupFailures = [];
    private Lane? search;
    /// <summary>
    /// Pre-incremented when issued, so the first external handle is 1 and 0 can mean "not
    /// registered".
    /// </summary>
    private long nextHandle;
    /// <summary>
    /// Counted before the fork and released only after a lane's session disposes successfully, so a
    /// lane whose disposal failed keeps using capacity.
    /// </summary>
    private int reservations;
    private int requests;
    /// <summary>
    /// Background sweep and close tasks not yet finished; Dispose waits for this to reach zero.
    /// </summary>
    private int sweeps;
    /// <summary>
    /// Set to 1 by compare-exchange while a source sweep is queued or running, so at most one
    /// source sweep exists at a time.
    /// </summary>
    private int sourceSweepPending;
    /// <summary>
    /// Distinct lock ranges held across all lanes, capped at MaximumLanes.
    /// </summary>
    private int lockReservations;
    private int listingReservations;
    private bool stopping;
    private bool disposed;
    private bool sourceFaulted;
    /// <summary>
    /// Volatile because many paths read it without holding index.
    /// </summary>
    private volatile bool retiring;
    private IForkableRequestSession source;

    /// <summary>Wraps a forkable source session and bounds the number of concurrent listings.</summary>
    public ConcurrentRequestSession(IForkableRequestSession source, int maximumListings = 32)
    {
        this.source = source;
        // Only 1 through 32 inclusive are accepted; 0 or 33 throws.
        if (maximumListings is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumListings));
        }

        listingLimit = maximumListings;
    }

    /// <summary>
    /// These operations only release state, so they are still admitted while retiring and let
    /// clients drain handles, listings and searches.
    /// </summary>
    private static bool ReleasesOnly(Request request) =>
        request.Op is "close" or "unlock" or "list-cancel" or "search-cancel";

    /// <summary>
    /// Runs once; later calls return early. Setting retiring under index means CreateLane and
    /// Open's registration step see it atomically. Each snapshotted lane is closed on its own pool
    /// task, and sweeps is raised by the snapshot size before any task starts, so Dispose and
    /// HasOpenHandles wait for them.
    /// </summary>
    internal void StopAdmissions()
    {
        Lane[] closing;
        lock (index)
        {
            if (retiring)
            {
                return;
            }
            retiring = true;
            source.StopAdmissions();
            closing = lanes.ToArray();
            sweeps += closing.Length;
        }

        foreach (var lane in closing)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    CloseLane(lane);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                }
                finally
                {
                    // Lets a Dispose waiting for sweeps to reach zero wake up, even if the close
                    // failed.
                    lock (index)
                    {
                        sweeps--;
                        Monitor.PulseAll(index);
                    }
                }
            });
        }
    }

    /// <summary>True while lanes, requests or sweeps are still outstanding.</summary>
    public bool HasOpenHandles
    {
        get
        {
            lock (index)
            {
                // Uses the reservation counter rather than the lane set, so lanes still being
                // forked count too.
                return reservations != 0 || requests != 0 || sweeps != 0;
            }
        }
    }

    internal int LiveLaneCount
    {
        get
        {
            lock (index)
            {
                return reservations;
            }
        }
    }

    internal int LiveListingCount
    {
        get
        {
            lock (index)
            {
                return listingReservations;
            }
        }
    }

    /// <summary>
    /// Reserves capacity under index, forks outside the lock, then records the lane; if the fork
    /// throws, the reservation is returned. For example, with 4096 reservations held, the next call
    /// throws Win32Exception(4), which ExecuteObserved turns into Error 4.
    /// </summary>
    private Lane CreateLane()
    {
        lock (index)
        {
            if (stopping || retiring || sourceFaulted)
            {
                // ExecuteObserved copies the NativeErrorCode of this exception into the response
                // Error.
                throw new Win32Exception(64);
            }
            if (reservations >= MaximumLanes)
            {
                throw new Win32Exception(4);
            }
            reservations++;
        }
        try
        {
            var lane = new Lane(source.Fork());
            lock (index)
            {
                lanes.Add(lane);
            }
            return lane;
        }
        catch
        {
            lock (index)
            {
                reservations--;
            }
            throw;
        }
    }

    /// <summary>Requires both locks; unregisters lane and token atomically.</summary>
    private void RemoveListingLocked(Lane lane)
    {
        // Removes the token entry only if it still points at this lane, so an entry owned by
        // another lane is left alone. The lane's own token is always cleared.
        if (lane.ListToken is { } token &&
            listings.TryGetValue(token, out var registered) &&
            ReferenceEquals(registered, lane))
        {
            _ = listings.Remove(token);
        }
        lane.ListToken = null;
    }

    /// <summary>
    /// Idempotent per lane: a lane paging through a listing holds one slot however many pages it
    /// fetches. For example, with a limit of 32 and 32 slots taken, a continuation on a slot holder
    /// succeeds while a new listing fails.
    /// </summary>
    private bool ReserveListing(Lane lane)
    {
        lock (index)
        {
            if (lane.ListingReserved)
            {
                return true;
            }
            if (listingReservations >= listingLimit)
            {
                return false;
            }
            listingReservations++;
            lane.ListingReserved = true;
            return true;
        }
    }

    /// <summary>
    /// Caller must hold index; does nothing when the lane holds no slot, so repeated releases are
    /// harmless.
    /// </summary>
    private void ReleaseListingLocked(Lane lane)
    {
        if (!lane.ListingReserved)
        {
            return;
        }
        lane.ListingReserved = false;
        listingReservations--;
    }

    /// <summary>
    /// Idempotent under the lane gate. Closed is set before disposal, so a disposal that fails is
    /// not retried. The handle and token are unregistered first so new lookups stop finding the
    /// lane. Capacity, lock slots and the listing slot are returned only after Files disposes
    /// without throwing.
    /// </summary>
    private void CloseLane(Lane lane)
    {
        lock (lane.Gate)
        {
            if (lane.Closed)
            {
                return;
            }

            // Closing is set too, so requests that were queued on the gate are rejected once they
            // get in.
            lane.Closing = true;
            lane.Closed = true;
            lock (index)
            {
                if (lane.ExternalHandle != 0)
                {
                    _ = handles.Remove(lane.ExternalHandle);
                }
                RemoveListingLocked(lane);
            }

            try
            {
                lane.Files.Dispose();
                lock (index)
                {
                    _ = lanes.Remove(lane);
                    reservations--;
                    // The lane's tracked ranges no longer count against the shared lock cap.
                    lockReservations -= lane.Locks.Count;
                    lane.Locks.Clear();
                    ReleaseListingLocked(lane);
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Keep capacity accounting visible if disposal did not confirm.
                lock (index)
                {
                    cleanupFailures.Add(exception);
                }
                // Only the exception type name is written, then the exception is rethrown to the
                // caller.
                Console.Error.WriteLine($"{DateTime.UtcNow:O} lane-cleanup-failed; reason={exception.GetType().Name}");
                throw;
            }
        }
    }

    /// <summary>Handles a decoded request on the calling connection thread.</summary>
    public Response Execute(Request request)
    {
        // Taken before routing, so the timing in both the success and failure records includes
        // queueing and lane waits. Exceptions that ExecuteObserved does not map to an error are
        // recorded under the operation's name and rethrown.
        long started = Stopwatch.GetTimestamp();
        try
        {
            var response = ExecuteObserved(request);
            OperationDiagnostics.Received(request, response, started, server: true);
            return response;
        }
        catch (Exception exception)
        {
            Sysatia.Diagnostics.DiagnosticEvents.RecordFailure(
                "serve-" + DiagnosticLog.ProtocolOperation(request.Op),
                exception,
                Stopwatch.GetElapsedTime(started));
            throw;
        }
    }

    /// <summary>
    /// Counts the request under index before doing any work, so Dispose, which waits for requests
    /// to reach zero, cannot dispose lanes underneath it. The dispatch order matters: management,
    /// open, list, search, handle operations, then handle-less close, then a one-off lane.
    /// </summary>
    private Response ExecuteObserved(Request request)
    {
        lock (index)
        {
            if (stopping)
            {
                return new Response { Error = 64 };
            }
            requests++;
        }
        try
        {
            // write and length must carry version 2 and every other operation version 1; for
            // example, a write with version 1 returns Error 1306.
            if (request.Version != (request.Op is "write" or "length" ? 2 : 1))
            {
                return new Response { Error = 1306 };
            }

            // Admission is closed before concurrent file handles are revoked.
            if (retiring && !ReleasesOnly(request))
            {
                return new Response { Error = 64 };
            }

            if (request.Op is "catalog" or "select" or "peer-space" or "hello")
            {
                lock (management)
                {
                    // Retiring is checked again because it may have been set while this request
                    // waited for the management lock.
                    return retiring ? new Response { Error = 64 } : source.Execute(request);
                }
            }

            if (request.Op == "open")
            {
                return Open(request);
            }
            if (request.Op is "list" or "list-cancel")
            {
                return List(request);
            }
            if (request.Op is "search" or "search-cancel")
            {
                return Search(request);
            }
            // Any other operation that names a handle is routed to that handle's lane; a close
            // without a handle succeeds with nothing to do.
            if (request.Handle != 0)
            {
                return OnHandle(request);
            }
            if (request.Op == "close")
            {
                return new Response();
            }

            // Remaining operations run on a fresh lane that is closed in the finally block, so no
            // state carries over to later requests.
            var ephemeral = CreateLane();
            try
            {
                lock (ephemeral.Gate)
                {
                    // Retiring is checked again after the gate is taken, since StopAdmissions may
                    // have run in between.
                    return retiring && !ReleasesOnly(request) ? new Response { Error = 64 } : ephemeral.Files.Execute(request);
                }
            }
            finally
            {
                CloseLane(ephemeral);
            }
        }
        catch (Win32Exception exception)
        {
            return new Response { Error = exception.NativeErrorCode };
        }
        catch (UnauthorizedAccessException)
        {
            return new Response { Error = (int)WinError.ERROR_ACCESS_DENIED };
        }
        catch (IOException exception)
        {
            // Keeps the low 16 bits of the HResult; for example, 0x80070020 becomes 0x20, which is
            // 32.
            return new Response { Error = exception.HResult & 0xFFFF };
        }
        catch (ArgumentException)
        {
            return new Response { Error = (int)WinError.ERROR_INVALID_PARAMETER };
        }
        finally
        {
            // Always undone and pulsed, including on early returns and mapped exceptions.
            lock (index)
            {
                requests--;
                Monitor.PulseAll(index);
            }
        }
    }

    /// <summary>
    /// Forks a lane, runs the open on it, and hands back an external number from nextHandle in
    /// place of the lane's internal handle. For example, the first successful open returns Handle 1
    /// whatever handle the lane's session issued.
    /// </summary>
    private Response Open(Request request)
    {
        var lane = CreateLane();
        var registered = false;
        try
        {
            lock (lane.Gate)
            {
                if (retiring)
                {
                    return new Response { Error = 64 };
                }
                var response = lane.Files.Execute(request);
                if (response.Error != 0)
                {
                    return response;
                }
                // A non-positive internal handle cannot be stored, because 0 already means
                // "unregistered".
                if (response.Handle <= 0)
                {
                    throw new InvalidDataException("Invalid internal open handle");
                }

                lock (index)
                {
                    // Admission checks and registration are one lane-index decision.
                    if (stopping || retiring)
                    {
                        return new Response { Error = 64 };
                    }
                    // Incrementing further would overflow, so opens fail with Error 4 once the
                    // counter is exhausted.
                    if (nextHandle == long.MaxValue)
                    {
                        return new Response { Error = 4 };
                    }
                    // Registration happens under index together with the admission check, so
                    // StopAdmissions either sees this handle in the table or this open is refused.
                    lane.InternalHandle = response.Handle;
                    lane.ExternalHandle = ++nextHandle;
                    handles.Add(lane.ExternalHandle, lane);
                    registered = true;
                    lane.Initialized = true;
                }
                return response with { Handle = lane.ExternalHandle };
            }
        }
        finally
        {
            // Lanes that were not registered are closed on every exit path.
            if (!registered)
            {
                CloseLane(lane);
            }
        }
    }

    /// <summary>
    /// Looks up the lane under index, then waits on its gate, so requests on one handle run one at
    /// a time.
    /// </summary>
    private Response OnHandle(Request request)
    {
        Lane? lane;
        lock (index)
        {
            _ = handles.TryGetValue(request.Handle, out lane);
            if (request.Op == "close" && lane is not null)
            {
                // Set before the wait on the gate, so requests that queue behind this close are
                // turned away.
                lane.Closing = true; // Admit close; reject later use.
            }
        }
        if (lane is null)
        {
            // Closing an unknown handle succeeds, so close is idempotent; other operations get
            // error 6 unless the source reports something else.
            return request.Op == "close" ? new Response() : MissingRoute(request, 6);
        }

        BeforeHandleWaitForTest?.Invoke(request);
        // A nonzero value is a start timestamp; the time spent waiting for the gate is then logged
        // as a read stage.
        long waitStarted = OperationDiagnostics.ReadStarted(request);
        lock (lane.Gate)
        {
            if (waitStarted != 0)
            {
                var waited = Stopwatch.GetElapsedTime(waitStarted);
                OperationDiagnostics.ReadStage(
                    "serve-read-lane", waited, new Sysatia.Diagnostics.DiagnosticStages(null, null, null, waited));
            }
            // A lane that is only Closing still admits the close that marked it.
            if (lane.Closed || (lane.Closing && request.Op != "close"))
            {
                return request.Op == "close" ? new Response() : MissingRoute(request, 6);
            }
            if (retiring && !ReleasesOnly(request))
            {
                return new Response { Error = 64 };
            }

            if (request.Op == "close")
            {
                // The lane is closed in the finally block even if the forwarded close fails.
                try { return lane.Files.Execute(request with { Handle = lane.InternalHandle }); }
                finally { CloseLane(lane); }
            }

            if (request.Op == "lock")
            {
                // A shared slot is reserved only for a range this lane does not already hold. For
                // example, locking (0, 100) twice on one handle uses one slot.
                var key = (request.Offset, request.Length);
                var reserved = !lane.Locks.Contains(key);
                if (reserved)
                {
                    lock (index)
                    {
                        if (lockReservations >= MaximumLanes)
                        {
                            return new Response { Error = 8 };
                        }
                        lockReservations++;
                    }
                }
                var succeeded = false;
                try
                {
                    var response = lane.Files.Execute(request with { Handle = lane.InternalHandle });
                    if (response.Error == 0) { lane.Locks.Add(key); succeeded = true; }
                    return response;
                }
                finally
                {
                    // The slot is returned when the underlying lock fails or throws, so failed
                    // locks do not use up the cap.
                    if (reserved && !succeeded)
                    {
                        lock (index) { lockReservations--; }
                    }
                }
            }

            // Other operations are forwarded unchanged except that the internal handle replaces
            // the external one.
            var result = lane.Files.Execute(request with { Handle = lane.InternalHandle });
            // A slot is returned only if the unlock succeeded and the range was tracked on this
            // lane.
            if (request.Op == "unlock" && result.Error == 0 && lane.Locks.Remove((request.Offset, request.Length)))
            {
                lock (index) { lockReservations--; }
            }
            // Success invalidates stale listings before their reply crosses a lane.
            if (result.Error == 0 && request.Op is "rename" or "delete")
            {
                // The old token leaves the table, so a later continuation with it is routed as
                // missing.
                lock (index) { RemoveListingLocked(lane); ReleaseListingLocked(lane); }
            }
            return result;
        }
    }

    /// <summary>
    /// Sends the request to a throwaway fork with handle long.MinValue, so the source's own checks
    /// decide the reply. Only a reply of error 6 or invalid parameter is replaced by the caller's
    /// code; any other source error passes through. The fork is disposed on return.
    /// </summary>
    private Response MissingRoute(Request request, int error)
    {
        using var file = source.Fork();
        var response = file.Execute(request with { Handle = long.MinValue });
        return response.Error is 6 or (int)WinError.ERROR_INVALID_PARAMETER
            ? new Response { Error = error }
            : response;
    }

    /// <summary>
    /// Finds the lane in one of three ways: by list token (the handle must match unless
    /// cancelling), by handle, or by creating a one-off lane when the request has neither. A cancel
    /// with no token succeeds with nothing to do.
    /// </summary>
    private Response List(Request request)
    {
        Lane? lane;
        if (request.ListToken is { } listToken)
        {
            lock (index)
            {
                _ = listings.TryGetValue(listToken, out lane);
            }
            if (lane is null)
            {
                return request.Op == "list-cancel" ? new Response() : MissingRoute(request, (int)WinError.ERROR_INVALID_PARAMETER);
            }
            if (request.Op != "list-cancel" && request.Handle != lane.ExternalHandle)
            {
                return MissingRoute(request, (int)WinError.ERROR_INVALID_PARAMETER);
            }
        }
        else if (request.Op == "list-cancel")
        {
            return new Response();
        }
        else if (request.Handle != 0)
        {
            lock (index)
            {
                _ = handles.TryGetValue(request.Handle, out lane);
            }
            if (lane is null)
            {
                return MissingRoute(request, 6);
            }
        }
        else
        {
            lane = CreateLane();
        }

        // State is checked again after the gate is taken, because the lane may have been closed,
        // or its token advanced by another page, while this request waited.
        lock (lane.Gate)
        {
            if (lane.Closed || lane.Closing)
            {
                return request.Op == "list-cancel" ? new Response() : MissingRoute(request, 6);
            }
            if (request.ListToken is { } expected && lane.ListToken != expected)
            {
                return request.Op == "list-cancel" ? new Response() : MissingRoute(request, (int)WinError.ERROR_INVALID_PARAMETER);
            }
            // Handle lanes count as registered from the start, so the finally block never closes a
            // lane that belongs to an open handle; one-off lanes are closed unless a continuation
            // gets registered below.
            var registered = lane.ExternalHandle != 0;
            try
            {
                // Admission is closed before source handles are revoked.
                if (retiring && request.Op != "list-cancel")
                {
                    return new Response { Error = 64 };
                }
                if (request.Op == "list" && !ReserveListing(lane))
                {
                    return MissingRoute(request, 8);
                }
                var result = lane.Files.Execute(request with { Handle = lane.InternalHandle });
                if (result.Error != 0)
                {
                    // After a failed page, the token and slot are dropped only when there was no
                    // token or cancelling the pending listing succeeded. One-off lanes get their
                    // slot back through CloseLane instead.
                    if (request.Op == "list" &&
                        (lane.ListToken is not { } token ||
                         lane.Files.Execute(new Request { Op = "list-cancel", ListToken = token, Handle = lane.InternalHandle }).Error == 0))
                    {
                        lock (index)
                        {
                            RemoveListingLocked(lane);
                            if (lane.ExternalHandle != 0)
                            {
                                ReleaseListingLocked(lane);
                            }
                        }
                    }
                    return result;
                }
                // The previous token is always removed. For example, page one returning token A
                // incomplete registers A; page two with A returning B removes A and registers B; a
                // complete page registers nothing and frees the slot.
                lock (index)
                {
                    RemoveListingLocked(lane);
                    if (request.Op == "list" && !result.ListComplete && result.ListToken is { } incomplete)
                    {
                        listings.Add(incomplete, lane);
                        lane.ListToken = incomplete;
                        // Starts the idle clock that the sweep compares against fifteen seconds.
                        lane.ListingTouched = Stopwatch.GetTimestamp();
                        registered = true;
                        lane.Initialized = true;
                    }
                    else
                    {
                        if (lane.ExternalHandle != 0)
                        {
                            ReleaseListingLocked(lane);
                        }
                    }
                }
                return result;
            }
            finally
            {
                // Ephemeral lanes retain no token after confirmed completion.
                if (!registered)
                {
                    CloseLane(lane);
                }
            }
        }
    }

    /// <summary>
    /// A request without a token starts a new stream and closes any previous search lane. A cancel
    /// closes the current lane when it has no token or a matching one. A continuation must match
    /// the lane's current token. The lane is kept only while pages come back incomplete.
    /// </summary>
    private Response Search(Request request)
    {
        lock (searchGate)
        {
            if (retiring && request.Op != "search-cancel")
            {
                return new Response { Error = 64 };
            }
            // Cancelling any other stream is an idempotent no-op.
            if (request.Op == "search-cancel" && request.SearchToken is { } cancelledToken &&
                (search is null || search.SearchToken != cancelledToken))
            {
                return new Response();
            }
            if (request.Op == "search-cancel" || request.SearchToken is null)
            {
                if (search is { } retired)
                {
                    search = null;
                    CloseLane(retired);
                }
                if (request.Op == "search-cancel")
                {
                    return new Response();
                }
                search = CreateLane();
            }

            // Reached by a continuation when no stream is active.
            if (search is not { } lane)
            {
                return MissingRoute(request, (int)WinError.ERROR_INVALID_PARAMETER);
            }

            lock (lane.Gate)
            {
                // The lane may have been closed by a sweep or by StopAdmissions since the last
                // page.
                if (lane.Closed || lane.Closing)
                {
                    search = null;
                    return MissingRoute(request, (int)WinError.ERROR_INVALID_PARAMETER);
                }
                if (request.SearchToken is { } token && token != lane.SearchToken)
                {
                    return MissingRoute(request, (int)WinError.ERROR_INVALID_PARAMETER);
                }
                var registered = false;
                try
                {
                    if (retiring)
                    {
                        return new Response { Error = 64 };
                    }
                    var response = lane.Files.Execute(request);
                    if (response.Error == 0 && response.Search is { Complete: false } page)
                    {
                        lane.SearchToken = page.Token;
                        registered = true;
                        lane.Initialized = true;
                    }
                    return response;
                }
                finally
                {
                    if (!registered)
                    {
                        search = null;
                        CloseLane(lane);
                    }
                }
            }
        }
    }

    /// <summary>Sweeps the source and every lane for revoked handles in the background.</summary>
    public void ReleaseRevokedHandles()
    {
        // Snapshots the lanes under index and starts at most one source sweep. If that sweep fails
        // it sets sourceFaulted, which makes CreateLane refuse all new lanes. Each lane then gets
        // at most one pending sweep through its SweepPending flag. sweeps is raised before each
        // task is queued so Dispose waits for it.
        Lane[] lanesToSweep;
        lock (index)
        {
            if (stopping)
            {
                return;
            }
            lanesToSweep = lanes.ToArray();
            if (Interlocked.CompareExchange(ref sourceSweepPending, 1, 0) == 0)
            {
                sweeps++;
                _ = Task.Run(() =>
                {
                    try
                    {
                        lock (management) { source.ReleaseRevokedHandles(); }
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        lock (index)
                        {
                            sourceFaulted = true;
                            cleanupFailures.Add(exception);
                        }
                        Console.Error.WriteLine(
                            $"{DateTime.UtcNow:O} session-sweep-failed; reason={exception.GetType().Name}");
                    }
                    finally
                    {
                        _ = Interlocked.Exchange(ref sourceSweepPending, 0);
                        lock (index)
                        {
                            sweeps--;
                            Monitor.PulseAll(index);
                        }
                    }
                });
            }
        }

        foreach (var lane in lanesToSweep)
        {
            lock (index)
            {
                // Once Dispose has set stopping, no further lane sweeps are scheduled.
                if (stopping)
                {
                    break;
                }
                if (Interlocked.CompareExchange(ref lane.SweepPending, 1, 0) != 0)
                {
                    continue;
                }
                sweeps++;
            }
            _ = Task.Run(() =>
            {
                try
                {
                    // Taking the gate keeps a sweep from overlapping a request on the same lane.
                    lock (lane.Gate)
                    {
                        // Skip lanes that are closed or not yet registered.
                        if (lane.Closed || !lane.Initialized) { return; }
                        lane.Files.ReleaseRevokedHandles();
                        // Cancel listings left idle for fifteen seconds.
                        if (lane.ListToken is { } token &&
                            Stopwatch.GetElapsedTime(lane.ListingTouched) >= TimeSpan.FromSeconds(15) &&
                            lane.Files.Execute(new Request
                            {
                                Op = "list-cancel",
                                ListToken = token,
                                Handle = lane.InternalHandle,
                            }).Error == 0)
                        {
                            lock (index)
                            {
                                RemoveListingLocked(lane);
                                ReleaseListingLocked(lane);
                            }
                        }
                        // Lanes that no longer hold handles are closed.
                        if (!lane.Files.HasOpenHandles)
                        {
                            CloseLane(lane);
                        }
                    }
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // A lane whose sweep threw is closed; a failed close is ignored here, and a
                    // failed disposal has already been recorded by CloseLane.
                    Console.Error.WriteLine($"{DateTime.UtcNow:O} lane-sweep-failed; reason={exception.GetType().Name}");
                    try
                    {
                        CloseLane(lane);
                    }
                    catch (Exception closeException) when (closeException is not OutOfMemoryException)
                    {
                    }
                }
                finally
                {
                    // Cleared so later calls can sweep this lane again.
                    _ = Interlocked.Exchange(ref lane.SweepPending, 0);
                    lock (index)
                    {
                        sweeps--;
                        Monitor.PulseAll(index);
                    }
                }
            });
        }
    }

    /// <summary>Rejects later connections, waits for running lane work, and releases lanes in parallel.</summary>
    public void Dispose()
    {
        // A second caller waits until the first has finished, then returns or throws the same
        // recorded failures. The first caller sets stopping, waits (Monitor.Wait releases index)
        // until requests and background tasks drain, closes every lane in parallel, then disposes
        // the source.
        Lane[] lanesToClose;
        lock (index)
        {
            if (stopping)
            {
                while (!disposed)
                {
                    Monitor.Wait(index);
                }
                if (cleanupFailures.Count != 0)
                {
                    throw new AggregateException(cleanupFailures);
                }
                return;
            }
            stopping = true;
            while (requests != 0 || sweeps != 0)
            {
                Monitor.Wait(index);
            }
            lanesToClose = lanes.ToArray();
        }

        // Lanes are closed in parallel so one slow disposal does not hold up the rest; the call
        // blocks until all are done.
        Task.WhenAll(lanesToClose.Select(lane => Task.Run(() =>
        {
            try
            {
                CloseLane(lane);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // CloseLane has already recorded the failure.
            }
        }))).GetAwaiter().GetResult();
        try
        {
            lock (management) { source.Dispose(); }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            lock (index)
            {
                cleanupFailures.Add(exception);
            }
        }
        lock (index)
        {
            // Set and pulsed even when failures are thrown, so waiting callers always wake.
            disposed = true;
            Monitor.PulseAll(index);
            if (cleanupFailures.Count != 0)
            {
                throw new AggregateException(cleanupFailures);
            }
        }
    }

    /// <summary>Ephemeral remote handle bound to its serialized lane.</summary>
    private sealed class Lane(IRequestSession files)
    {
        /// <summary>
        /// Serializes all work on this lane's Files; take it before index, never while holding
        /// index.
        /// </summary>
        internal readonly object Gate = new();
        internal readonly IRequestSession Files = files;
        /// <summary>
        /// The number the client sees; 0 for one-off and search lanes.
        /// </summary>
        internal long ExternalHandle;
        /// <summary>
        /// Substituted into every request forwarded to Files.
        /// </summary>
        internal long InternalHandle;
        internal Guid? ListToken;
        /// <summary>
        /// Token of the last incomplete search page that a continuation must match.
        /// </summary>
        internal Guid? SearchToken;
        internal bool ListingReserved;
        internal long ListingTouched;
        /// <summary>
        /// Ranges this lane holds; each one is counted once in lockReservations.
        /// </summary>
        internal readonly HashSet<(long Offset, long Length)> Locks = [];
        /// <summary>
        /// Volatile because OnHandle sets it under index but not under the gate.
        /// </summary>
        internal volatile bool Closing;
        internal bool Closed;
        /// <summary>
        /// Set once the lane is registered; sweeps skip lanes without it, so a lane still being set
        /// up is not closed for holding no handles.
        /// </summary>
        internal bool Initialized;
        /// <summary>
        /// An int so it can be used with Interlocked compare-exchange.
        /// </summary>
        internal int SweepPending;
    }
}
