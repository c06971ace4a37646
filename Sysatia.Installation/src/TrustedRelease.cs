namespace Sysatia.Installation;

/// <summary>
/// An earlier build of the same channel that this installer vouches for, with the maintenance it
/// shipped: either a plain maintenance container or an MSI package, never both (ReleaseHistory).
/// LegacyWithoutOwner marks builds that wrote no installation-owner.json, whose folders are then
/// checked file by file against their manifest.
/// </summary>
public sealed record TrustedRelease(PayloadManifest Manifest, MaintenancePackage? Maintenance)
{
    public MaintenanceMsiDescriptor? MsiMaintenance { get; init; }

    public bool LegacyWithoutOwner { get; init; }
}
