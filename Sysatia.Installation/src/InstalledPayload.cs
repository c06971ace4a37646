namespace Sysatia.Installation;

/// <summary>
/// Confirms that a Windows identity and the files on disk are exactly one trusted release.
/// </summary>
public static class InstalledPayload
{
    /// <summary>
    /// The registration must be this release's package: its family and version, read from its full
    /// name Name_Version_Architecture_ResourceId_PublisherId, and its recorded version. The record
    /// holds no folder: the application folder is the one this version's layout gives, which is
    /// what callers pass.
    /// </summary>
    internal static bool Matches(PackageRegistration? registration, PayloadManifest manifest, string application)
    {
        if (registration?.FullName is null) return false;
        var parts = registration.FullName.Split('_');
        return parts.Length == 5 &&
            parts[0] + "_" + parts[4] == manifest.PackageFamilyName &&
            parts[1] == manifest.Version && registration.Version == manifest.Version;
    }

    /// <summary>
    /// Checks an installed version before it is trusted again: its identity, every file of its
    /// version folder, and with payload protocol 1 the shared application files too.
    /// </summary>
    public static async Task Verify(PayloadManifest manifest, string versionDirectory, PackageRegistration? registration,
        CancellationToken cancellation = default)
    {
        if (!Matches(registration, manifest, InstallationLayout.Application(manifest, versionDirectory)))
            throw new IOException("L'identité Windows ne correspond pas à cette version. Elle est conservée.");
        await VerifyFiles(manifest, versionDirectory, cancellation);
        if (manifest.MachinePayloadProtocol == 1)
            await RequireFiles(InstallationLayout.MachineVersion(manifest.Version), InstallationLayout.MachineFiles(manifest), cancellation);
    }

    /// <summary>
    /// Every listed file must be present with its length and SHA-256, and the folder may hold
    /// nothing else but the installer's metadata files: no unknown file, folder or link.
    /// </summary>
    internal static async Task VerifyFiles(PayloadManifest manifest, string directory, CancellationToken cancellation = default)
    {
        InstallPayload.Validate(manifest);
        directory = Path.GetFullPath(directory);
        using var protection = ExecutableLease.ProtectDirectory(directory);
        var files = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var folders = PayloadRemoval.Folders(manifest.Files).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = false };
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", options))
        {
            var relative = Path.GetRelativePath(directory, entry.FullName).Replace(Path.DirectorySeparatorChar, '/');
            var known = entry is DirectoryInfo ? folders.Contains(relative) : files.Contains(relative) || PayloadRemoval.MetadataNames.Contains(relative);
            if (!known || entry.LinkTarget is not null || (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Un élément inconnu se trouve parmi les fichiers de Frérèche. Il est conservé : " + relative);
        }
        await RequireFiles(directory, manifest.Files, cancellation);
    }

    /// <summary>Each file must be in the directory with its length and SHA-256; the machine helper checks the Program Files copy so.</summary>
    internal static async Task RequireFiles(string directory, IEnumerable<PayloadFile> files, CancellationToken cancellation = default)
    {
        foreach (var file in files)
        {
            cancellation.ThrowIfCancellationRequested();
            using var lease = new ExecutableLease(Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar)));
            await PayloadRemoval.Require(lease.Stream, file, cancellation);
        }
    }
}
