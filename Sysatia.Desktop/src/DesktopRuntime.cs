/*
 * Runs the desktop side of the peer-to-peer file sharing. The constructor starts a file server, a
 * pairing listener on the next port and local discovery, all with one certificate identity, and
 * disposes what it started if any step fails. OpenComputer either reuses the mount for a peer
 * fingerprint or builds a PeerAccess and a Dokan network drive on a free letter, then publishes it
 * in the mounts list. MaintainMounts applies fresh peer results to matching mounts, and Disconnect
 * and DisposeAsync remove and dispose them. openGate serializes opening and disconnecting,
 * mountGate guards only the list, and the volatile stopping flag makes late work give up once
 * disposal starts.
 */
using DokanNet;
using DokanNet.Logging;
using Sysatia.Core;
using Sysatia.Installation;
using Sysatia.Dokan;
using Sysatia.Diagnostics;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;

namespace Sysatia.Desktop;

internal sealed class DesktopRuntime : IAsyncDisposable
{
    private readonly ConfigurationStore store;
    private readonly NoveltyConsultationService consultations;
    private readonly X509Certificate2 identity;
    private readonly FileServer server;
    private readonly DiscoveryService discovery;
    private readonly int filePort;
    /// <summary>
    /// Set only when discovery.Start throws a SocketException, and DiscoveryError reports it ahead
    /// of the discovery service's own error.
    /// </summary>
    private string? discoveryStartError;
    /// <summary>
    /// Created on the first open attempt, shared by every drive instance, and disposed only at the
    /// end of DisposeAsync.
    /// </summary>
    private DokanNet.Dokan? dokan;
    private readonly NullLogger logger = new();
    /// <summary>
    /// Lock order is openGate then mountGate, both here and in Disconnect. mountGate is held only
    /// to copy, add or remove list entries.
    /// </summary>
    private readonly object mountGate = new();
    private readonly object openGate = new();
    private readonly List<MountedComputer> mounts = [];
    /// <summary>
    /// Volatile so that threads reading it outside any lock, such as the warning handler, the
    /// authorization predicate and maintenance, see the change made by DisposeAsync.
    /// </summary>
    private volatile bool stopping;
    /// <summary>
    /// Maintenance for a mount is queued here under that mount as key. It is stopped in
    /// DisposeAsync before mounts are disconnected.
    /// </summary>
    private readonly KeyedWork<MountedComputer> maintenance = new();
    public ConfigurationStore Store => store;
    internal ReceivedNoveltyMonitor Novelties { get; }
    public PairingService Pairing { get; }
    /// <summary>
    /// When no handler is set, pairing confirmation resolves to false, so an incoming pairing is
    /// not confirmed.
    /// </summary>
    public Func<KnownComputer, CancellationToken, Task<bool>>? ConfirmPairing { get; set; }
    public string? DiscoveryError => discoveryStartError ?? discovery.Error;
    public event Action<string, Guid, bool>? ListingWarningChanged;
    /// <summary>
    /// Returns a copy, so callers can enumerate while mounts are added or removed. Later changes do
    /// not appear in a copy already taken.
    /// </summary>
    public MountedComputer[] Computers
    {
        get
        {
            lock (mountGate)
                return mounts.ToArray();
        }
    }
    /// <summary>
    /// Flattens each computer's own folder snapshot. A computer whose presentation has not been
    /// built contributes no folders.
    /// </summary>
    public MountedFolder[] Mounts =>
        Computers.SelectMany(p => p.Folders).ToArray();
    public DiscoveredComputer[] Discovered => discovery.Snapshot();

