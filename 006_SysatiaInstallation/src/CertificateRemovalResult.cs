using static Sysatia.Installation.CertificateRemovalStatus;

namespace Sysatia.Installation;

/// <summary>
/// Absent and Removed both mean the certificate is gone; InUse and Unavailable mean it was kept.
/// </summary>
public sealed record CertificateRemovalResult(CertificateRemovalStatus Status)
{
    public bool RemovedOrAbsent => Status is Absent or Removed;

    public bool Preserved => Status is InUse or Unavailable;
}
