/*
 * Runs local-network peer discovery. Each computer multicasts a plain announcement and, when it
 * holds a certificate, an RSA-signed one from each IPv4 interface, and it also broadcasts both to
 * an older port. Incoming packets are accepted only from loopback or an on-link address, checked,
 * and kept in lock-guarded tables that expire after the transport lifetime. Only one process on a
 * machine can hold the exclusive legacy receiver. That process re-sends what it hears, wrapped as
 * relay messages, to the loopback group, plus a heartbeat, so other local processes see the same
 * peers. Start must be called once before anything runs, and DisposeAsync stops the writer before
 * closing the sockets.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Sysatia.Core;

public sealed partial class DiscoveryService : IAsyncDisposable {
    /// <summary>
    /// The two ports must differ, because the constructor rejects a transport whose multicast and
    /// legacy ports are equal.
    /// </summary>
    public const int DiscoveryPort = 48734; public const int MulticastPort = 48735;
    internal static readonly IPAddress Group = IPAddress.Parse("239.255.48.74");
    /// <summary>
    /// Allowed clock difference for signed timestamps. Twice this value, plus the lifetime, is how
    /// long a signed watermark survives in Expire.
    /// </summary>
    static readonly TimeSpan SignedClockSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// MaxDepth 8 bounds nesting in untrusted packets. The encoder leaves all Unicode characters
    /// unescaped, so non-ASCII names do not grow the serialized size that is checked against 1,200
    /// bytes.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { MaxDepth = 8, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
    /// <summary>
    /// Unsigned announcement (protocol "Sysatia/1"). Valid checks it before it is sent or accepted.
    /// </summary>
    internal sealed record Announcement(string Protocol, string Name, int Port, int PairingPort, string Fingerprint);
    internal sealed record SignedAnnouncement(string Protocol, int Port, int PairingPort,
        string Fingerprint, string Host, long IssuedAt, string Signature);
    /// <summary>
    /// The exact subset of SignedAnnouncement covered by the signature. A check over these fields
    /// has to serialize them the same way to get matching bytes.
    /// </summary>
    sealed record SignedFields(string Protocol, int Port, int PairingPort,
        string Fingerprint, string Host, long IssuedAt);
    sealed record KnownKey(string Encoded, System.Security.Cryptography.RSA Key);
    sealed record SignedRoute(DiscoveryRoute Route, long IssuedAt, int PairingPort);
    /// <summary>
    /// Loopback wrapper that re-sends a peer heard on the legacy socket. It carries the original
    /// route host and observation time, so receivers keep the real source and age.
    /// </summary>
    sealed record LocalRelay(string Protocol, string Host,
        Announcement Announcement, DateTimeOffset Observed);
    sealed record SignedLocalRelay(string Protocol, string Host,
        SignedAnnouncement Announcement, DateTimeOffset Observed);
    sealed record LegacyReceiver(string Protocol);
    /// <summary>
    /// Counter that only grows, stamped into admitted when a fingerprint is first listed. Lower
    /// values mean older admissions and are evicted first.
    /// </summary>
    long admissionOrder;
    readonly object gate = new(); readonly Dictionary<string, DiscoveredComputer> computers=new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, LocalRelay> relays = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, long> admitted = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<DiscoveryRoute>> routes = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, DiscoveryRoute> verifiedRoutes = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, SignedRoute> signedRoutes = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (long Order, DateTimeOffset Seen)> signedWatermarks = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, KnownKey> knownKeys = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> knownNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fingerprints of configured peers. UpdateKnownComputers replaces the whole set rather than
    /// editing it, which is why it is not readonly.
    /// </summary>
    HashSet<string> known=new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<IPAddress> memberships = [];
    readonly CancellationTokenSource stop=new();
    /// <summary>
    /// Replaced as a whole array, and volatile, so LocalHost on reader threads can scan it without
    /// taking gate.
    /// </summary>
    volatile DiscoveryInterface[] localInterfaces = [];
    /// <summary>
    /// Last heartbeat time from whichever local process holds the legacy port. Error compares it
    /// with the lifetime.
    /// </summary>
    DateTimeOffset legacyReceiverSeen = DateTimeOffset.MinValue;
    readonly Func<HostConfiguration> configuration;
    readonly string ownFingerprint;
    readonly X509Certificate2 signingIdentity;
    readonly int pairingPort;
    readonly DiscoveryTransport transport;
    /// <summary>
    /// disposed is an int so DisposeAsync can flip it once with Interlocked.Exchange.
    /// </summary>
    UdpClient? socket, legacy; Task? reader, writer, legacyReader; int disposed;
    volatile string? receiveError, legacyReceiveError;
    /// <summary>
    /// Reports one message, chosen by precedence. A faulted writer comes first, then the main
    /// receive error, then the legacy one. Last comes the case where this process lacks the legacy
    /// socket and has heard no heartbeat within the lifetime.
    /// </summary>
    public string? Error {
        get {
            if (writer?.IsFaulted == true)
                return "La détection locale s’est interrompue. Quittez puis rouvrez Frérèche pour la rétablir.";
            if (receiveError is not null) return receiveError;
            if (legacyReceiveError is not null) return legacyReceiveError;
            lock (gate) return legacy is null &&
                DateTimeOffset.UtcNow - legacyReceiverSeen > transport.Lifetime
                ? "La détection des anciennes versions est momentanément indisponible. Si Frérèche est ouvert dans un autre compte Windows, mettez aussi cette installation à jour."
                : null;
        }
    }
    /// <summary>
    /// Default transport: interval of 5 seconds, lifetime of 18 seconds, legacy socket bound on any
    /// address. Without a certificate, signingIdentity stays null and no signed announcements are
    /// sent.
    /// </summary>
    public DiscoveryService(Func<HostConfiguration> configuration,
        string fingerprint, int pairingPort) : this(configuration, fingerprint, pairingPort,
        new DiscoveryTransport(MulticastPort, DiscoveryPort, IPAddress.Any,
            LocalInterfaces, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(18))) { }
    /// <summary>
    /// Derives the fingerprint from the certificate and keeps the certificate for signing routes.
    /// </summary>
    public DiscoveryService(Func<HostConfiguration> configuration,
        X509Certificate2 identity, int pairingPort) :
        this(configuration, Wire.Fingerprint(identity), pairingPort) =>
        signingIdentity = identity;
    internal DiscoveryService(Func<HostConfiguration> configuration, X509Certificate2 identity,
        int pairingPort, DiscoveryTransport transport) :
        this(configuration, Wire.Fingerprint(identity), pairingPort, transport) =>
        signingIdentity = identity;
    internal DiscoveryService(Func<HostConfiguration> configuration, string fingerprint,
        int pairingPort, DiscoveryTransport transport) {
        this.configuration=configuration;ownFingerprint=fingerprint;this.pairingPort=pairingPort;
        this.transport=transport;
        // Lifetime must exceed Interval so that an entry refreshed every round never expires
        // between two announcements.
        if (transport.MulticastPort is < 1 or > 65535 || transport.LegacyPort is < 1 or > 65535 ||
            transport.MulticastPort==transport.LegacyPort || transport.Interval<=TimeSpan.Zero ||
            transport.Lifetime<=transport.Interval) throw new ArgumentException("Invalid discovery transport.");
        RefreshInterfaces();
    }
    /// <summary>
    /// Must be called once. A second call throws while socket is set, and a call after disposal
    /// throws ObjectDisposedException.
    /// </summary>
    public void Start() {
        ObjectDisposedException.ThrowIf(disposed!=0,this);
        if(socket is not null)throw new InvalidOperationException("Discovery already started.");
        var receiver=new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse=false };
        try {
            // ReuseAddress with non-exclusive use lets several local processes share the multicast
            // port, unlike the exclusive legacy port.
            receiver.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
            receiver.Client.Bind(new IPEndPoint(IPAddress.Any,transport.MulticastPort));
            // Only loopback is joined here. Announce joins the interface addresses on its first
            // round.
            receiver.JoinMulticastGroup(Group,IPAddress.Loopback); memberships.Add(IPAddress.Loopback);
            socket=receiver;
            reader=Task.Run(() => Read(receiver,false));
            writer=Task.Run(Announce);
        } catch { receiver.Dispose();throw; }
    }
    /// <summary>
    /// Expires stale entries first. Where a signed route exists, host, port and pairing port come
    /// from it, and the name comes from the configured peer name, falling back to the announced
    /// name.
    /// </summary>
    public DiscoveredComputer[] Snapshot() { lock(gate) { Expire(DateTimeOffset.UtcNow);return [.. computers.Values.OrderBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase).Select(p =>
        !signedRoutes.TryGetValue(p.Fingerprint, out var route) ? p with { Routes = RoutesFor(p.Fingerprint) } :
        p with { Name = knownNames.GetValueOrDefault(p.Fingerprint, p.Name),
            Host = route.Route.Host, Port = route.Route.Port,
            PairingPort = route.PairingPort, Routes = RoutesFor(p.Fingerprint) })]; } }
    /// <summary>
    /// Orders routes trusted-first: the signed route, then the confirmed route unless it has the
    /// same host and port, then at most 8 fresh routes not already listed. The result holds at most
    /// 10 entries.
    /// </summary>
    DiscoveryRoute[] RoutesFor(string pin) {
        var fresh = routes.TryGetValue(pin, out var stored) ? stored.ToArray() : [];
        var trusted = new List<DiscoveryRoute> { };
        if (signedRoutes.TryGetValue(pin, out var signed)) trusted.Add(signed.Route);
        if (verifiedRoutes.TryGetValue(pin, out var verified) && !trusted.Any(p =>
            p.Host == verified.Host && p.Port == verified.Port)) trusted.Add(verified);
        return [.. trusted, .. fresh.Where(p => !trusted.Any(t =>
            t.Host == p.Host && t.Port == p.Port)).Take(8)];
    }
    /// <summary>
    /// Ignores ports outside 1 to 65535, text that is not an IP address, and addresses that are not
    /// local. Only configured peers get a confirmed route. Expire does not age these out, and
    /// UpdateKnownComputers removes them when the peer leaves the known list.
    /// </summary>
    public void ConfirmRoute(KnownComputer endpoint) {
        if (endpoint.Port is < 1 or > 65535 || !IPAddress.TryParse(endpoint.Host, out var host) ||
            !LocalHost(host)) return;
        lock (gate) if (known.Contains(endpoint.Fingerprint))
            verifiedRoutes[endpoint.Fingerprint] = new(endpoint.Host, endpoint.Port, DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Drops listed computers, queued relays, fresh routes and signed routes older than the
    /// lifetime. Watermarks live longer: with the default 18-second lifetime that is 5 + 5 minutes
    /// plus 18 seconds.
    /// </summary>
    void Expire(DateTimeOffset now) {
        foreach(var id in computers.Where(p=>now-p.Value.LastSeen>transport.Lifetime).Select(p=>p.Key).ToArray())
            RemoveHint(id);
        foreach(var id in relays.Where(p=>now-p.Value.Observed>transport.Lifetime).Select(p=>p.Key).ToArray())
            relays.Remove(id);
        foreach (var values in routes.Values)
            values.RemoveAll(p => now - p.LastSeen > transport.Lifetime);
        foreach (var id in signedRoutes.Where(p => now - p.Value.Route.LastSeen
            > transport.Lifetime).Select(p => p.Key).ToArray()) signedRoutes.Remove(id);
        foreach (var id in signedWatermarks.Where(p => now - p.Value.Seen
            > SignedClockSkew + SignedClockSkew + transport.Lifetime).Select(p => p.Key).ToArray())
            signedWatermarks.Remove(id);
    }
    /// <summary>
    /// Caps configured peers at 64 and rebuilds the known set and the names under gate. It then
    /// updates cached keys and prunes every table to match.
    /// </summary>
    internal void UpdateKnownComputers(IEnumerable<KnownComputer> peers) { lock(gate) {
        var current=peers.Take(64).ToArray();
        known=current.Select(p=>p.Fingerprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        knownNames.Clear();
        foreach (var peer in current) knownNames[peer.Fingerprint] = peer.Name;
        // A cached key is dropped when its peer is gone or its Base64 certificate text changed,
        // including when it became null. Its watermark goes too, so a new key starts fresh. The
        // First call cannot fail because the known check short-circuits first.
        foreach (var pin in knownKeys.Keys.Where(pin => !known.Contains(pin) ||
            current.First(p => p.Fingerprint.Equals(pin, StringComparison.OrdinalIgnoreCase))
            .Certificate != knownKeys[pin].Encoded).ToArray()) {
            knownKeys[pin].Key.Dispose(); knownKeys.Remove(pin);
            signedWatermarks.Remove(pin);
        }
        foreach (var peer in current.Where(p => p.Certificate is not null &&
            !knownKeys.ContainsKey(p.Fingerprint))) {
            try {
                // Certificates over 8,192 Base64 characters are skipped. A key is cached only if
                // the certificate's own fingerprint matches the configured one and it carries an
                // RSA public key. Bad input is swallowed per peer.
                if (peer.Certificate!.Length > 8192) continue;
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(peer.Certificate));
                if (!Wire.Fingerprint(certificate).Equals(peer.Fingerprint, StringComparison.OrdinalIgnoreCase)) continue;
                if (certificate.GetRSAPublicKey() is { } key)
                    knownKeys.Add(peer.Fingerprint, new(peer.Certificate, key));
            } catch (Exception ex) when (ex is FormatException or System.Security.Cryptography
                .CryptographicException or ArgumentException) { }
        }
        foreach(var dead in routes.Keys.Where(pin=>!known.Contains(pin)).ToArray()) routes.Remove(dead);
        foreach(var dead in verifiedRoutes.Keys.Where(pin=>!known.Contains(pin)).ToArray()) verifiedRoutes.Remove(dead);
        // Signed routes need a cached key, not just a known fingerprint.
        foreach (var dead in signedRoutes.Keys.Where(pin => !knownKeys.ContainsKey(pin)).ToArray())
            signedRoutes.Remove(dead);
        // Entries that are no longer configured stay listed, but each host keeps only its 16 most
        // recently admitted ones.
        foreach(var host in computers.Values.Where(p=>!known.Contains(p.Fingerprint)).GroupBy(p=>p.Host)) {
            foreach(var draft in host.OrderByDescending(p=>admitted[p.Fingerprint]).Skip(16).ToArray())
                RemoveHint(draft.Fingerprint);
        }
    }}
    /// <summary>
    /// Forgets one fingerprint from every table that Accept fills for unconfigured hints. Confirmed
    /// and signed routes are not touched.
    /// </summary>
    void RemoveHint(string pin){computers.Remove(pin);admitted.Remove(pin);relays.Remove(pin);
        routes.Remove(pin);}
    /// <summary>
    /// Fresh routes are kept only for configured peers. A repeat of the same host and port only
    /// moves its timestamp forward. Each host may hold at most 2 ports. When 8 routes exist, a new
    /// host evicts the first stored entry, but a second port for an existing host is refused.
    /// </summary>
    void RememberRoute(string pin, string host, int port, DateTimeOffset observed) {
        if (!known.Contains(pin)) return;
        if (!routes.TryGetValue(pin, out var values)) routes.Add(pin, values = []);
        var index = values.FindIndex(p => p.Host == host && p.Port == port);
        if (index >= 0) { if (values[index].LastSeen < observed)
            values[index] = new(host, port, observed); return; }
        var sameHost = values.Where(p => p.Host == host).ToArray();
        if (sameHost.Length >= 2) return;
        if (values.Count >= 8) { if (sameHost.Length > 0) return; values.RemoveAt(0); }
        values.Add(new(host, port, observed));
    }
    /// <summary>
    /// Returns false only when the 128-entry limit is reached and no unconfigured entry can be
    /// evicted, so configured peers are never removed here. An unconfigured newcomer first pushes
    /// out the oldest admitted of 16 or more hints from the same host.
    /// </summary>
    bool MakeRoom(string pin,string host,bool newIdentity){
        var pending=computers.Values.Where(p=>!known.Contains(p.Fingerprint) &&
            !p.Fingerprint.Equals(pin,StringComparison.OrdinalIgnoreCase)).ToArray();
        if(!known.Contains(pin)){
            var sameHost=pending.Where(p=>p.Host==host).ToArray();
            if(sameHost.Length>=16)
                RemoveHint(sameHost.MinBy(p=>admitted[p.Fingerprint])!.Fingerprint);
        }
        if(newIdentity&&computers.Count>=128){
            // The victim is the oldest admission in the host group with the most pending entries.
            // Ties go to the group holding the older admission. For example, a host with 5 hints
            // loses one before a host with 2.
            var victim=pending.Where(p=>computers.ContainsKey(p.Fingerprint)).GroupBy(p=>p.Host)
                .OrderByDescending(g=>g.Count()).ThenBy(g=>g.Min(p=>admitted[p.Fingerprint]))
                .FirstOrDefault()?.MinBy(p=>admitted[p.Fingerprint]);
            if(victim is null)return false;
            RemoveHint(victim.Fingerprint);
        }
        return true;
    }
    /// <summary>
    /// Signs the plain announcement's ports and fingerprint together with the sending address and a
    /// millisecond Unix time. A receiver can then tie the claim to the packet source and its age.
    /// It throws if the announcement is invalid or belongs to another identity.
    /// </summary>
    internal static byte[] SignRoute(Announcement value, IPAddress source,
        X509Certificate2 identity, DateTimeOffset issued) {
        if (!Valid(value) || !Wire.Fingerprint(identity).Equals(value.Fingerprint,
            StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Invalid announcement identity.");
        var fields = new SignedFields("Sysatia/2", value.Port, value.PairingPort,
            value.Fingerprint, source.ToString(), issued.ToUnixTimeMilliseconds());
        var payload = JsonSerializer.SerializeToUtf8Bytes(fields);
        // Missing private key surfaces as CryptographicException, which Announce logs. That round
        // then sends the plain announcement only.
        using var key = identity.GetRSAPrivateKey() ?? throw new
            System.Security.Cryptography.CryptographicException("Missing route signing key.");
        var signature = key.SignData(payload, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedAnnouncement(fields.Protocol,
            fields.Port, fields.PairingPort, fields.Fingerprint, fields.Host,
            fields.IssuedAt, Convert.ToBase64String(signature)));
    }
    /// <summary>
    /// One loop per socket. historical selects the legacy socket, which also relays signed packets
    /// and owns its own error field. A successful packet clears the error, and a socket error sets
    /// it and retries after one second.
    /// </summary>
    async Task Read(UdpClient receiver,bool historical){
        try{while(!stop.IsCancellationRequested){
            try{
                var packet=await receiver.ReceiveAsync(stop.Token);
                var observed = DateTimeOffset.UtcNow;
                Accept(packet.Buffer,packet.RemoteEndPoint.Address,historical, observed);
                if (historical) await RelayHistoricalSigned(packet.Buffer,
                    packet.RemoteEndPoint.Address, observed);
                if(historical)legacyReceiveError=null;else receiveError=null;
            }catch(SocketException error) when(!stop.IsCancellationRequested){
                if(historical)legacyReceiveError=
                    "La détection des anciennes versions est momentanément indisponible. Nouvelle tentative automatique…";
                else receiveError="La détection locale est momentanément indisponible. Nouvelle tentative automatique…";
                Console.Error.WriteLine($"{DateTime.UtcNow:O} discovery-receive; code={error.SocketErrorCode}");
                await Task.Delay(TimeSpan.FromSeconds(1),stop.Token);
            }
        }}catch(OperationCanceledException) when(stop.IsCancellationRequested){}
        catch(SocketException) when(stop.IsCancellationRequested){}
        catch(ObjectDisposedException) when(stop.IsCancellationRequested){}
    }
    /// <summary>
    /// Runs only in the process holding the legacy port, forwarding signed packets to the loopback
    /// group for the other local processes.
    /// </summary>
    async Task RelayHistoricalSigned(byte[] data, IPAddress source, DateTimeOffset observed) {
        if (data.Length > 1_200 || !LocalHost(source)) return;
        try {
            var value = JsonSerializer.Deserialize<SignedAnnouncement>(data, Json);
            // These checks run before relaying, so only well-formed signed announcements whose
            // host matches the real packet source reach the loopback group. A 2048-bit RSA
            // signature is 344 Base64 characters, so the length check accepts exactly 344.
            if (value is null || value.Protocol != "Sysatia/2" || value.Host != source.ToString() ||
                value.Port is < 1 or > 65535 ||
                value.PairingPort is < 1 or > 65535 || value.Fingerprint is null ||
                value.Fingerprint.Length != 64 || !value.Fingerprint.All(char.IsAsciiHexDigit) ||
                value.Signature is null || value.Signature.Length != 344) return;
            // The wrapper is checked again by Accept's SignedRelay branch, which accepts it only
            // from loopback and only if Observed is within the lifetime.
            await SendLocal(JsonSerializer.SerializeToUtf8Bytes(new SignedLocalRelay(
                "Sysatia/SignedRelay/1", value.Host, value, observed)));
        } catch (JsonException) { }
    }
    /// <summary>
    /// historical packets are capped at 1,200 bytes. Packets on the main socket may reach 1,600,
    /// because relay wrappers add the host and the observation time around a full announcement.
    /// </summary>
    internal void Accept(byte[] data,IPAddress source,bool historical,DateTimeOffset now){
        if(data.Length>(historical?1_200:1_600) || !LocalHost(source))return;
        try{using var json=JsonDocument.Parse(data,new() { MaxDepth=8 });
        if(json.RootElement.ValueKind!=JsonValueKind.Object ||
            !json.RootElement.TryGetProperty("Protocol",out var protocol) ||
            protocol.ValueKind!=JsonValueKind.String)return;
        var value=protocol.GetString();
        // The heartbeat and both relay types are honoured only on the main socket and only from
        // loopback, so remote senders cannot inject them.
        if(!historical && IPAddress.IsLoopback(source) && value=="Sysatia/LegacyReceiver/1") {
            lock(gate)legacyReceiverSeen=now;return;}
        if(value=="Sysatia/2") {if(data.Length>1_200)return;
            var signed=JsonSerializer.Deserialize<SignedAnnouncement>(data,Json);
            AcceptSigned(signed,source,now);return;}
        if(!historical && IPAddress.IsLoopback(source) && value=="Sysatia/SignedRelay/1") {
            var relay=JsonSerializer.Deserialize<SignedLocalRelay>(data,Json);
            // Requiring the canonical text form keeps host comparisons in the route tables
            // consistent.
            if(relay is not null && IPAddress.TryParse(relay.Host,out var original) &&
                LocalHost(original) && relay.Host==original.ToString() &&
                relay.Observed<=now && now-relay.Observed<=transport.Lifetime)
                AcceptSigned(relay.Announcement,original,now);
            return;}
        Announcement? announcement;string route;DateTimeOffset routeObserved;
        // Direct announcements use the packet source as the route and the arrival time as the
        // observation.
        if(value=="Sysatia/1"){if(data.Length>1_200)return;announcement=JsonSerializer.Deserialize<Announcement>(data,Json);route=source.ToString();
            routeObserved=now;}
        else if(!historical && IPAddress.IsLoopback(source) && value=="Sysatia/LocalRelay/1") {
            var relay=JsonSerializer.Deserialize<LocalRelay>(data,Json);
            if(relay is null || !IPAddress.TryParse(relay.Host,out var routeAddress) ||
                !LocalHost(routeAddress) || routeAddress.ToString()!=relay.Host ||
                relay.Observed>now || now-relay.Observed>transport.Lifetime)return;
            announcement=relay.Announcement;route=relay.Host;routeObserved=relay.Observed;
        } else return;
        // Own announcements come back through multicast loopback and are dropped here.
        if(!Valid(announcement)||announcement.Fingerprint.Equals(ownFingerprint,StringComparison.OrdinalIgnoreCase))return;
        lock(gate){Expire(now);
            var listed=computers.TryGetValue(announcement.Fingerprint,out var previous);
            RememberRoute(announcement.Fingerprint,route,announcement.Port,routeObserved);
            // The route is still recorded, but an older relayed observation never overwrites a
            // newer listing.
            if(listed && previous!.LastSeen>routeObserved)return;
            // Room is needed only for a new identity or a host change. An existing entry on the
            // same host just refreshes.
            if(!listed || previous!.Host!=route){
                if(!MakeRoom(announcement.Fingerprint,route,!listed))return;}
            if(!listed) admitted[announcement.Fingerprint]=++admissionOrder;
            computers[announcement.Fingerprint]=new(announcement.Name,route,announcement.Port,
                announcement.PairingPort,announcement.Fingerprint,routeObserved);
            // Anything heard on the legacy socket is queued for the next relay round in Announce.
            if(historical)relays[announcement.Fingerprint]=new("Sysatia/LocalRelay/1",
                route,announcement,routeObserved);
        }}catch(JsonException){}
    }
    /// <summary>
    /// Requires protocol "Sysatia/1", both ports within 1 to 65535, a valid name and a 64-character
    /// hex fingerprint.
    /// </summary>
    static bool Valid(Announcement? value) => value is
        { Protocol: "Sysatia/1", Port: >=1 and <=65535, PairingPort: >=1 and <=65535 }
        && InstallationName.Valid(value.Name) && value.Fingerprint?.Length==64
        && value.Fingerprint.All(char.IsAsciiHexDigit);
    /// <summary>
    /// IPv4 with a first byte from 1 to 223. This excludes 0.x, multicast and reserved ranges, and
    /// so also the limited broadcast address.
    /// </summary>
    static bool Unicast(IPAddress address) => address.AddressFamily==AddressFamily.InterNetwork
        && address.GetAddressBytes() is [> 0 and < 224, _, _, _] && !address.Equals(IPAddress.Broadcast);
    /// <summary>
    /// Local means loopback, one of this machine's interface addresses, or a host address on one of
    /// their subnets.
    /// </summary>
    bool LocalHost(IPAddress address) {
        if(!Unicast(address))return false;
        if(IPAddress.IsLoopback(address))return true;
        var bytes=address.GetAddressBytes();
        foreach(var item in localInterfaces) {
            if(item.Address.Equals(address))return true;
            if(item.Mask is null || item.Mask.AddressFamily!=AddressFamily.InterNetwork)continue;
            var own=item.Address.GetAddressBytes();
            var mask=item.Mask.GetAddressBytes();
            // Treat degenerate point-to-point prefixes as exact addresses; a /0 must
            // never make every address local.
            if(mask.All(b=>b==0))continue;
            if(bytes.Where((_,i)=>(bytes[i]&mask[i])!=(own[i]&mask[i])).Any())continue;
            if(bytes.Where((_,i)=>bytes[i]!=(byte)(own[i]&mask[i])).Any()
                && bytes.Where((_,i)=>bytes[i]!=(byte)(own[i]|~mask[i])).Any())return true;
        }
        return false;
    }
    void RefreshInterfaces() {
        try {
            // Keeps at most 16 distinct unicast interface addresses. An enumeration failure leaves
            // no interfaces, so only loopback counts as local.
            localInterfaces=[.. transport.Interfaces().Where(i=>Unicast(i.Address)).DistinctBy(i=>i.Address).Take(16)];
        } catch (System.Net.NetworkInformation.NetworkInformationException) {
            localInterfaces=[];
        }
    }
    /// <summary>
    /// Tried every announce round. Exclusive binding means only one local process gets the legacy
    /// port, and the others keep getting SocketException until it is released.
    /// </summary>
    void TryLegacyReceiver() {
        lock(gate)if(legacy is not null)return;
        UdpClient? candidate=null;
        try {
            candidate = new(AddressFamily.InterNetwork){ExclusiveAddressUse=true};
            candidate.Client.Bind(new IPEndPoint(transport.LegacyBind,transport.LegacyPort));
            lock(gate)legacy=candidate;
            legacyReader=Task.Run(()=>Read(candidate,true));
        } catch(SocketException) { candidate?.Dispose(); }
    }
    /// <summary>
    /// One round per interval: claim the legacy port if free, resync group memberships with the
    /// current interfaces, reread configuration, announce on every interface and on loopback, then
    /// flush relays.
    /// </summary>
    async Task Announce() {
        try { while(!stop.IsCancellationRequested) {
            TryLegacyReceiver();
            RefreshInterfaces();
            var items=localInterfaces;
            var desired=items.Select(i=>i.Address).Append(IPAddress.Loopback).ToHashSet();
            // Memberships is touched only by this task after Start, so it needs no lock.
            foreach(var address in memberships.Except(desired).ToArray()) {
                try { socket!.Client.SetSocketOption(SocketOptionLevel.IP,
                    SocketOptionName.DropMembership,new MulticastOption(Group,address)); }
                catch(SocketException) { }
                memberships.Remove(address);
            }
            foreach(var address in desired.Except(memberships).ToArray()) {
                try { socket!.JoinMulticastGroup(Group,address); memberships.Add(address); }
                catch(SocketException) { }
            }
            byte[]? data=null;
            Announcement? ownAnnouncement=null;
            try { var value=configuration();
                // Known peers are refreshed from configuration before announcing. IO and JSON
                // errors are logged, and that round sends nothing of its own.
                UpdateKnownComputers(value.Computers);
                var announcement=new Announcement("Sysatia/1",value.Name,value.Port,pairingPort,ownFingerprint);
                if(Valid(announcement)) {
                    ownAnnouncement=announcement;
                    data=JsonSerializer.SerializeToUtf8Bytes(announcement,Json);
                }
            } catch(Exception error) when(error is IOException or JsonException) {
                Console.Error.WriteLine($"{DateTime.UtcNow:O} discovery-configuration; reason={error.GetType().Name}");
            }
            if(data is not null && data.Length<=1_200) { foreach(var item in
                items.Append(new(IPAddress.Loopback,null,null)).DistinctBy(i=>i.Address)) {
                byte[]? signed = null;
                // Signing is repeated per interface because the signed host is that interface's
                // address. An oversized or failed signature falls back to the plain announcement
                // only.
                if(signingIdentity is not null && ownAnnouncement is not null) try {
                    signed=SignRoute(ownAnnouncement,item.Address,signingIdentity,DateTimeOffset.UtcNow);
                    if(signed.Length>1_200)signed=null;
                } catch(System.Security.Cryptography.CryptographicException) {
                    Console.Error.WriteLine($"{DateTime.UtcNow:O} discovery-sign; reason=CryptographicException");
                }
                await SendRound(item,data,signed);
            } }
            // Relays are taken and cleared even when they will not be sent, so entries do not pile
            // up.
            LocalRelay[] batch;lock(gate){Expire(DateTimeOffset.UtcNow);
                batch=relays.Values.ToArray();relays.Clear();}
            // Only the legacy holder with a healthy socket sends the heartbeat and the relays. The
            // heartbeat lets other processes clear their legacy message in Error.
            if(legacy is not null && legacyReceiveError is null) {
                await SendLocal(JsonSerializer.SerializeToUtf8Bytes(new LegacyReceiver(
                    "Sysatia/LegacyReceiver/1")));
                foreach(var relay in batch)
                    await SendLocal(JsonSerializer.SerializeToUtf8Bytes(relay,Json));
            }
            await Task.Delay(transport.Interval,stop.Token);
        }} catch(OperationCanceledException) when(stop.IsCancellationRequested) {}
        catch(ObjectDisposedException) when(stop.IsCancellationRequested) {}
    }
    /// <summary>
    /// Socket errors on one path are logged, and the broadcast path is still tried.
    /// </summary>
    async Task SendRound(DiscoveryInterface item,byte[] data,byte[]? signed) {
        try { using var sender=Sender(item.Address);await sender.SendAsync(data,new(Group,transport.MulticastPort),stop.Token);
            if(signed is not null)await sender.SendAsync(signed,new(Group,transport.MulticastPort),stop.Token); }
        catch(SocketException error) { Console.Error.WriteLine($"{DateTime.UtcNow:O} discovery-send; code={error.SocketErrorCode}"); }
        // Also address Windows nodes that joined before the new protocol.
        if(item.Broadcast is not null) {
            try { using var sender=new UdpClient(new IPEndPoint(item.Address,0))
                { EnableBroadcast=true,Ttl=1 };
                // Broadcast uses the subnet broadcast address and the legacy port.
                await sender.SendAsync(data,new(item.Broadcast,transport.LegacyPort),stop.Token);
                if(signed is not null)
                    await sender.SendAsync(signed,new(item.Broadcast,transport.LegacyPort),stop.Token); }
            catch(SocketException error) { Console.Error.WriteLine($"{DateTime.UtcNow:O} discovery-broadcast; code={error.SocketErrorCode}"); }
        }
    }
    /// <summary>
    /// The 1,600-byte cap matches what Accept allows on the main socket.
    /// </summary>
    async Task SendLocal(byte[] data) {
        if(data.Length>1_600)return;
        try { using var sender = Sender(IPAddress.Loopback); await sender.SendAsync(data,new(Group,transport.MulticastPort),stop.Token); }
        catch(SocketException error) {Console.Error.WriteLine($"{DateTime.UtcNow:O} discovery-relay; code={error.SocketErrorCode}");}
    }
    /// <summary>
    /// Binds an ephemeral port on the given address and pins the outgoing multicast interface to
    /// it. TTL 1 keeps packets on the local link, and multicast loopback lets local listeners
    /// receive them.
    /// </summary>
    static UdpClient Sender(IPAddress address) {
        var value = new UdpClient(new IPEndPoint(address,0)) { EnableBroadcast=true,MulticastLoopback=true };
        try {
            value.Client.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastTimeToLive,1);
            value.Client.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastInterface,address.GetAddressBytes());
            return value;
        } catch { value.Dispose();throw; }
    }
    static DiscoveryInterface[] LocalInterfaces() {
        var items=new List<DiscoveryInterface>();
        foreach(var network in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n=>n.OperationalStatus==System.Net.NetworkInformation.OperationalStatus.Up
                && n.NetworkInterfaceType!=System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
            foreach(var address in network.GetIPProperties().UnicastAddresses
                .Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork)) {
                var value=address.Address.GetAddressBytes(); var mask=address.IPv4Mask.GetAddressBytes();
                var broadcast = !mask.All(b => b == byte.MaxValue) && !mask.All(b => b == 0)
                    ? new IPAddress([.. value.Select((b,i)=>(byte)(b|~mask[i]))]) : null;
                items.Add(new(address.Address,broadcast,address.IPv4Mask));
            }
        return [.. items.DistinctBy(i=>i.Address).Take(16)];
    }
    /// <summary>
    /// Runs once. The writer is awaited before the sockets close so it stops using them. Closing
    /// the sockets unblocks the readers, and keys are disposed under gate after everything has
    /// stopped.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if(Interlocked.Exchange(ref disposed,1)!=0)return;
        try { await stop.CancelAsync();
            if(writer is not null)await writer; }
        finally {
            socket?.Dispose();legacy?.Dispose();
            try { await Task.WhenAll(new[]{reader,legacyReader}.OfType<Task>()); }
            finally {
                lock(gate)foreach(var key in knownKeys.Values)key.Key.Dispose();
                stop.Dispose();
            }
        }
    }
}
