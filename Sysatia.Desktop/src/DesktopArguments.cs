using System.IO;

namespace Sysatia.Desktop;

internal static class DesktopArguments
{
    /// <summary>
    /// A folder given on the command line, for example by Explorer: surrounding spaces and quotes go
    /// (a quoted path ending in a separator arrives as C:\Dossier"), a full path is made canonical
    /// without a trailing separator except at a root. Anything else stays as given, for
    /// ConfigurationStore.ValidateNewRoot to refuse.
    /// </summary>
    internal static string NormalizeFolder(string folder)
    {
        var trimmed = folder.Trim().Trim('"').Trim();
        return Path.IsPathFullyQualified(trimmed) ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed)) : trimmed;
    }
}
