/*
 * Picks the notices folder: if the application runs from the active version's app folder under
 * programFiles, that version's notices under localApplicationData; otherwise the notices folder
 * beside the application directory.
 */
using System.IO;

namespace Sysatia.Desktop;

/// <summary>Dossier actif des notices livrées avec l'installation.</summary>
internal static class NoticeDirectory
{
    internal static string Resolve(string applicationDirectory,
        string localApplicationData, string programFiles)
    {
        // Removing a trailing separator lets the comparison below match a directory given with or
        // without one.
        string application = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationDirectory));
        if (DesktopRelease.ReadVersion(application) is string version)
        {
            string perUserActive = Path.GetFullPath(
                Path.Combine(programFiles, "Frérèche", "versions", version, "app"));
            if (string.Equals(application, perUserActive, StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(Path.Combine(localApplicationData,
                    "Programs", "Sysatia", "versions", version, "notices"));
            }
        }
        // Also used when no version is read; for example, C:\App\bin yields C:\App\notices.
        return Path.GetFullPath(Path.Combine(application, "..", "notices"));
    }
}
