/*
 * Runs a background loop that repeatedly asks an Explorer observation session which folder is open
 * and which files it shows, and reports stable visible received paths to ReceivedNoveltyMonitor.
 * The service owns that session: it starts one when none is open, backs off for 30 s after a
 * failed start and 5 s after a closed session, and discards it on session switch, lost roots or
 * disposal. Each iteration delegates to the coordinator, which alternates between a discovery
 * observation with no folder and frame observations for a captured consultation. The frames go to
 * a dwell window until it yields a visit to acknowledge. Counters bumped by Invalidate and
 * re-checked after each await make results that raced an invalidation get dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Sysatia.Desktop;

// Coalesces shell state with the observer and acknowledges only stable visible paths.
internal sealed class NoveltyConsultationCoordinator(
    ReceivedNoveltyMonitor monitor,
    Func<long> monotonicMilliseconds)
{
    /// <summary>
    /// Accumulates frames for the current reservation; it is cleared by every Reset, so a dwell
    /// never spans two folders or an invalidation.
    /// </summary>
    private readonly NoveltyVisitWindow dwell = new();
    private readonly object gate = new();
    /// <summary>
    /// Null means the next step performs discovery; set only when a discovery reply was "found"
    /// without a frame and the monitor could capture a consultation for its folder.
    /// </summary>
    private string? folder;
    /// <summary>
    /// Snapshotted before the observation await; any change made by Invalidate in the meantime
    /// makes the step discard its result.
    /// </summary>
    private long invalidation;

    internal void Invalidate()
    {
        lock (this.gate)
        {
            this.invalidation++;
            this.Reset();
        }
    }

    internal async Task<bool> StepAsync(
        Func<IReadOnlyList<string>, string?, CancellationToken, Task<ExplorerObservationMessage?>> observe,
        CancellationToken cancellation)
    {
        string[] roots = monitor.ConsultationRoots();
        ExplorerObservationMessage? message;
        long before;
        ReceivedNoveltyMonitor.Consultation? reservation;
        lock (this.gate)
        {
            before = this.invalidation;
            if (roots.Length == 0 || cancellation.IsCancellationRequested)
            {
                this.Reset();
                return false;
            }

            // A stored folder that the monitor no longer accepts for capture sends the step back
            // to discovery.
            reservation = this.folder is null ? null : monitor.CaptureConsultation(this.folder);
            if (reservation is null)
            {
                this.Reset();
            }
        }

        try
        {
            // Runs outside the lock so that Invalidate is never blocked by a slow observation; a
            // null folder asks the observer to discover one.
            message = await observe(roots, reservation?.Folder, cancellation).ConfigureAwait(false);
        }
        catch
        {
            // Any observer failure discards the folder and dwell progress before the exception
            // propagates to the caller.
            lock (this.gate)
            {
                this.Reset();
            }

            throw;
        }

        lock (this.gate)
        {
            if (before != this.invalidation || cancellation.IsCancellationRequested || message is null)
            {
                this.Reset();
                return false;
            }

            if (reservation is null)
            {
                // This observation established the folder; the next step can capture a frame request for it.
                this.Reset();
                // Only a frameless "found" reply is accepted as a discovery. A "found" that
                // carries a frame, or whose folder cannot be captured, is counted as a rejected
                // token and the next step starts discovery again.
                if (message is { Status: "found", Frame: null } &&
                    monitor.CaptureConsultation(message.Folder) is not null)
                {
                    this.folder = message.Folder;
                }
                else if (message is { Status: "found" })
                {
                    NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.DiscoveryTokenRejected);
                }

                return false;
            }

            // A frame is used only if the reply is "ok" and names the reserved folder
            // (case-insensitive). A reply about another folder resets the step to discovery.
            if (message is not { Status: "ok", Frame: { } frame } ||
                !message.Folder.Equals(reservation.Folder, StringComparison.OrdinalIgnoreCase))
            {
                NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.FrameRejected);
                this.Reset();
                return false;
            }

            // A null result means the dwell is not complete yet; the state is kept so the next
            // step's frame continues it.
            NoveltyVisit? visit = this.dwell.Observe(reservation, frame, monotonicMilliseconds());
            if (visit is null)
            {
                return false;
            }

            bool acknowledged = monitor.AcknowledgeVisible(visit.Token, visit.Paths);
            // The reset happens whether or not the monitor accepted the paths, so every visit
            // starts over from discovery.
            this.Reset();
            return acknowledged;
        }
    }

    private void Reset()
    {
        this.folder = null;
        this.dwell.Reset();
    }
}

internal sealed class NoveltyConsultationService : IAsyncDisposable
{
    private readonly ReceivedNoveltyMonitor monitor;
    private readonly NoveltyConsultationCoordinator coordinator;
    private readonly Func<IExplorerObservationSession?> start;
    private readonly Func<long> clock;
    /// <summary>
    /// Passed with every observation request.
    /// </summary>
    private readonly uint session;
    private readonly Task worker;
    private readonly CancellationTokenSource stopping = new();
    private readonly object lifecycle = new();
    /// <summary>
    /// Bumped by each Invalidate; the start path compares it before and after creating a session to
    /// decide whether that session can still be installed.
    /// </summary>
    private long generation;
    private IExplorerObservationSession? observer;
    /// <summary>
    /// Clock value before which no new session is started: start failure and handled worker errors
    /// add 30000, a closed session adds 5000.
    /// </summary>
    private long retryAfter;
    private int disposed;
    private bool sessionEvents;
    /// <summary>
    /// Tracks the transition from available to unavailable roots, so RootsUnavailable is counted
    /// once per loss, not on every idle step.
    /// </summary>
    private bool hadEligibleRoots;

    internal NoveltyConsultationService(ReceivedNoveltyMonitor monitor)
        : this(monitor, ExplorerObservationProcess.TryStart, () => Environment.TickCount64, CurrentSession(), true)
    {
    }

    internal NoveltyConsultationService(
        ReceivedNoveltyMonitor monitor,
        Func<IExplorerObservationSession?> start,
        Func<long> clock,
        uint session,
        bool startWorker)
    {
        this.monitor = monitor;
        this.start = start;
        this.clock = clock;
        this.session = session;
        this.coordinator = new(monitor, clock);
        // If subscribing to session switches fails, the constructor returns with a completed
        // worker, so this service never steps. sessionEvents stays false, so DisposeAsync does not
        // unsubscribe.
        if (startWorker)
        {
            try
            {
                SystemEvents.SessionSwitch += this.OnSessionSwitch;
                this.sessionEvents = true;
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
                Console.Error.WriteLine("novelties-consultation; session-events=" + exception.GetType().Name);
                this.worker = Task.CompletedTask;
                return;
            }
        }

        this.worker = startWorker ? Task.Run(this.Work) : Task.CompletedTask;
    }

    private static uint CurrentSession()
    {
        using Process current = Process.GetCurrentProcess();
        return unchecked((uint)current.SessionId);
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs args)
        => this.Invalidate();

    internal void Invalidate()
    {
        IExplorerObservationSession? previous;
        lock (this.lifecycle)
        {
            this.generation++;
            this.coordinator.Invalidate();
            // The session is detached under the lock but disposed outside it, so disposal cannot
            // hold up other lifecycle operations.
            previous = Interlocked.Exchange(ref this.observer, null);
        }

        previous?.Dispose();
    }

    internal async Task<bool> StepAsync(CancellationToken cancellation)
    {
        if (Volatile.Read(ref this.disposed) != 0 || cancellation.IsCancellationRequested)
        {
            this.Invalidate();
            return false;
        }

        if (monitor.ConsultationRoots().Length == 0)
        {
            if (this.hadEligibleRoots)
            {
                NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.RootsUnavailable);
            }

            this.hadEligibleRoots = false;
            this.Invalidate();
            return false;
        }

        this.hadEligibleRoots = true;

        IExplorerObservationSession? current = Volatile.Read(ref this.observer);
        // A missing or closed session is cleared through Invalidate first, which also bumps the
        // generation and resets the coordinator.
        if (current is not { IsClosed: false })
        {
            this.Invalidate();
            if (this.clock() < this.retryAfter)
            {
                return false;
            }

            long observedGeneration;
            lock (this.lifecycle)
            {
                if (this.disposed != 0 || cancellation.IsCancellationRequested)
                {
                    return false;
                }

                observedGeneration = this.generation;
            }

            // The session is started outside the lock; the generation snapshot above detects an
            // Invalidate or disposal that happens meanwhile.
            current = this.start();
            if (current is null)
            {
                NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.ObserverStartFailed);
                this.retryAfter = this.clock() + 30000;
                return false;
            }

            bool installed;
            lock (this.lifecycle)
            {
                // If the generation moved, disposal began or cancellation was requested, the new
                // session is disposed instead of being installed.
                installed = this.disposed == 0 && !cancellation.IsCancellationRequested &&
                    this.generation == observedGeneration;
                if (installed)
                {
                    Volatile.Write(ref this.observer, current);
                }
            }

            if (!installed)
            {
                current.Dispose();
                return false;
            }

            NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.ObserverStarted);
        }

        bool accepted;
        try
        {
            accepted = await this.coordinator.StepAsync(async (roots, folder, token) =>
            {
                ExplorerObservationMessage? response = await current!.ObserveAsync(this.session, roots, folder, token).ConfigureAwait(false);
                NoveltyDiagnosticCounters.Shared.Record(response?.Status switch
                {
                    "skip" => NoveltyDiagnosticEvent.ReplySkip,
                    "found" => NoveltyDiagnosticEvent.ReplyFound,
                    "ok" => NoveltyDiagnosticEvent.ReplyOk,
                    _ => NoveltyDiagnosticEvent.ReplyMissing
                });
                // Skip replies are counted twice: once as a skip and once more under their reason,
                // when the reason is known.
                if (response is { Status: "skip" } &&
                    SkipReasonEvent(response.SkipReason) is { } outcome)
                {
                    NoveltyDiagnosticCounters.Shared.Record(outcome);
                }

                return response;
            }, cancellation).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the step throws. The closed session is cleared only if it is still
            // the installed one, so a session installed by a concurrent restart is kept.
            if (current.IsClosed)
            {
                NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.ObserverClosed);
                this.coordinator.Invalidate();
                Interlocked.CompareExchange(ref this.observer, null, current);
                current.Dispose();
                this.retryAfter = this.clock() + 5000;
            }
        }

        return accepted;
    }

    /// <summary>
    /// Unknown or null reasons map to null, and the caller then records no reason counter.
    /// </summary>
    internal static NoveltyDiagnosticEvent? SkipReasonEvent(string? reason)
        => reason switch
        {
            "Context" => NoveltyDiagnosticEvent.SkipContext,
            "Desktop" => NoveltyDiagnosticEvent.SkipDesktop,
            "Explorer" => NoveltyDiagnosticEvent.SkipExplorer,
            "Shell" => NoveltyDiagnosticEvent.SkipShell,
            "View" => NoveltyDiagnosticEvent.SkipView,
            "Folder" => NoveltyDiagnosticEvent.SkipFolder,
            "Geometry" => NoveltyDiagnosticEvent.SkipGeometry,
            "Final" => NoveltyDiagnosticEvent.SkipFinal,
            "Observation" => NoveltyDiagnosticEvent.SkipObservation,
            "Files" => NoveltyDiagnosticEvent.SkipFiles,
            "Encoding" => NoveltyDiagnosticEvent.SkipEncoding,
            "Protocol" => NoveltyDiagnosticEvent.SkipProtocol,
            _ => null
        };

    private async Task Work()
    {
        try
        {
            while (!this.stopping.IsCancellationRequested)
            {
                long began = this.clock();
                try
                {
                    _ = await this.StepAsync(this.stopping.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or Win32Exception or InvalidOperationException or ArgumentException)
                {
                    // Only these exception types are absorbed; any other one ends the loop, and
                    // the worker task faults, so DisposeAsync rethrows it when awaiting.
                    this.Invalidate();
                    this.retryAfter = this.clock() + 30000;
                    Console.Error.WriteLine("novelties-consultation; reason=" + exception.GetType().Name);
                }

                NoveltyDiagnosticCounters.Shared.FlushIfDue();
                // Aims for one step per second and waits at least 100 ms: a 300 ms step waits 700
                // ms, and a 1500 ms step gives -500, which is clamped to 100 ms.
                await Task.Delay((int)Math.Clamp(1000 - (this.clock() - began), 100L, 1000L), this.stopping.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (this.stopping.IsCancellationRequested)
        {
        }
        finally
        {
            // Whatever ends the loop, the current session is released.
            this.Invalidate();
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (this.lifecycle)
        {
            // Repeat calls return here, which makes disposal idempotent.
            if (this.disposed != 0)
            {
                return;
            }

            Volatile.Write(ref this.disposed, 1);
        }

        if (this.sessionEvents)
        {
            SystemEvents.SessionSwitch -= this.OnSessionSwitch;
            this.sessionEvents = false;
        }

        // Cancellation wakes the delay and is passed into the in-flight step, which then ends the
        // loop.
        this.stopping.Cancel();
        this.Invalidate();
        try
        {
            await this.worker.ConfigureAwait(false);
        }
        finally
        {
            // The token source is disposed only after the worker has stopped using its token.
            this.stopping.Dispose();
        }
    }
}