    public DesktopRuntime(ConfigurationStore store)
    {
        this.store = store;
        var configuration = store.Read();
        var application = Path.Combine(AppContext.BaseDirectory, "Sysatia.exe");
        // The file port comes from the executable path, the release version and the configured
        // port. Every listener and pairing call below uses this resolved value.
        filePort = AccountNetworkEndpoint.Resolve(
            application,
            DesktopRelease.ReadVersion(AppContext.BaseDirectory),
            configuration.Port);
        // Derives the pairing listener's port from the file port, wrapping to 48733 when the file
        // port is 65535, e.g. 48800 gives 48801. Discovery advertises the same value, so both must
        // stay in step.
        var nextPort = filePort == ushort.MaxValue ? 48733 : filePort + 1;
        identity = Identity.Load(configuration.CertificateThumbprint);
        server = new FileServer(store, identity);
        Pairing = new PairingService(
            store,
            identity,
            (peer, cancellation) => System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => ConfirmPairing?.Invoke(peer, cancellation) ?? Task.FromResult(false)).Task.Unwrap(),
            filePort);
        discovery = new DiscoveryService(
            () => store.Read() with { Port = filePort },
            identity,
            nextPort);
        try
        {
            // A malformed BindAddress throws from IPAddress.Parse before anything starts. It still
            // goes through the cleanup below and is rethrown unchanged.
            server.Start(IPAddress.Parse(configuration.BindAddress), filePort);
            Pairing.Start(IPAddress.Parse(configuration.BindAddress), nextPort);
            // A discovery socket failure is tolerated and only recorded in the log. Peers already
            // paired can still be reached at their known address.
            try
            {
                discovery.Start();
            }
            catch (SocketException exception)
            {
                discoveryStartError =
                    "Le canal de détection locale est indisponible. Les accès déjà associés restent utilisables si leur adresse est inchangée. Quittez puis rouvrez Frérèche pour réessayer.";
                DiagnosticLog.Error(
                    DiagnosticEvent.DiscoveryStart,
                    exception);
            }
        }
        catch (Exception exception)
        {
            // Construction failed, so the pairing service and server are torn down here. They are
            // disposed synchronously from the constructor on a pool thread, so the UI dispatcher
            // is not blocked waiting on itself. Server disposal runs even if pairing disposal
            // throws.
            Task.Run(async () =>
            {
                try { await Pairing.DisposeAsync(); }
                finally { await server.DisposeAsync(); }
            }).GetAwaiter().GetResult();
            // The identity is disposed after the services that use it have been disposed.
            identity.Dispose();
            // Only "address in use" and "access denied" socket errors are turned into user-facing
            // messages. Any other failure is rethrown unchanged.
            if (exception is SocketException
                {
                    SocketErrorCode: SocketError.AddressAlreadyInUse
                })
            {
                throw new IOException(
                    "Le port réseau réservé à ce compte est déjà utilisé. Quittez l’autre instance de Frérèche de ce même compte, ou l’application qui occupe ce port, puis réessayez. Les autres comptes Windows peuvent rester ouverts.",
                    exception);
            }
            if (exception is SocketException
                {
                    SocketErrorCode: SocketError.AccessDenied
                })
                throw new IOException(
                    "Windows refuse d’ouvrir le port réseau réservé à ce compte. La configuration est conservée ; consultez le diagnostic avant de modifier les protections Windows.",
                    exception);
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
        // Novelty monitoring uses ConnectForSearch to reach peers and the store's authorization
        // read to check them.
        Novelties = new(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Sysatia",
                "novelties"),
            ConnectForSearch,
            Store.ReadForAuthorization);
        // Invalidated on every Disconnect so consultations do not refer to a drive that has been
        // removed.
        consultations = new(Novelties);
    }

    /// <summary>
    /// Pairs with a discovered peer at its host and advertised pairing port, sending the local file
    /// port. An incomplete outcome is recorded and returned rather than thrown, and elapsed time is
    /// logged either way.
    /// </summary>
    public async Task<PairingOutcome> Join(DiscoveredComputer peer, string code, CancellationToken cancellation)
    {
        var started = Stopwatch.GetTimestamp();
        DiagnosticEvents.Record("pairing", "started");
        try
        {
            var outcome = await PairingService.Join(
                store, identity, peer.Host, peer.PairingPort, code, cancellation, filePort);
            DiagnosticEvents.Record("pairing", outcome.Complete ? "ok" : "incomplete",
                elapsed: Stopwatch.GetElapsedTime(started));
            return outcome;
        }
        catch (Exception exception)
        {
            DiagnosticEvents.RecordFailure("pairing", exception,
                Stopwatch.GetElapsedTime(started));
            throw;
        }
    }

    /// <summary>
    /// Each connection is pinned to the stored fingerprint and given a 3 second timeout.
    /// </summary>
    public RemoteConnection ConnectForSearch(KnownComputer peer) =>
        new(peer.Host, peer.Port, identity, peer.Fingerprint, TimeSpan.FromSeconds(3));

    /// <summary>
    /// Wraps the query with start, success and failure diagnostics. Each PeerResult is passed to
    /// report as the catalogue produces it, when report is given.
    /// </summary>
    public async Task<PeerResult[]> QueryComputers(
        HostConfiguration config,
        Func<PeerResult, Task>? report = null)
    {
        var started = Stopwatch.GetTimestamp();
        DiagnosticEvents.Record("discovery", "started");
        try
        {
            var results = await QueryComputersObserved(config, report);
            DiagnosticEvents.Record("discovery", "ok", elapsed: Stopwatch.GetElapsedTime(started));
            return results;
        }
        catch (Exception exception)
        {
            DiagnosticEvents.RecordFailure("discovery", exception,
                Stopwatch.GetElapsedTime(started));
            throw;
        }
    }

    /// <summary>
    /// Queries against the current discovery snapshot. For each peer the catalogue hands back, the
    /// callback confirms its route and stores its name. Store write failures are only written to
    /// stderr, so one unwritable configuration does not fail the whole query.
    /// </summary>
    private Task<PeerResult[]> QueryComputersObserved(
        HostConfiguration config,
        Func<PeerResult, Task>? report) =>
        PeerCatalog.Query(
            config,
            Discovered,
            identity,
            report,
            peer =>
            {
                discovery.ConfirmRoute(peer);
                try { Store.UpdateAuthenticatedPeerName(peer.Fingerprint, peer.Name); }
                catch (Exception exception)
                    when (exception is IOException
                        or InvalidDataException
                        or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine(
                        $"{DateTime.UtcNow:O} peer-label; reason={exception.GetType().Name}");
                }
            });

    /// <summary>
    /// Mounts or reuses the whole computer, then opens one share on it. Single throws if no folder
    /// with that share id is present afterwards.
    /// </summary>
    public MountedFolder Open(KnownComputer peer, ShareDescription share)
    {
        var computer = OpenComputer(peer);
        computer.Access.OpenFolder(share.Id);
        return computer.Folders.Single(f => f.Share.Id == share.Id);
    }

    public MountedComputer OpenComputer(KnownComputer peer)
    {
        var started = Stopwatch.GetTimestamp();
        DiagnosticEvents.Record("mount", "started");
        try
        {
            var mounted = OpenComputerObserved(peer);
            DiagnosticEvents.Record("mount", "ok",
                elapsed: Stopwatch.GetElapsedTime(started));
            return mounted;
        }
        catch (Exception exception)
        {
            DiagnosticEvents.RecordFailure("mount", exception,
                Stopwatch.GetElapsedTime(started));
            throw;
        }
    }

    private MountedComputer OpenComputerObserved(KnownComputer peer)
    {
        lock (openGate)
        {
            // Opening and disconnecting share openGate. Checking for stop inside the lock means no
            // new mount can slip in after DisposeAsync has begun tearing mounts down.
            ObjectDisposedException.ThrowIf(stopping, this);
            // Reused mounts are matched by fingerprint without regard to case. Computers briefly
            // takes mountGate inside openGate, following the lock order.
            var existing = Computers.FirstOrDefault(m =>
                    m.Computer.Fingerprint.Equals(peer.Fingerprint, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // A stopped drive is not silently remounted. The user has to close it first so
                // open documents are not lost.
                if (!existing.Running)
                {
                    throw new IOException(
                        $"Le lecteur de « {peer.Name} » s'est arrêté. Préservez les documents ouverts, puis fermez cet accès local avant de le rouvrir.");
                }
                // A live mount is refreshed from its owner and its folders are rebuilt, so
                // reopening also picks up share changes.
                existing.Access.RefreshFromOwner();
                existing.UpdatePresentation();
                return existing;
            }
            // The upper-cased fingerprint names the alias file and the volume and keys warning
            // events. Comparisons against stored fingerprints still ignore case.
            var pin = peer.Fingerprint.ToUpperInvariant();
            var peerPaths = Path.Combine(
                Path.GetDirectoryName(Store.FilePath)!,
                "peer-paths",
                pin + ".json");
            // Access stays authorized only while not stopping, while the store read returns a
            // value, and while that value still lists this fingerprint. Removing the peer from
            // configuration therefore revokes it.
            var access = new PeerAccess(
                peer,
                identity,
                new PeerAliasStore(peerPaths, pin),
                () =>
                {
                    if (stopping)
                        return false;
                    var current = Store.ReadForAuthorization();
                    return current is not null && current.Computers.Any(
                        p => p.Fingerprint.Equals(pin, StringComparison.OrdinalIgnoreCase));
                });
            var listings = new ListingCompleteness();
            // Captured by the warning handler and stays null until construction succeeds.
            MountedComputer? mounted = null;
            // Warnings are raised only after the mount is published in mounts and before it is
            // removed. Events raised while it is being built, or after it is disconnected, are
            // dropped.
            listings.Changed += (shareId, incomplete) =>
            {
                if (stopping ||
                    mounted is null ||
                    !Computers.Contains(mounted))
                    return;
                ListingWarningChanged?.Invoke(pin, shareId, incomplete);
            };
            DokanInstance? instance = null;
            try
            {
                // The catalogue is loaded before a drive exists. If this throws, the catch
                // disposes access and nothing is published.
                access.RefreshFromOwner();
                dokan ??= new DokanNet.Dokan(logger);
                var occupied = DriveInfo.GetDrives()
                    .Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
                // Drive letters are tried from R onward, then G to Q, skipping letters Windows
                // already reports and letters taken by mounts still starting. The null char means
                // none is free.
                char letter = "RSTUVWXYZGHIJKLMNOPQ"
                    .FirstOrDefault(c => !occupied.Contains(c)
                        && Computers.All(m => m.Drive[0] != c));
                if (letter == 0)
                {
                    throw new IOException(
                        "Aucune lettre de lecteur disponible. Fermez l'accès local d'un ordinateur inutilisé puis réessayez.");
                }
                var drive = $"{letter}:";
                var remote = PeerVolumeName.ForFingerprint(pin);
                instance = new DokanInstanceBuilder(dokan)
                    .ConfigureOptions(o =>
                    {
                        o.MountPoint = drive;
                        o.UNCName = remote;
                        // Mounted as a network drive visible only to the current session, with
                        // Dokan's user-mode locking and a 20 second operation timeout.
                        o.Options = DokanOptions.NetworkDrive
                            | DokanOptions.CurrentSession
                            | DokanOptions.UserModeLock;
                        o.TimeOut = TimeSpan.FromSeconds(20);
                    })
                    .Build(new PeerDrive(
                        access.Catalogue,
                        access.Pool,
                        peer.Name,
                        access.QuerySpace,
                        listings));
                // The mount keeps a backslash-prefixed form of the volume name as its UNC path for
                // the shell label.
                mounted = new MountedComputer(
                    access,
                    drive,
                    @"\" + remote,
                    instance,
                    listings);
                // Folders are built before the mount is added to the list, so a caller that sees
                // it in Computers also sees its folders.
                mounted.UpdatePresentation();
                lock (mountGate)
                    mounts.Add(mounted);
                return mounted;
            }
            catch
            {
                // On any failure both the peer access and any built drive instance are disposed.
                // mounted was never added to the list, so the handler ignores its events.
                access.Dispose();
                instance?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Only mounts whose fingerprint matches the result's computer are maintained. Stopping is
    /// checked both before queueing and inside the queued work, because disposal can begin in
    /// between.
    /// </summary>
    public Task MaintainMounts(PeerResult peer)
    {
        if (stopping)
            return Task.CompletedTask;
        return Task.WhenAll(Computers
            .Where(m => m.Computer.Fingerprint.Equals(
                peer.Computer.Fingerprint, StringComparison.OrdinalIgnoreCase))
            .Select(mount => maintenance.Run(mount, () =>
            {
                if (stopping || !mount.Running)
                    return;
                try
                {
                    // Expected network, authentication, cancellation and disposal failures are
                    // logged to stderr and the mount is left as it is. Other exceptions reach the
                    // caller through Task.WhenAll.
                    mount.Access.Apply(peer);
                    mount.UpdatePresentation();
                }
                catch (Exception exception)
                    when (exception is IOException or SocketException
                        or AuthenticationException or OperationCanceledException
                        or ObjectDisposedException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine(
                        $"{DateTime.UtcNow:O} automatic-recovery; reason={exception.GetType().Name}");
                }
            })));
    }

    /// <summary>
    /// Returns null when no folder matches both the fingerprint, compared without regard to case,
    /// and the share id.
    /// </summary>
    public MountedFolder? Find(string fingerprint, Guid id)
    {
        return Mounts.FirstOrDefault(m =>
            m.Computer.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase) &&
            m.Share.Id == id);
    }

    /// <summary>
    /// Closing one folder disconnects its whole computer, so sibling folders on the same drive
    /// disappear too.
    /// </summary>
    public void Disconnect(MountedFolder mount) =>
        Disconnect(mount.Owner);

    public void Disconnect(MountedComputer mount)
    {
        // openGate keeps a disconnect from interleaving with an open of the same computer. The
        // mount is removed from the list before disposal, so listing events from it are ignored.
        lock (openGate)
        {
            lock (mountGate)
                mounts.Remove(mount);
            // Novelty tracking for the drive letter is dropped and consultations are invalidated
            // before the drive itself is dismounted.
            Novelties.Unmount(mount.Drive);
            consultations.Invalidate();
            // MountedComputer.Dispose returns at once if already disposed, so a mount disconnected
            // twice is released once.
            mount.Dispose();
            DiagnosticEvents.Record("unmount", "ok");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Setting stopping first makes new opens, maintenance and warning events bail out before
        // their dependencies are disposed. The nested finally blocks still release the identity if
        // an earlier disposal throws.
        stopping = true;
        // Consultations, novelties and maintenance are stopped before mounts are disconnected, so
        // none of them touches a drive while it is being dismounted.
        await consultations.DisposeAsync();
        await Novelties.DisposeAsync();
        await maintenance.Stop();
        // Computers is a copy, so Disconnect can remove entries from the list while this loop
        // runs.
        foreach (var mount in Computers)
            Disconnect(mount);
        // Dokan is disposed only after every mounted instance has been disconnected.
        dokan?.Dispose();
        try { await discovery.DisposeAsync(); }
        finally
        {
            try { await Pairing.DisposeAsync(); }
            finally
            {
                try { await server.DisposeAsync(); }
                finally { identity.Dispose(); }
            }
        }
    }
}
