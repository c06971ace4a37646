using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sysatia.Installation;

/// <summary>
/// The dark or light choice, kept as DarkTheme in the account's settings file beside the members
/// that ConfigurationStore writes.
/// </summary>
public static class AppearancePreference
{
    public static string DefaultConfiguration => InstallationOptions.Configuration;

    /// <summary>
    /// Light unless the file records DarkTheme as true; a missing or unreadable file reads as
    /// light, so a window can always be themed.
    /// </summary>
    public static bool Read(string configuration)
    {
        try { return SettingsFile.Read(configuration)?["DarkTheme"]?.GetValue<bool>() == true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or ArgumentException or FormatException)
        {
            return false;
        }
    }

    public static void Save(string configuration, bool dark) => SettingsFile.Set(configuration, "DarkTheme", dark);
}

/// <summary>
/// Reads and changes single members of the settings file, keeping every other member as it is.
/// </summary>
internal static class SettingsFile
{
    /// <summary>Null when the file is absent; a file that is not one JSON object is refused.</summary>
    internal static JsonObject? Read(string path)
    {
        if (!File.Exists(path)) return null;
        // Delete sharing lets the program replace the file while it is read, as ReadPort does.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length > 1024 * 1024) throw new InvalidDataException("Les réglages sont trop volumineux.");
        return JsonNode.Parse(stream) as JsonObject ?? throw new InvalidDataException("Les réglages sont illisibles.");
    }

    /// <summary>
    /// The whole file is written to a unique sibling and moved over the original, so readers see
    /// the old file or the new one, never a partial write.
    /// </summary>
    internal static void Set(string path, string name, bool value)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var settings = Read(path) ?? new JsonObject();
        settings[name] = value;
        CandidateInstall.SaveBytes(path, JsonSerializer.SerializeToUtf8Bytes(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
