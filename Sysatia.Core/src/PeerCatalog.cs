using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Sysatia.Core;

/// <summary>
/// What one paired computer answered, or why it did not: with no Error, Shares is its complete
/// catalogue and Computer the address and name it answered under. CheckedAt is when the probe
/// started, so a slow answer never replaces a newer one.
/// </summary>
public sealed record PeerResult(KnownComputer Computer, ShareDescription[] Shares, string? Error, DateTime CheckedAt);

/// <summary>Asks the paired computers which folders they share with this one.</summary>
public static class PeerCatalog
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Probes every paired computer at once, each through the routes discovery sees for its
    /// fingerprint and then its stored address. A computer that proves its certificate and returns
    /// a valid catalogue is handed to authenticated with the route and name it answered under;
    /// each result goes to report as soon as it is known.
    /// </summary>
    public static async Task<PeerResult[]> Query(HostConfiguration config, DiscoveredComputer[] discovered,
        X509Certificate2 identity, Func<PeerResult, Task>? report, Action<KnownComputer> authenticated)
    {
        return await Task.WhenAll(config.Computers.Select(async computer =>
        {
            var result = await Task.Run(() => Probe(computer, discovered, identity, authenticated));
            if (report is not null) await report(result);
            return result;
        }));
    }

    private static PeerResult Probe(KnownComputer computer, DiscoveredComputer[] discovered,
        X509Certificate2 identity, Action<KnownComputer> authenticated)
    {
        var checkedAt = DateTime.Now;
        var seen = discovered.FirstOrDefault(d => d.Fingerprint.Equals(computer.Fingerprint, StringComparison.OrdinalIgnoreCase));
        IEnumerable<(string Host, int Port)> routes = seen is null ? []
            : seen.Routes.Length > 0 ? seen.Routes.Select(route => (route.Host, route.Port)) : [(seen.Host, seen.Port)];
        foreach (var (host, port) in routes.Append((computer.Host, computer.Port)).Distinct())
        {
            Response catalogue;
            try
            {
                // The connection only completes when the peer proves the paired fingerprint.
                using var connection = new RemoteConnection(host, port, identity, computer.Fingerprint, ProbeTimeout);
                catalogue = connection.Call(new Request { Op = "catalog" });
            }
            catch (Exception exception) when (exception is IOException or SocketException or
                AuthenticationException or OperationCanceledException or ObjectDisposedException)
            {
                continue;
            }
            // Lost connections and timeouts leave the next route to try; an answer is final.
            if (catalogue.Error is RemoteConnection.ProtocolFailure or RemoteConnection.ReplyTimeout) continue;
            if (catalogue.Error != 0 || catalogue.Shares is null)
                return new(computer, [], $"Accès refusé par ce PC (code {catalogue.Error}).", checkedAt);
            try { ShareCatalogue.Validate(catalogue.Shares); }
            catch (InvalidDataException exception) { return new(computer, [], exception.Message, checkedAt); }
            var reached = computer with
            {
                Host = host,
                Port = port,
                Name = InstallationName.Valid(catalogue.OwnerName) ? catalogue.OwnerName! : computer.Name
            };
            authenticated(reached);
            return new(reached, catalogue.Shares, null, checkedAt);
        }
        // The status line shows every "Injoignable" answer as offline rather than as a fault.
        return new(computer, [], "Injoignable : Frérèche n'est pas ouvert sur ce PC, ou le réseau ne permet pas de le joindre.", checkedAt);
    }
}

/// <summary>The checks a received catalogue passes before any of its folders is shown.</summary>
public static class ShareCatalogue
{
    internal const int MaxShares = 1024;

    /// <summary>
    /// Refuses a missing entry, an empty or repeated id, an empty name, an unknown right, and
    /// more than 1024 folders.
    /// </summary>
    public static void Validate(IReadOnlyCollection<ShareDescription> shares)
    {
        ArgumentNullException.ThrowIfNull(shares);
        if (shares.Count > MaxShares)
            throw new InvalidDataException("Le catalogue de cet ordinateur contient trop de dossiers.");
        var ids = new HashSet<Guid>();
        foreach (var share in shares)
        {
            if (share is null || share.Id == Guid.Empty || !ids.Add(share.Id) ||
                string.IsNullOrEmpty(share.Name) || !Enum.IsDefined(share.Right))
                throw new InvalidDataException("Le catalogue de cet ordinateur est invalide.");
        }
    }
}
