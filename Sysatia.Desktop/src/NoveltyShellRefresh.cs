/*
 * Sends the shell an attribute-change notification for each path, at most 10,000, so views showing
 * those items can redraw them.
 */
using System.Runtime.InteropServices;

namespace Sysatia.Desktop;

internal static class NoveltyShellRefresh
{
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  private static extern void SHChangeNotify(uint eventId, uint flags, string item1, IntPtr item2);

  internal static void Notify(IEnumerable<string> paths)
  {
    foreach (string path in paths.Take(10000))
    {
      SHChangeNotify(0x00002000, 0x00001000 | 0x00000004 | 0x00000001, path, IntPtr.Zero);
    }
  }
}
