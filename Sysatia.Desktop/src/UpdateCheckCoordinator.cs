/*
 * Runs update checks one at a time, caches the last acceptable update and throttles automatic
 * checks. Check either joins the request already running, returns null when an automatic check
 * arrives before the wait since the last completion has passed, or starts Perform, which calls the
 * injected check delegate and records the outcome under the shared gate lock. Success sets the
 * wait to three hours and failures back off. Changed is raised outside the lock after each
 * outcome, and Dispose cancels a running check but frees the token source only once that check
 * ends.
 */
using Sysatia.Diagnostics;
using Sysatia.Installation.Updates;
using System.IO;

namespace Sysatia.Desktop;

sealed class UpdateCheckCoordinator(Func<CancellationToken, Task<VerifiedUpdate>> check,
        TimeProvider? clock = null) :
    IDisposable
{
    internal static readonly TimeSpan Interval = TimeSpan.FromHours(3);
    private readonly Func<CancellationToken, Task<VerifiedUpdate>> check = check;
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private readonly CancellationTokenSource stopping = new();
    private readonly object gate = new();
    private Task<VerifiedUpdate>? active;
    private VerifiedUpdate? available;
    /// <summary>
    /// A TimeProvider timestamp, read back through GetElapsedTime rather than as a wall-clock time.
    /// </summary>
    private long completedAt;
    private TimeSpan wait;
    /// <summary>
    /// Stays false until the first check finishes, so the first automatic check is never throttled.
    /// </summary>
    private bool hasDeadline;
    private int failures;
    private bool disposed;

    internal event Action? Changed;
    internal VerifiedUpdate? Available
    {
        // An expired update is hidden here but stays stored until Expire or Invalidate clears it.
        get { lock (gate) return available is { } value && value.ExpiresUtc > clock.GetUtcNow() ? value : null; }
    }

    internal void Expire()
    {
        bool raise;
        lock (gate)
        {
            raise = available is { } value && value.ExpiresUtc <= clock.GetUtcNow();
            if (raise)
                available = null;
        }
        if (raise)
            Changed?.Invoke();
    }

    internal void Invalidate()
    {
        bool raise;
        lock (gate) { raise = available is not null; available = null; }
        if (raise)
            Changed?.Invoke();
    }

    /// <summary>
    /// Manual checks skip the throttle but still join a request that is already running instead of
    /// starting a second one.
    /// </summary>
    internal Task<VerifiedUpdate?> Check(bool manual, CancellationToken cancellation = default)
    {
        TaskCompletionSource<VerifiedUpdate>? completion = null;
        Task<VerifiedUpdate> request;
        lock (gate)
        {
            if (disposed)
                return Task.FromCanceled<VerifiedUpdate?>(new(true));
            if (active is not null)
                request = active;
            else if (!manual && hasDeadline && clock.GetElapsedTime(completedAt) < wait)
                return Task.FromResult<VerifiedUpdate?>(null);
            else
                request = active = (completion = new(
                    TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
        // Perform is started after the lock is released because it takes the same lock itself.
        if (completion is not null)
            _ = Perform(completion);
        // The token only abandons this caller's wait; the shared request keeps running for any
        // other caller.
        return Await(request, cancellation);
    }

    private static async Task<VerifiedUpdate?> Await(Task<VerifiedUpdate> task, CancellationToken cancellation) =>
        await task.WaitAsync(cancellation);

    private async Task Perform(TaskCompletionSource<VerifiedUpdate> completion)
    {
        long start = clock.GetTimestamp();
        DiagnosticEvents.Record("update-check", "started");
        try
        {
            VerifiedUpdate? update = await check(stopping.Token);
            // If Dispose cancelled while the delegate was finishing, the result is discarded and
            // handled as a cancellation.
            stopping.Token.ThrowIfCancellationRequested();
            lock (gate)
            {
                // Only a newer, unexpired update that supports the current version is cached,
                // although the completion below still receives the delegate's result as returned.
                available = update is not null && update.IsNewer && update.SupportsCurrentVersion &&
                    update.ExpiresUtc > clock.GetUtcNow() ? update : null;
                failures = 0;
                completedAt = clock.GetTimestamp();
                wait = Interval;
                hasDeadline = true;
                active = null;
            }
            DiagnosticEvents.Record("update-check", "ok", clock.GetElapsedTime(start));
            Changed?.Invoke();
            completion.TrySetResult(update!);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            lock (gate)
            {
                // Only InvalidDataException clears the cached update; other failures keep the last
                // good one.
                if (exception is InvalidDataException)
                    available = null;
                failures = Math.Min(failures + 1, 5);
                completedAt = clock.GetTimestamp();
                // The count is capped at 5, so waits go 30, 60, 120, 240 minutes, then 480 clipped
                // to 360 from the fifth failure onward.
                wait = TimeSpan.FromMinutes(Math.Min(360, 30 * (1 << (failures - 1))));
                hasDeadline = true;
                active = null;
            }
            DiagnosticEvents.RecordFailure("update-check", exception, clock.GetElapsedTime(start));
            Changed?.Invoke();
            // Cancellation stays a cancellation for awaiting callers rather than becoming a fault.
            if (exception is OperationCanceledException) completion.TrySetCanceled();
            else completion.TrySetException(exception);
        }
    }

    public void Dispose()
    {
        Task<VerifiedUpdate>? request;
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            request = active;
        }
        stopping.Cancel();
        // With no check running the token source is freed at once; otherwise it is freed only
        // after that check ends, since Perform still reads its token.
        if (request is null)
            stopping.Dispose();
        else
            _ = DisposeAfter(request);
    }

    /// <summary>
    /// The request's outcome was already handled by Perform, so any failure is ignored here.
    /// </summary>
    private async Task DisposeAfter(Task<VerifiedUpdate> request)
    {
        try { await request; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { }
        finally { stopping.Dispose(); }
    }
}
