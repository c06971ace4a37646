/*
 * Holds a host's settings as an init-only record: name, certificate thumbprint, listening
 * endpoint, known computers, local shares and association epochs.
 */
using System.Diagnostics.CodeAnalysis;

namespace Sysatia.Core;

public sealed record HostConfiguration
{
    public int SchemaVersion { get; init; } = 1;

    public long Revision { get; init; }

    public required string Name
    {
        get;
        init;
    }

    public required string CertificateThumbprint
    {
        get;
        init;
    }

    public int Port { get; init; } = 48732;

    public string BindAddress { get; init; } = "0.0.0.0";

    public bool PreparedLaboratory { get; init; }

    /// <summary>
    /// Record equality compares this array and the dictionaries by reference, not element by
    /// element.
    /// </summary>
    public required KnownComputer[] Computers
    {
        get;
        init;
    }

    public required LocalShare[] Shares
    {
        get;
        init;
    }

    public Dictionary<string, Guid> AssociationEpochs { get; init; } = [];
}
