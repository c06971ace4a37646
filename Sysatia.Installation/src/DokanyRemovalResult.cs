/*
 * Pairs a removal status with an installer code; Absent and Removed both count as gone.
 */
using static Sysatia.Installation.DokanyRemovalStatus;

namespace Sysatia.Installation;

public sealed record DokanyRemovalResult(DokanyRemovalStatus Status, int InstallerCode)
{
    public bool RemovedOrAbsent => Status is Absent or Removed;
}
