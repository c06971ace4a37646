/*
 * Keeps one TLS connection over TCP to a server whose certificate is accepted only by fingerprint,
 * and multiplexes numbered requests on it. SendCall takes a permit from one of two lanes (32
 * ordinary, 4 control), then the single writer slot, registers a PendingCall under a fresh id and
 * writes the frame. One background receiver matches each reply to its pending call by id. Send
 * failures, receive errors and Dispose all go through BreakConnection, which completes waiting
 * calls with ProtocolFailure and returns every held permit. Abandoned calls keep their permit
 * until then and mark their handle uncertain, after which ordinary requests on that handle are
 * refused.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Security;
using Sysatia.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
namespace Sysatia.Core;

public sealed partial class RemoteConnection : IDisposable
{
    /// <summary>
    /// Tracks one in-flight request; Completion runs continuations asynchronously so completing it
    /// from the receiver or BreakConnection never runs caller code inline.
    /// </summary>
    private sealed class PendingCall(
        long id,
        Request request,
        SemaphoreSlim capacity)
    {
        private int released;
        internal long Id { get; } = id;
        internal Request Request { get; } = request;
        internal TaskCompletionSource<Response> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal void Release()
        {
            // Only the first caller sees 0, so the lane permit is returned at most once even when
            // the send failure path and BreakConnection both release.
            if (Interlocked.Exchange(ref released, 1) == 0)
                capacity.Release();
        }
    }

    /// <summary>
    /// Abandon breaks the whole connection rather than grow the set beyond this many handles.
    /// </summary>
    private const int MaximumUncertainHandles = 4096;
    /// <summary>
    /// Error code of the responses synthesized when the connection is broken or already failed.
    /// </summary>
    internal const int ProtocolFailure = 64;
    /// <summary>
    /// Attribute bit that ValidEntry rejects together with Device and ReparsePoint.
    /// </summary>
    private const FileAttributes VirtualAttribute = (FileAttributes)0x10000;
    /// <summary>
    /// Bounds each frame write (via CancelAfter) and each frame read in the receiver.
    /// </summary>
    private static readonly TimeSpan FrameTimeout =
        TimeSpan.FromSeconds(10);
    /// <summary>
    /// Guards uncertainHandles, nextRequest and selectedSessionToken.
    /// </summary>
    private readonly object state = new();
    /// <summary>
    /// Lets one frame write at a time, so concurrent callers' frames go out whole, one after
    /// another.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1, 1);
    private readonly SemaphoreSlim ordinaryCalls = new(
        32,
        32);
    // Recovery/cancel remain usable while 32 ordinary calls fill the normal
    // bounded window.
    private readonly SemaphoreSlim controlCalls = new(
        4,
        4);
    private readonly TcpClient tcp;
    private readonly SslStream stream;
    /// <summary>
    /// Calls awaiting a reply; abandoned calls stay here too, so a late reply still finds and
    /// completes them.
    /// </summary>
    private readonly ConcurrentDictionary<long, PendingCall> pending = new();
    /// <summary>
    /// Abandoned calls whose lane permits are held until BreakConnection releases them.
    /// </summary>
    private readonly ConcurrentDictionary<long, PendingCall> abandoned = new();
    /// <summary>
    /// Handles whose abandoned operation may or may not have run on the server.
    /// </summary>
    private readonly HashSet<long> uncertainHandles = [];
    private readonly CancellationTokenSource connectionStop = new();
    private readonly CancellationToken connectionStopped;
    /// <summary>
    /// Set by BreakConnection once every call is completed; the receiver task waits for it before
    /// disposing connectionStop.
    /// </summary>
    private readonly TaskCompletionSource shutdownComplete = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TimeSpan timeout;
    private volatile bool failed;
    private volatile bool interrupted;
    private int closed;
    private long nextRequest;
    private Guid? selectedSessionToken;
    public bool Failed => failed;
    internal int PendingCallCountForTest => pending.Count;
    internal int AbandonedCallCountForTest => abandoned.Count;
    internal int AvailableOrdinaryCallsForTest => ordinaryCalls.CurrentCount;
    internal int AvailableControlCallsForTest => controlCalls.CurrentCount;
    /// <summary>
    /// Becomes true once any call is abandoned or the connection fails, and stays true.
    /// </summary>
    public bool Interrupted => failed || interrupted;
    /// <summary>
    /// Thrown by SendCall when an ordinary request targets a handle marked uncertain.
    /// </summary>
    private sealed class UncertainHandleException : Exception {}
    public bool IsHandleUncertain(long handle)
    {
        lock (state) return uncertainHandles.Contains(handle);
    }
    public Guid? SelectedSessionToken
    {
        get
        {
            // Read under the lock so callers never see a torn Guid.
            lock (state) return selectedSessionToken;
        }
    }
    public RemoteConnection(
        string host,
        int port,
        X509Certificate2 identity,
        string serverFingerprint,
        TimeSpan? timeout = null)
    {
        this.timeout = timeout ?? TimeSpan.FromSeconds(10);
        connectionStopped = connectionStop.Token;
        tcp = new TcpClient { NoDelay = true };
        try
        {
            // One token bounds connect and handshake together: with the 10 second default, a 7
            // second connect leaves 3 seconds for TLS.
            using var dial = new CancellationTokenSource(this.timeout);
            tcp.ConnectAsync(host, port, dial.Token).AsTask()
                .GetAwaiter().GetResult();
            // The callback decides solely by fingerprint, ignoring case, so the certificate's
            // chain and name do not admit it.
            stream = new SslStream(tcp.GetStream(), false,
                (_, cert, _, _) => cert is not null &&
                    Wire.Fingerprint(cert).Equals(serverFingerprint,
                        StringComparison.OrdinalIgnoreCase));
            stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "sysatia",
                ClientCertificates = [identity],
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, dial.Token).GetAwaiter().GetResult();
            // One receiver implements backpressure: new requests stop once
            // 32 replies are outstanding, and late frames for abandoned UI
            // calls remain visible until the shared stream is closed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ReceiveReplies().ConfigureAwait(false);
                }
                finally
                {
                    // Wake a blocked send/receive, let every in-flight request
                    // observe its now-permanent connection failure, wait until
                    // those state transitions finish, and only then release
                    // the cancellation source and socket owned by this client.
                    BreakConnection();
                    await shutdownComplete.Task.ConfigureAwait(false);
                    connectionStop.Dispose();
                }
            });
        }
        catch
        {
            tcp.Dispose();
            connectionStop.Dispose();
            throw;
        }
    }
    public Response Call(Request request) =>
        Call(request, CancellationToken.None);

    /// <summary>
    /// Times the whole call; success records diagnostics with CallCore's uncertainty flag, and any
    /// exception is recorded as a failure and rethrown.
    /// </summary>
    private Response Call(
        Request request,
        CancellationToken cancellation)
    {
        var totalStarted = Stopwatch.GetTimestamp();
        try
        {
            var response = CallCore(request, cancellation, out var uncertain);
            OperationDiagnostics.Received(request, response, totalStarted,
                false, uncertain);
            return response;
        }
        catch (Exception exception)
        {
            DiagnosticEvents.RecordFailure(
                DiagnosticLog.ProtocolOperation(request.Op), exception,
                Stopwatch.GetElapsedTime(totalStarted));
            throw;
        }
    }

    /// <summary>
    /// Takes the lane permit before the writer slot, so the writer is never held while waiting for
    /// capacity.
    /// </summary>
    private async Task<PendingCall> SendCall(
        Request request,
        CancellationToken admissionCancellation)
    {
        SemaphoreSlim lane;
        switch (request.Op)
        {
            case "close":
            case "unlock":
            case "list-cancel":
            case "search-cancel":
                // Cancellation, unlock and handle teardown use their own lane
                // so they stay admissible while ordinary calls fill theirs.
                lane = controlCalls;
                break;
            default:
                lane = ordinaryCalls;
                break;
        }
        // Nonzero only when diagnostics track this request; barrierWaitTime then sums lane and
        // writer waits, e.g. 5 ms plus 3 ms reports 8 ms of admission.
        var readStarted = OperationDiagnostics.ReadStarted(request);
        var barrierWaitTime = TimeSpan.Zero;
        try
        {
            await lane.WaitAsync(admissionCancellation).ConfigureAwait(false);
            if (readStarted != 0)
                barrierWaitTime = Stopwatch.GetElapsedTime(readStarted);
        }
        catch (Exception exception) when (readStarted != 0)
        {
            DiagnosticEvents.RecordFailure("read-admission", exception,
                Stopwatch.GetElapsedTime(readStarted),
                new DiagnosticStages(ClientAdmission:
                    Stopwatch.GetElapsedTime(readStarted)));
            throw;
        }
        PendingCall call = null;
        try
        {
            // Restarts the timer so only the writer wait is added next.
            readStarted = OperationDiagnostics.ReadStarted(request);
            try
            {
                await writer.WaitAsync(admissionCancellation).ConfigureAwait(false);
            }
            catch (Exception exception) when (readStarted != 0)
            {
                DiagnosticEvents.RecordFailure("read-admission", exception,
                    barrierWaitTime + Stopwatch.GetElapsedTime(readStarted),
                    new DiagnosticStages(ClientAdmission: barrierWaitTime));
                throw;
            }
            try
            {
                if (readStarted != 0)
                {
                    barrierWaitTime += Stopwatch.GetElapsedTime(readStarted);
                    OperationDiagnostics.ReadStage("read-admission",
                        barrierWaitTime,
                        new DiagnosticStages(ClientAdmission: barrierWaitTime));
                }
                // A cancellation arriving after both waits succeeded still stops the call before
                // an id exists; the catch then returns only the lane permit.
                admissionCancellation.ThrowIfCancellationRequested();
                lock (state)
                {
                    // Handle 0 means no handle; the control ops are exempt so close, unlock and
                    // cancels still reach uncertain handles.
                    var needsCertainHandle = request.Handle != 0 &&
                        request.Op is not ("close" or "unlock" or
                            "list-cancel" or "search-cancel");
                    if (needsCertainHandle && uncertainHandles.Contains(request.Handle))
                        throw new UncertainHandleException();
                    // Ids start at 1 through pre-increment, matching the receiver, which rejects
                    // ids of zero or less.
                    if (nextRequest == long.MaxValue) throw new
                        InvalidDataException("Request identity exhausted");
                    // The call holds its lane, so PendingCall.Release returns the permit this
                    // method took.
                    call = new(++nextRequest, request, lane);
                    if (!pending.TryAdd(call.Id, call))
                        throw new InvalidDataException("Duplicate request identity");
                }
                // Ends the write when the connection stops or after FrameTimeout, whichever comes
                // first.
                using var send = CancellationTokenSource
                    .CreateLinkedTokenSource(connectionStopped);
                send.CancelAfter(FrameTimeout);
                // The `with` copy carries the assigned id, leaving the caller's request unchanged.
                await Wire.Send(stream, request with { RequestId = call.Id },
                    send.Token).ConfigureAwait(false);
                // The lane permit stays with the returned call.
                return call;
            }
            finally { writer.Release(); }
        }
        catch
        {
            // Before an id exists, such as on an uncertain handle or exhausted ids, only the
            // permit goes back.
            if (call is null)
            {
                // No identity was created; only the admission permit is returned.
                lane.Release();
            }
            else
            {
                // Once an id exists, any failure, including a write timeout, breaks the whole
                // connection; BreakConnection also completes this call with ProtocolFailure, and
                // the second Release is a no-op.
                BreakConnection();
                call.Release();
            }
            throw;
        }
    }

    /// <summary>
    /// Marks the connection interrupted and the call's handle uncertain, and parks the call with
    /// its permit; with 4096 other handles already uncertain, a new handle overflows and the
    /// connection breaks instead.
    /// </summary>
    private void Abandon(PendingCall call)
    {
        interrupted = true;
        var overflow = false;
        if (call.Request.Handle != 0)
        {
            lock (state)
            {
                // A handle already in the set never counts as overflow, since adding it again does
                // not grow the set.
                overflow = !uncertainHandles.Contains(call.Request.Handle) &&
                    uncertainHandles.Count >= MaximumUncertainHandles;
                if (!overflow) uncertainHandles.Add(call.Request.Handle);
            }
        }
        // The caller abandoned this one operation, not the entire shared
        // stream. Keep its semaphore slot and unique identity until the
        // connection closes.
        abandoned.TryAdd(call.Id, call);
        // An abandoned select also breaks the connection, whatever its handle.
        if (overflow || call.Request.Op == "select")
            BreakConnection();
        // Not awaited; it only observes the completion, swallowing cancellation.
        ObserveAbandoned(call);
    }

    private async Task ObserveAbandoned(PendingCall call)
    {
        try
        {
            await call.Completion.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reads replies until the connection stops; an id of zero or less, or one not in pending, is a
    /// protocol error that ends the loop.
    /// </summary>
    private async Task ReceiveReplies()
    {
        try
        {
            while (!connectionStopped.IsCancellationRequested)
            {
                var response = await Wire.Receive<Response>(stream,
                    connectionStopped, FrameTimeout).ConfigureAwait(false);
                if (response.RequestId <= 0 ||
                    !pending.TryGetValue(response.RequestId, out var pendingCall))
                    throw new InvalidDataException(
                        "Unknown response identity");
                ValidateResponse(pendingCall.Request, response);
                // TryRemove lets only one of the receiver and BreakConnection complete a given
                // call.
                if (pending.TryRemove(response.RequestId, out _))
                    pendingCall.Completion.TrySetResult(response);
            }
        }
        catch (Exception exception) when (
            exception is IOException or OperationCanceledException or
                SocketException or InvalidDataException or
                System.Text.Json.JsonException or ObjectDisposedException)
            { BreakConnection(); }
    }

    private void BreakConnection()
    {
        // Set before the exchange so every caller sees the failure; only the first caller tears
        // down.
        failed = true;
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        try
        {
            connectionStop.Cancel();
            // The stream is disposed even if disposing the socket throws.
            try { tcp.Dispose(); }
            finally { stream.Dispose(); }
        }
        finally
        {
            // Completing with a ProtocolFailure response, not an exception, lets waiters handle a
            // broken connection like an error reply.
            foreach (var waiting in pending)
                if (pending.TryRemove(waiting.Key, out var call))
                { call.Completion.TrySetResult(new Response
                    { RequestId = waiting.Key, Error = ProtocolFailure });
                    call.Release(); }
            // Abandoned calls only need their permits back; any late reply can no longer arrive.
            foreach (var waiting in abandoned)
                if (abandoned.TryRemove(waiting.Key, out var entered))
                    entered.Release();
            shutdownComplete.TrySetResult();
        }
    }
    /// <summary>
    /// Rejects null entries, names that are empty or over 255 characters, negative lengths, device,
    /// reparse or VirtualAttribute flags, and Normal combined with any other flag (Normal alone
    /// passes, Normal|ReadOnly fails), plus times not representable as file times.
    /// </summary>
    private static bool ValidEntry(Entry entry)
    {
        if (entry is null || string.IsNullOrEmpty(entry.Name) ||
            entry.Name.Length > 255 || entry.Length < 0 ||
            (entry.Attributes & (FileAttributes.Device |
                FileAttributes.ReparsePoint | VirtualAttribute)) != 0 ||
            ((entry.Attributes & FileAttributes.Normal) != 0 &&
                entry.Attributes != FileAttributes.Normal) ||
            !ValidFileTime(entry.CreationUtc) ||
            !ValidFileTime(entry.AccessUtc) ||
            !ValidFileTime(entry.WriteUtc)) return false;
        var name = entry.Name;
        // Also rejects "." and "..", trailing dots or spaces, invalid file name characters and
        // names PathGuard.Reserved flags.
        return name is not ("." or "..") &&
            !name.EndsWith('.') &&
            !name.EndsWith(' ') &&
            name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !PathGuard.Reserved(name);
    }

    /// <summary>
    /// Null passes; otherwise exactly 32 digits or uppercase A–F, so a lowercase hex token fails.
    /// </summary>
    private static bool ValidIdentityToken(string token) =>
        token is null || (token.Length == 32 && token.All(static c =>
            (c is >= '0' and <= '9') ||
            (c is >= 'A' and <= 'F')));

    /// <summary>
    /// Null passes; ToFileTime throws for times before 1601 UTC, so DateTime.MinValue fails.
    /// </summary>
    private static bool ValidFileTime(DateTime? value)
    {
        if (value is null) return true;
        try { value.Value.ToFileTime(); return true; }
        catch (ArgumentOutOfRangeException) { return false; }
    }
    /// <summary>
    /// Returns ProtocolFailure at once on a failed connection; otherwise the listing runs under a
    /// token that fires on either the caller's cancellation or connection stop.
    /// </summary>
    public Response ListDirectory(string path,
        long handle = 0, CancellationToken cancellation = default)
    {
        if (failed) return new Response { Error = ProtocolFailure };
        using var linked = CancellationTokenSource
            .CreateLinkedTokenSource(cancellation, connectionStopped);
        try { return DirectoryListing.Read(r => Call(r, linked.Token),
            path, handle, linked.Token, false); }
        catch (OperationCanceledException) when (connectionStopped.IsCancellationRequested)
            { return new Response { Error = ProtocolFailure }; }
    }

    /// <summary>
    /// Disposing breaks the connection, so waiting calls complete with ProtocolFailure and their
    /// permits are returned.
    /// </summary>
    public void Dispose() => BreakConnection();
}
