/*
 * Immutable records holding discovered computers, their routes, local interface addresses and
 * discovery transport settings; they carry data only.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace Sysatia.Core;

public sealed record DiscoveryRoute(string Host, int Port, DateTimeOffset LastSeen);
public sealed record DiscoveredComputer(string Name, string Host, int Port, int PairingPort,
    string Fingerprint, DateTimeOffset LastSeen)
{
    /// <summary>
    /// Defaults to an empty array when an initializer omits it.
    /// </summary>
    public DiscoveryRoute[] Routes { get; init; } = [];
}
internal sealed record DiscoveryInterface(IPAddress Address, IPAddress? Broadcast, IPAddress? Mask = null);
/// <summary>
/// Interfaces is a delegate, so the interface list is produced each time it is invoked.
/// </summary>
internal sealed record DiscoveryTransport(int MulticastPort, int LegacyPort, IPAddress LegacyBind,
    Func<DiscoveryInterface[]> Interfaces, TimeSpan Interval, TimeSpan Lifetime);
