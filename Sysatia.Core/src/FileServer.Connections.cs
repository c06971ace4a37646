using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Sysatia.Core;

public sealed partial class FileServer
{
    /// <summary>The client's bound too: once a frame has started it must finish within this.</summary>
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BudgetPoll = TimeSpan.FromMilliseconds(10);
    /// <summary>The client's windows: 32 ordinary calls and 4 cleanup calls in flight.</summary>
    private const int OrdinaryWindow = 32, ControlWindow = 4;

    /// <summary>
    /// One connection: TLS admission of a client certificate whose fingerprint the host knows, a
    /// capacity slot (or a replacement-only session when full), then the read loop that charges
    /// each request to the byte budgets and hands it to ProcessRequest.
    /// </summary>
    private async Task Serve(int id, TcpClient client)
    {
        LiveSession? live = null;
        SslStream? tls = null;
        try
        {
            string? peer = null;
            tls = new SslStream(client.GetStream(), false, (_, certificate, _, _) =>
            {
                // Trust is the host's list of paired fingerprints, checked below, not a chain.
                peer = certificate is null ? null : Wire.Fingerprint(certificate);
                return peer is not null;
            });
            await admissionWork.WaitAsync(stop.Token);
            try
            {
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                handshake.CancelAfter(HandshakeTimeout);
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = identity,
                    ClientCertificateRequired = true,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }, handshake.Token);
            }
            finally { admissionWork.Release(); }
            lock (admission) pending.Remove(id);
            if (peer is null || !Authorized(peer)) return;
            live = await Register(peer, client);
            await ReadRequests(live, tls);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A client that simply hangs up, or a server that stops, is not a failure.
            if (!stop.IsCancellationRequested && exception is not (EndOfStreamException or OperationCanceledException))
                DiagnosticLog.Error(DiagnosticEvent.ClientClosed, exception);
        }
        finally
        {
            lock (admission) pending.Remove(id);
            clients.TryRemove(id, out _);
            client.Dispose();
            if (live != null)
            {
                Task<bool> retirement;
                lock (operations) retirement = RetireLocked(live);
                await retirement;
                // Its queue token is no longer read once retirement has drained the requests.
                live.QueueStop.Dispose();
            }
            // Disposed only after retirement has drained the requests that reply through it.
            tls?.Dispose();
        }
    }

    private bool Authorized(string peer)
    {
        try { return authorized(peer); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Console.Error.WriteLine($"{DateTime.UtcNow:O} authorization-read-failed; reason={exception.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// When the server is full, one idle session is retired first (within namespaceWaitLimit); a
    /// connection that still finds no slot may only replace one of its peer's sessions.
    /// </summary>
    private async Task<LiveSession> Register(string peer, TcpClient client)
    {
        BeforeNamespaceWaitForTest?.Invoke(peer);
        try { await TryRetireIdle(peer).WaitAsync(namespaceWaitLimit, stop.Token); }
        catch (TimeoutException) { }
        var files = session(peer);
        // Forkable sessions serve independent handles concurrently.
        if (files is IForkableRequestSession forkable) files = new ConcurrentRequestSession(forkable);
        LiveSession live;
        lock (operations)
        {
            var (global, peerSessions) = OccupiedCapacityLocked(peer);
            live = new LiveSession(peer, files, client, stop.Token)
            {
                ReplacementOnly = global >= ordinaryLimit || peerSessions >= peerLimit,
                LastUse = ++activityOrder
            };
            activeSessions.Add(live);
        }
        AfterNamespaceAcquiredForTest?.Invoke(peer);
        return live;
    }

    private async Task ReadRequests(LiveSession live, SslStream tls)
    {
        while (true)
        {
            var request = await Wire.Receive<Request>(tls, live.QueueStop.Token, FrameTimeout);
            var refused = ValidateRequestEnvelope(request);
            var control = request.Op is "close" or "unlock" or "list-cancel" or "search-cancel";
            var charge = refused != 0 || control ? 0 : RequestCharge(request);
            // A request larger than the peer's whole budget could never be admitted.
            if (charge > peerRequestBudgetBytes) refused = 8;
            if (refused != 0)
            {
                await SendResponse(live, tls, new Response { RequestId = request.RequestId, Error = refused });
                continue;
            }
            // Reading pauses while the request does not fit the server's or the peer's budget,
            // until earlier requests return their bytes.
            while (!Admit(live, control, charge))
                await Task.Delay(BudgetPoll, live.QueueStop.Token);
            _ = Task.Run(() => ProcessRequest(live, tls, request, control, charge));
        }
    }

    private bool Admit(LiveSession live, bool control, long charge)
    {
        lock (operations)
        {
            if (live.Retired) throw new OperationCanceledException();
            // The client never has more calls in flight than its windows; more is a broken peer.
            if (control ? live.ControlWork >= ControlWindow : live.OrdinaryWork >= OrdinaryWindow)
                throw new IOException("Request window exceeded");
            if (!control)
            {
                var peerBytes = retainedPeerBytes.GetValueOrDefault(live.Peer);
                if (retainedRequestBytes + charge > requestBudgetBytes || peerBytes + charge > peerRequestBudgetBytes)
                    return false;
                retainedRequestBytes += charge;
                retainedPeerBytes[live.Peer] = peerBytes + charge;
                live.OrdinaryWork++;
            }
            else live.ControlWork++;
            live.WorkCount++;
            return true;
        }
    }
}
