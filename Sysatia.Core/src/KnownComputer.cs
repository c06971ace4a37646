/*
 * Describes a peer computer: name, host, port, fingerprint and optional certificate.
 */
namespace Sysatia.Core;

public sealed record KnownComputer(
    string Name,
    string Host,
    int Port,
    string Fingerprint,
    string? Certificate = null);
