using System.IO;

namespace Sysatia.Desktop;

/// <summary>Keeps the first-run tour state outside the tester-visible configuration file.</summary>
internal static class TourProgress
{
    internal static bool WasSeen(string configuration) =>
        File.Exists(Marker(configuration));

    /// <summary>
    /// Any content marks the tour seen; only the file's existence is checked.
    /// </summary>
    internal static void MarkSeen(string configuration) =>
        File.WriteAllText(Marker(configuration), "1");

    // Keep this name separate from settings.json so a reset configuration can start it again.
    private static string Marker(string configuration) =>
        Path.Combine(Path.GetDirectoryName(configuration)!, "tour-v2-seen");
}
