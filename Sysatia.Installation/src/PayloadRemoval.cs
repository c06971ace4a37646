using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Installation;

/// <summary>Files that a removal left in place, each with the reason, for the user.</summary>
internal sealed record PayloadRemovalResult(string[] Retained);

/// <summary>
/// Removes only what a trusted manifest or snapshot describes, byte for byte. A changed or unknown
/// file is kept and reported, never deleted.
/// </summary>
internal static class PayloadRemoval
{
    /// <summary>The files the installer itself writes beside a release's payload.</summary>
    internal static readonly string[] MetadataNames = ["payload.json", "machine-result.json", "installation-owner.json"];

    internal static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Deletes the file only when its length and SHA-256 are the expected ones. A missing file is
    /// already removed; any other file at that path throws and stays.
    /// </summary>
    internal static async Task RemoveKnownFile(string path, PayloadFile expected)
    {
        if (!File.Exists(path))
        {
            if (Directory.Exists(path)) throw new IOException($"{expected.Path} : un dossier occupe cet emplacement ; il est conservé.");
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            using (var lease = new ExecutableLease(path)) await Require(lease.Stream, expected);
            File.Delete(path);
            return;
        }
        // The handle that is hashed is the one marked for deletion, and it shares neither writing
        // nor deletion, so no other file can take the checked one's place in between.
        const uint readAndDelete = 0x80000000 | 0x00010000, shareRead = 1, openExisting = 3, openReparsePoint = 0x00200000;
        var handle = CreateFileW(path, readAndDelete, shareRead, nint.Zero, openExisting, openReparsePoint, nint.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException($"{expected.Path} : le fichier ne peut pas être retiré.", new Win32Exception(error));
        }
        using var stream = new FileStream(handle, FileAccess.Read);
        await Require(stream, expected);
        byte delete = 1;
        if (!SetFileInformationByHandle(handle, 4, ref delete, 1))
            throw new IOException($"{expected.Path} : le fichier ne peut pas être retiré.", new Win32Exception(Marshal.GetLastWin32Error()));
    }

    /// <summary>Removes a directory only when it is empty; otherwise throws Win32 error 145.</summary>
    internal static void RemoveEmptyDirectory(string directory)
    {
        if (Directory.EnumerateFileSystemEntries(directory).Any())
            throw new Win32Exception(145, "Le dossier n'est pas vide ; il est conservé : " + Path.GetFileName(directory));
        Directory.Delete(directory);
    }

    /// <summary>
    /// Removes versions\&lt;version&gt; as the manifest and the metadata snapshot describe it:
    /// listed files, then the folders they need, deepest first. Everything else is retained.
    /// </summary>
    internal static async Task<PayloadRemovalResult> Remove(string root, PayloadManifest manifest, PayloadFile[] metadata)
    {
        InstallPayload.Validate(manifest);
        var directory = Path.Combine(Path.GetFullPath(root), "versions", manifest.Version);
        if (!Exists(directory)) return new([]);
        var retained = new List<string>();
        using (ExecutableLease.ProtectDirectory(directory))
        {
            // Only the three known metadata names may be removed beside the payload.
            foreach (var file in manifest.Files.Concat(metadata.Where(m => MetadataNames.Contains(m.Path, StringComparer.Ordinal))))
            {
                try { await RemoveKnownFile(Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar)), file); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or CryptographicException)
                { retained.Add(Line(file.Path, error)); }
            }
        }
        foreach (var folder in Folders(manifest.Files).OrderByDescending(f => f.Count(c => c == '/')))
        {
            var path = Path.Combine(directory, folder.Replace('/', Path.DirectorySeparatorChar));
            try { if (Directory.Exists(path)) RemoveEmptyDirectory(path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
            { retained.Add($"{folder} : dossier conservé, il contient des éléments inconnus."); }
        }
        try { RemoveEmptyDirectory(directory); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Names the manifest or the metadata account for were reported above; anything else
            // at the top is foreign.
            var known = manifest.Files.Select(f => f.Path.Split('/')[0]).Concat(MetadataNames).ToHashSet(StringComparer.OrdinalIgnoreCase);
            retained.AddRange(Directory.EnumerateFileSystemEntries(directory).Select(Path.GetFileName)
                .Where(name => !known.Contains(name!)).Select(name => $"{name} : élément inconnu conservé."));
            if (retained.Count == 0) retained.Add($"{manifest.Version} : dossier conservé. {error.Message}");
        }
        return new(retained.ToArray());
    }

    /// <summary>One line for the user about an element kept, naming it once.</summary>
    internal static string Line(string path, Exception error) =>
        error.Message.StartsWith(path + " : ", StringComparison.Ordinal) ? error.Message : $"{path} : {error.Message}";

    /// <summary>Every folder that the listed paths need, as relative paths with '/'.</summary>
    internal static IEnumerable<string> Folders(IEnumerable<PayloadFile> files) => files
        .SelectMany(file => file.Path.Select((character, index) => character == '/' ? file.Path[..index] : null))
        .OfType<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Throws unless the stream has the expected length and SHA-256, from its start.</summary>
    internal static async Task Require(Stream stream, PayloadFile expected, CancellationToken cancellation = default)
    {
        stream.Position = 0;
        if (stream.Length != expected.Length ||
            !Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation)).Equals(expected.SHA256, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"{expected.Path} : le fichier diffère de celui qui a été installé ; il est conservé.");
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, ref byte information, uint size);
}
