using static Sysatia.Installation.CertificateRemovalStatus;

namespace Sysatia.Installation;

/// <summary>
/// Absent and Removed both mean the certificate is gone; PreservedOtherInstallation and
/// PreservedInventoryUnknown mean it was kept.
/// </summary>
public sealed record CertificateRemovalResult(CertificateRemovalStatus Status)
{
    public bool RemovedOrAbsent => Status is Absent or Removed;

    public bool Preserved => Status is PreservedOtherInstallation or PreservedInventoryUnknown;
}
