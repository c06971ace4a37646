namespace Sysatia.Core;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Free and total bytes of the volumes that hold a peer's shares.
/// </summary>
internal static class PeerStorage
{
    /// <summary>
    /// Each volume counts once however many shares it holds. Value carries the free bytes and
    /// Handle the total.
    /// </summary>
    internal static Response Query(IEnumerable<string> roots)
    {
        long free = 0, total = 0;
        foreach (var volume in roots.Select(root => Path.GetPathRoot(Path.GetFullPath(root))!).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var drive = new DriveInfo(volume);
            free += drive.AvailableFreeSpace;
            total += drive.TotalSize;
        }
        return new Response { Value = free, Handle = total };
    }
}
