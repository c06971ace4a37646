using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Sysatia.Installation;

/// <summary>
/// The account's Frérèche settings folder, held exclusively while a removal may delete it. Setup
/// names the folder too, to find the settings of the application it closes.
/// </summary>
public sealed class ProfileUsage : IDisposable
{
    private readonly FileStream hold;

    private ProfileUsage(FileStream hold) => this.hold = hold;

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sysatia");

    /// <summary>
    /// Any Frérèche still running in this Windows session may write its settings, so removing
    /// them waits until it is closed.
    /// </summary>
    internal static void EnsureOlderInstancesClosed()
    {
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName("Sysatia"))
        {
            using (process)
            {
                if (process.SessionId == current.SessionId && !process.HasExited)
                    throw new IOException("Quittez Frérèche avec « Quitter Frérèche », puis réessayez. Ses réglages sont conservés.");
            }
        }
    }

    /// <summary>
    /// The lock file lives in the temporary folder, not in the profile, so it never stands in the
    /// way of the folder's own removal; it disappears when released.
    /// </summary>
    internal static ProfileUsage Exclusive(string directory)
    {
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)).ToUpperInvariant())))[..32];
        try
        {
            return new(new FileStream(Path.Combine(Path.GetTempPath(), $"Sysatia-profile-{name}.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
        }
        catch (IOException error)
        {
            throw new IOException("Les réglages de Frérèche sont déjà utilisés par une autre opération. Ils sont conservés.", error);
        }
    }

    public void Dispose() => hold.Dispose();
}

/// <summary>
/// What the settings folder held when removal was chosen: each file with its length and SHA-256,
/// and each folder. Only those exact files are deleted later; anything changed or added stays.
/// </summary>
internal sealed record ProfileRemovalPlan(PayloadFile[] Files, string[] Directories)
{
    internal static ProfileRemovalPlan Capture(string directory)
    {
        directory = Path.GetFullPath(directory);
        using var protection = ExecutableLease.ProtectDirectory(directory);
        // Links are neither followed nor recorded, so nothing outside the folder is ever listed.
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        string Relative(string path) => Path.GetRelativePath(directory, path).Replace(Path.DirectorySeparatorChar, '/');
        var files = Directory.EnumerateFiles(directory, "*", options).Order(StringComparer.Ordinal).Select(path =>
        {
            using var lease = new ExecutableLease(path);
            return new PayloadFile(Relative(path), lease.Stream.Length, Convert.ToHexString(SHA256.HashData(lease.Stream)));
        }).ToArray();
        var plan = new ProfileRemovalPlan(files, Directory.EnumerateDirectories(directory, "*", options).Select(Relative).Order(StringComparer.Ordinal).ToArray());
        plan.Validate();
        return plan;
    }

    internal void Validate()
    {
        try
        {
            if (Files is null || Directories is null || Files.Length > 20_000 || Directories.Length > 20_000)
                throw new InvalidDataException("Suivi des réglages incomplet.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Files)
            {
                InstallPayload.ValidateName(file.Path);
                if (!names.Add(file.Path) || file.Length < 0 || file.SHA256?.Length != 64 || !file.SHA256.All(char.IsAsciiHexDigit))
                    throw new InvalidDataException("Suivi d'un réglage invalide : " + file.Path);
            }
            foreach (var folder in Directories)
            {
                InstallPayload.ValidateName(folder);
                if (!names.Add(folder)) throw new InvalidDataException("Suivi d'un dossier de réglages invalide : " + folder);
            }
        }
        catch (InvalidDataException error)
        {
            throw new IOException("Le suivi des réglages à supprimer est invalide. Ils sont conservés.", error);
        }
    }

    /// <summary>
    /// Deletes the recorded files that are unchanged, then the recorded folders and the settings
    /// folder when they are empty. Returns one line for each element kept.
    /// </summary>
    internal async Task<string[]> Remove(string directory)
    {
        Validate();
        directory = Path.GetFullPath(directory);
        if (!Directory.Exists(directory)) return [];
        var kept = new List<string>();
        using (ExecutableLease.ProtectDirectory(directory))
        {
            foreach (var file in Files)
            {
                try { await PayloadRemoval.RemoveKnownFile(Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar)), file); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
                { kept.Add($"{file.Path} : réglage modifié ou utilisé, conservé."); }
            }
        }
        // Deepest folders first, the settings folder itself last.
        foreach (var folder in Directories.OrderByDescending(f => f.Count(c => c == '/')).Append(""))
        {
            var path = Path.Combine(directory, folder.Replace('/', Path.DirectorySeparatorChar));
            try { if (Directory.Exists(path)) PayloadRemoval.RemoveEmptyDirectory(path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
            { if (kept.Count == 0 || folder.Length != 0) kept.Add($"{(folder.Length == 0 ? Path.GetFileName(directory) : folder)} : dossier conservé, il contient d'autres éléments."); }
        }
        return kept.ToArray();
    }
}
