/*
 * Runs the host side of a pairing exchange and gives a static Join for the other side. Both sides
 * use a TLS channel and an SRP exchange keyed by an eight-digit code; when both sides accept, each
 * saves the other as a known computer. On the host, Start begins an accept loop that admits
 * connections only while an invitation from Invite can take attempts, and caps how many are held
 * at once. Each admitted connection runs Serve on its own task, and the shared lock guards the
 * invitation and the admission table. DisposeAsync cancels the loop and waits for every served
 * connection to end.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Sysatia.Core;

public sealed class PairingService : IAsyncDisposable
{
    private ConfigurationStore store;
    private X509Certificate2 identity;
    private Func<KnownComputer, CancellationToken, Task<bool>> confirm;
    /// <summary>
    /// Guards invitation, sources and each Admission's ProofReserved flag; the accept loop and
    /// every Serve task take it.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Serve task per admission id; a continuation removes each entry when its task ends, and
    /// DisposeAsync waits on what remains.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task> tasks = new();
    /// <summary>
    /// Live connections keyed by admission id, capped at four overall and two per source address;
    /// Serve removes its own entry when it ends.
    /// </summary>
    private readonly Dictionary<int, Admission> sources = [];
    private readonly int? filePort;
    private TcpListener? listener;
    private Task? accept;
    private PairingInvitation? invitation;
    /// <summary>
    /// Ids come from incrementing this counter, so the first is 1; PickDisplacement relies on no
    /// real id being 0.
    /// </summary>
    private int next;
    private int disposed;

    public PairingService(ConfigurationStore store, X509Certificate2 identity, Func<KnownComputer, CancellationToken, Task<bool>> confirm, int? advertisedFilePort = null)
    {
        this.store = store;
        this.identity = identity;
        this.confirm = confirm;
        filePort = ValidateFilePort(advertisedFilePort);
    }

    /// <summary>
    /// Valid only after Start; before that, listener is null. Reading the actual port lets Start be
    /// called with port 0.
    /// </summary>
    public int Port => ((IPEndPoint)listener!.LocalEndpoint).Port;

    /// <summary>
    /// Start can be called only once per instance; a second call throws even after the listener has
    /// stopped. The backlog is 8 pending connections.
    /// </summary>
    public void Start(IPAddress address, int port)
    {
        if (listener is not null)
            throw new InvalidOperationException();
        listener = new TcpListener(address, port);
        listener.Start(8);
        accept = Task.Run(Accept);
    }

    /// <summary>
    /// Any earlier invitation is disposed and replaced, so connections admitted under it fail the
    /// ReferenceEquals check in Accept. The default lifetime is two minutes.
    /// </summary>
    public PairingInvitation Invite(TimeSpan? duration = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            invitation?.Dispose();
            return invitation = new PairingInvitation(duration ?? TimeSpan.FromMinutes(2));
        }
    }

    /// <summary>
    /// Chooses which held connection a newcomer from source may push out, or null to refuse the
    /// newcomer. A source that already holds two slots may only displace its own lowest-id slot
    /// that has not reserved a proof; the default tuple's Id of 0 marks that none exists.
    /// Otherwise, below four slots nothing is displaced. At four, the unreserved slot with the
    /// lowest id is taken from the source holding the most unreserved slots. For example, with
    /// (1,A), (2,B), (3,B reserved) and (4,C), a newcomer from D gets 1: A, B and C each have one
    /// unreserved slot, and A's id is lowest.
    /// </summary>
    internal static int? PickDisplacement(IEnumerable<(int Id,IPAddress Source,bool ProofReserved)> active,IPAddress source)
    {
        (int Id,IPAddress Source,bool ProofReserved)[]slots=active.ToArray();
        if(slots.Count(slot=>slot.Source.Equals(source))>=2)
        {
            (int Id,IPAddress,bool ProofReserved)candidate=slots.Where(slot=>slot.Source.Equals(source)&&!slot.ProofReserved).DefaultIfEmpty().MinBy(slot=>slot.Id);
            return candidate.Id==0 ? null : candidate.Id;
        }
        if(slots.Length<4) return null;
        var sourceWithSpareSlot=slots.Where(slot=>!slot.ProofReserved).GroupBy(slot=>slot.Source)
            .OrderByDescending(group=>group.Count())
            .ThenBy(group=>group.Min(slot=>slot.Id))
            .FirstOrDefault();
        return sourceWithSpareSlot?.MinBy(slot=>slot.Id).Id;
    }

    /// <summary>
    /// Accepts one connection at a time and admits it in two locked phases. The slow wait for a
    /// displaced connection's cleanup happens between them, outside the lock.
    /// </summary>
    private async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            IPAddress source;
            // A failed accept, or a connection reset as it is accepted, ends only that connection;
            // the loop goes on accepting.
            try { client = await listener!.AcceptTcpClientAsync(stop.Token); }
            catch (SocketException) when (!stop.IsCancellationRequested) { continue; }
            // The peer can reset between accept and this read; only that client is dropped.
            try { source = ((IPEndPoint)client.Client.RemoteEndPoint!).Address; }
            catch (SocketException) { client.Dispose(); continue; }
            int id = Interlocked.Increment(ref next);
            Admission? displaced = null;
            PairingInvitation? current;
            lock (gate)
            {
                current = invitation;
                if (current is null || !current.CanAttempt)
                {
                    client.Dispose();
                    continue;
                }
                // The same limits PickDisplacement checks. It is called only when they are hit, so
                // a null result here means refusal.
                if (sources.Values.Count(slot => slot.Source.Equals(source)) >= 2 || sources.Count >= 4)
                {
                    int? displacedId=PickDisplacement(sources.Values.Select(slot=>(slot.Id,slot.Source,slot.ProofReserved)),source);
                    if(displacedId is null)
                    {
                        client.Dispose();
                        continue;
                    }
                    displaced=sources[displacedId.Value];
                }
                // Disposing the displaced client makes its Serve fail on its next read or write;
                // its finally block then frees the slot.
                displaced?.Client.Dispose();
            }
            if (displaced is not null && tasks.TryGetValue(displaced.Id, out Task? cleanup))
            {
                // Waits up to two seconds for the displaced task to end. On timeout the newcomer
                // is dropped, because the slot may still be held.
                try { await cleanup.WaitAsync(TimeSpan.FromSeconds(2), stop.Token); }
                catch (TimeoutException) { client.Dispose(); continue; }
                catch (OperationCanceledException) { client.Dispose(); throw; }
            }
            lock (gate)
            {
                // Checked again because the lock was released. The invitation may have been
                // replaced or used up, and other connections may have taken the freed slot.
                if (!ReferenceEquals(current, invitation) || !current.CanAttempt || sources.Count >= 4 || sources.Values.Count(slot => slot.Source.Equals(source)) >= 2)
                {
                    client.Dispose();
                    continue;
                }
                sources.Add(id, new Admission(id, source, client));
            }
            tasks[id] = Task.Run(async () =>
            {
                try { await Serve(client, current, id); }
                finally { lock (gate) sources.Remove(id); }
            });
            // Removes the finished task so tasks holds only live work. The entry is stored before
            // this runs, so it cannot be removed early.
            _ = tasks[id].ContinueWith(_ => tasks.TryRemove(id, out Task? _), TaskScheduler.Default);
        }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) {}
        catch (SocketException) when (stop.IsCancellationRequested) {}
    }

    /// <summary>
    /// Runs the host half of the exchange on one connection: TLS, hello, challenge, proof, user
    /// confirmation, save and final acknowledgement. A 15-second deadline is linked to both service
    /// shutdown and the invitation's cancellation. The flags record how far the run got, so the
    /// catch block reports to the invitation correctly.
    /// </summary>
    private async Task Serve(TcpClient client, PairingInvitation current, int id)
    {
        bool claimed = false;
        bool saved = false;
        bool proofReserved = false;
        KnownComputer? peer = null;
        using (client)
        using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, current.Cancellation))
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                string? clientPin = null, clientCertificate = null;
                string serverPin = Wire.Fingerprint(identity);
                using SslStream tls = new(client.GetStream(), false, (_, certificate, _, _) =>
                {
                    clientPin = certificate is null ? null : Wire.Fingerprint(certificate);
                    clientCertificate = certificate is null ? null : Convert.ToBase64String(certificate.GetRawCertData());
                    // Any client certificate is accepted except one with this host's own
                    // fingerprint. The fingerprint and raw certificate are captured so they can be
                    // bound into the SRP context and stored with the peer.
                    return clientPin is not null && clientPin != serverPin;
                });
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = identity,
                    ClientCertificateRequired = true,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }, deadline.Token);
                if (clientPin is null || clientCertificate is null)
                    throw new AuthenticationException();
                PairingProtocol.Hello hello = await PairingProtocol.Receive<PairingProtocol.Hello>(tls, deadline.Token);
                if (hello.Version != 1)
                    throw new AuthenticationException();
                PairingProtocol.ValidatePeer(hello.Name, hello.Port);
                PairingProtocol.Hex(hello.Nonce, 32);
                HostConfiguration configuration = store.Read();
                // The peer's address comes from the socket, not from anything the client sent.
                peer = new KnownComputer(hello.Name!, ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString(), hello.Port, clientPin, clientCertificate);
                PairingProtocol.Challenge challenge = new(current.Id, configuration.Name, filePort ?? configuration.Port, PairingProtocol.RandomHex(32), PairingProtocol.RandomHex(32), "");
                byte[] code = current.CopyCode();
                Org.BouncyCastle.Crypto.Agreement.Srp.Srp6Server srp;
                try
                {
                    srp = PairingProtocol.NewServer(PairingProtocol.Hex(challenge.Salt, 32), PairingProtocol.Context(hello, challenge, clientPin, serverPin), code);
                }
                finally
                {
                    // The code copy is zeroed even if building the SRP server throws.
                    CryptographicOperations.ZeroMemory(code);
                }
                challenge = challenge with { Public = PairingProtocol.EncodePublic(srp.GenerateServerCredentials()) };
                await PairingProtocol.Send(tls, challenge, deadline.Token);
                PairingProtocol.ClientProof proof = await PairingProtocol.Receive<PairingProtocol.ClientProof>(tls, deadline.Token);
                Org.BouncyCastle.Math.BigInteger clientPublic = PairingProtocol.Public(proof.Public);
                Org.BouncyCastle.Math.BigInteger clientEvidence = PairingProtocol.Proof(proof.Proof);
                // An attempt is charged only once a client has sent a well-formed proof, so a
                // connection that stalls earlier costs nothing. Marking the slot reserved keeps
                // PickDisplacement from evicting it.
                lock (gate)
                {
                    if (!sources.TryGetValue(id, out Admission? slot) || !current.TryAttempt())
                        throw new AuthenticationException();
                    slot.ProofReserved = true;
                    proofReserved = true;
                }
                srp.CalculateSecret(clientPublic);
                if (!srp.VerifyClientEvidenceMessage(clientEvidence))
                    throw new AuthenticationException();
                await PairingProtocol.Send(tls, new PairingProtocol.ServerProof(PairingProtocol.EncodeProof(srp.CalculateServerEvidenceMessage())), deadline.Token);
                PairingProtocol.Decision acknowledgement = await PairingProtocol.Receive<PairingProtocol.Decision>(tls, deadline.Token);
                if (acknowledgement.State != "proof-accepted")
                    throw new AuthenticationException();
                // Only one connection can claim the invitation. From here on, a failure ends the
                // invitation instead of only counting a failed attempt.
                if (!current.TryClaim())
                    throw new AuthenticationException();
                claimed = true;
                // The deadline is lifted while the local user decides, but shutdown and invitation
                // cancellation still end the wait. WaitAsync abandons a confirm callback that
                // ignores its token.
                deadline.CancelAfter(Timeout.InfiniteTimeSpan);
                if (!await confirm(peer, deadline.Token).WaitAsync(deadline.Token))
                    throw new AuthenticationException();
                deadline.Token.ThrowIfCancellationRequested();
                if (!current.TryBeginCommit())
                    throw new OperationCanceledException();
                // The peer is saved before "approved" is sent, so the joining side never stores a
                // pairing this host has not saved.
                SaveComputer(store, peer);
                saved = true;
                await PairingProtocol.Send(tls, new PairingProtocol.Decision("approved"), deadline.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                PairingProtocol.Decision saveState = await PairingProtocol.Receive<PairingProtocol.Decision>(tls, deadline.Token);
                if (saveState.State != "saved")
                    throw new AuthenticationException();
                current.Finish(new PairingOutcome(true, "Ordinateurs associés. Aucun nouveau dossier n'a été partagé.", peer, true));
                await PairingProtocol.Send(tls, new PairingProtocol.Decision("complete"), deadline.Token);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // Only the exception type and whether the save happened are logged.
                Console.Error.WriteLine($"{DateTime.UtcNow:O} pairing-attempt; reason={failure.GetType().Name}; saved={saved}");
                if (claimed)
                {
                    // Once claimed, the invitation is finished even on failure. The peer is
                    // reported only if it was already saved.
                    current.Finish(new PairingOutcome(false, saved
                        ? "Ce PC a enregistré l'association, mais sa confirmation sur l'autre PC est inconnue. Aucun nouvel accès n'a été accordé."
                        : "Association annulée ou non enregistrée. Aucun nouvel accès n'a été accordé.", saved ? peer : null, saved));
                    return;
                }
                // Failures before the proof was reserved leave the invitation's attempt accounting
                // untouched.
                if (proofReserved)
                    current.FailedAttempt();
            }
        }
    }

    /// <summary>
    /// Replaces any stored computer with the same fingerprint, ignoring case. It also drops every
    /// share permission keyed by that fingerprint, so re-pairing grants no earlier access. The
    /// revision read here is passed to Save along with the new configuration.
    /// </summary>
    internal static void SaveComputer(ConfigurationStore store, KnownComputer peer)
    {
        HostConfiguration config = store.Read();
        KnownComputer[] computers = config.Computers.Where(p => !p.Fingerprint.Equals(peer.Fingerprint, StringComparison.OrdinalIgnoreCase)).Append(peer).ToArray();
        LocalShare[] shares = config.Shares.Select(s => s with
        {
            Permissions = s.Permissions.Where(p => !p.Key.Equals(peer.Fingerprint, StringComparison.OrdinalIgnoreCase)).ToDictionary()
        }).ToArray();
        store.Save(config with { Computers = computers, Shares = shares }, config.Revision);
    }

    /// <summary>
    /// Runs the joining half: it connects, proves knowledge of the code, waits for the host's
    /// approval, saves the host, then exchanges final acknowledgements. Failures before the save
    /// throw. After the save, a failure returns an unsuccessful outcome that still reports the peer
    /// as saved.
    /// </summary>
    public static async Task<PairingOutcome> Join(ConfigurationStore store, X509Certificate2 identity, string host, int port, string code, CancellationToken cancellation = default, int? advertisedFilePort = null)
    {
        ValidateFilePort(advertisedFilePort);
        // The code must be exactly eight ASCII digits; for example, "1234567" or "1234567a" is
        // rejected before any connection is made.
        if (code.Length != 8 || code.Any(c => !char.IsAsciiDigit(c)))
            throw new ArgumentException("Saisissez les 8 chiffres affichés sur l'autre PC.");
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using TcpClient client = new() { NoDelay = true };
        await client.ConnectAsync(host, port, deadline.Token);
        string? serverPin = null, serverCertificate = null;
        string clientPin = Wire.Fingerprint(identity);
        using SslStream tls = new(client.GetStream(), false, (_, certificate, _, _) =>
        {
            serverPin = certificate is null ? null : Wire.Fingerprint(certificate);
            serverCertificate = certificate is null ? null : Convert.ToBase64String(certificate.GetRawCertData());
            return serverPin is not null && serverPin != clientPin;
        });
        // The target host is fixed, and the callback alone decides whether the server certificate
        // is accepted.
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "sysatia-pairing",
            ClientCertificates = [identity],
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, deadline.Token);
        if (serverPin is null || serverCertificate is null)
            throw new AuthenticationException();
        HostConfiguration configuration = store.Read();
        PairingProtocol.Hello hello = new(1, configuration.Name, advertisedFilePort ?? configuration.Port, PairingProtocol.RandomHex(32));
        await PairingProtocol.Send(tls, hello, deadline.Token);
        PairingProtocol.Challenge challenge = await PairingProtocol.Receive<PairingProtocol.Challenge>(tls, deadline.Token);
        PairingProtocol.ValidatePeer(challenge.Name, challenge.Port);
        PairingProtocol.Hex(challenge.Nonce, 32);
        PairingProtocol.Hex(challenge.Invitation, 16);
        Org.BouncyCastle.Crypto.Agreement.Srp.Srp6Client srp = PairingProtocol.NewClient();
        byte[] secretCode = Encoding.ASCII.GetBytes(code);
        Org.BouncyCastle.Math.BigInteger clientPublic;
        try
        {
            clientPublic = srp.GenerateClientCredentials(PairingProtocol.Hex(challenge.Salt, 32), PairingProtocol.Context(hello, challenge, clientPin, serverPin), secretCode);
        }
        finally
        {
            // The code's bytes are zeroed whether or not credential generation throws.
            CryptographicOperations.ZeroMemory(secretCode);
        }
        srp.CalculateSecret(PairingProtocol.Public(challenge.Public));
        await PairingProtocol.Send(tls, new PairingProtocol.ClientProof(PairingProtocol.EncodePublic(clientPublic), PairingProtocol.EncodeProof(srp.CalculateClientEvidenceMessage())), deadline.Token);
        PairingProtocol.ServerProof serverProof = await PairingProtocol.Receive<PairingProtocol.ServerProof>(tls, deadline.Token);
        // This side proves the code first and then verifies the host's evidence, so a host without
        // the code is refused here.
        if (!srp.VerifyServerEvidenceMessage(PairingProtocol.Proof(serverProof.Proof)))
            throw new AuthenticationException("Association refusée.");
        await PairingProtocol.Send(tls, new PairingProtocol.Decision("proof-accepted"), deadline.Token);
        // Allows two minutes for the host's user to approve; the host itself has no limit during
        // this wait.
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        PairingProtocol.Decision decision = await PairingProtocol.Receive<PairingProtocol.Decision>(tls, deadline.Token);
        if (decision.State != "approved")
            throw new AuthenticationException();
        KnownComputer peer = new(challenge.Name!, ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString(), challenge.Port, serverPin, serverCertificate);
        // Cancellation that arrived after the approval was read still prevents the save.
        deadline.Token.ThrowIfCancellationRequested();
        SaveComputer(store, peer);
        // If this last confirmation path fails, only the other computer may still be pending.
        try
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            await PairingProtocol.Send(tls, new PairingProtocol.Decision("saved"), deadline.Token);
            PairingProtocol.Decision completed = await PairingProtocol.Receive<PairingProtocol.Decision>(tls, deadline.Token);
            if (completed.State != "complete")
                throw new AuthenticationException();
            return new PairingOutcome(true, "Ordinateurs associés. Aucun nouveau dossier n'a été partagé.", peer, true);
        }
        catch (Exception confirmationFailure) when (confirmationFailure is not OutOfMemoryException)
        {
            Console.Error.WriteLine($"{DateTime.UtcNow:O} pairing-confirmation-unknown; reason={confirmationFailure.GetType().Name}");
            return new PairingOutcome(false, "L'association est enregistrée sur ce PC, mais sa dernière confirmation n'a pas été reçue. Aucun nouvel accès n'a été accordé.", peer, true);
        }
    }

    /// <summary>
    /// Null means no override, and the configured port is used. Any other value must be a valid TCP
    /// port from 1 to 65535.
    /// </summary>
    private static int? ValidateFilePort(int? port)
    {
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        lock (gate)
            invitation?.Dispose();
        // The order matters: cancel the token, then stop the listener so a pending accept fails,
        // then wait for the loop and every Serve task. Only then can stop be disposed, because
        // their linked deadlines depend on it.
        await stop.CancelAsync();
        listener?.Stop();
        if (accept is not null)
            await accept;
        await Task.WhenAll(tasks.Values);
        stop.Dispose();
    }

    /// <summary>
    /// One held connection. Its client is kept so a newer connection can force it closed, and
    /// ProofReserved is changed only under the shared lock.
    /// </summary>
    private sealed class Admission(int id,IPAddress source,TcpClient client)
    {
        public int Id { get; } = id;
        public IPAddress Source { get; } = source;
        public TcpClient Client { get; } = client;
        public bool ProofReserved { get; set; }
    }
}
