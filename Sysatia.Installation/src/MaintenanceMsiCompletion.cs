/*
 * Passes Windows Installer state queries to a shared WindowsMaintenanceMsiState instance and
 * validates maintenance identities before they are used.
 */
using Sysatia.Diagnostics;

namespace Sysatia.Installation;

public static class MaintenanceMsiCompletion
{
    public static bool IsRemoved(MaintenanceMsiIdentity identity)
        => WindowsMaintenanceMsiState.Instance.IsRemoved(identity);

    public static bool IsInstallerIdle() => WindowsMaintenanceMsiState.Instance.IsInstallerIdle();

    internal static bool IsRegistered(MaintenanceMsiIdentity identity)
        => WindowsMaintenanceMsiState.Instance.IsRegistered(identity);

    internal static void ValidateIdentity(MaintenanceMsiIdentity identity)
    {
        if (identity is null || !Guid.TryParseExact(identity.ProductCode, "B", out Guid product)
            || product == Guid.Empty || !Guid.TryParseExact(identity.PackageCode, "B", out Guid package)
            || package == Guid.Empty || !Version.TryParse(identity.Version, out Version? kept)
            || kept.Major is < 0 or > 255 || kept.Minor is < 0 or > 255 || kept.Build is < 0 or > 65535
            || kept.Revision != -1 || kept.ToString(3) != identity.Version)
        {
            throw new IOException("L'identité de maintenance doit être vérifiée avant de continuer.");
        }
    }
}
