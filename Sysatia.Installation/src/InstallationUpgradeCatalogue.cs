namespace Sysatia.Installation;

/// <summary>
/// The earlier releases of the same channel that one build can update, bound to that build's
/// manifest digest.
/// </summary>
public sealed class InstallationUpgradeCatalogue
{
    private readonly string currentDigest;

    public PayloadManifest[] Manifests { get; }

    public InstallationUpgradeCatalogue(PayloadManifest current, PayloadManifest[] manifests)
    {
        CandidateInstall.ValidateRelease(current);
        var versions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var manifest in manifests)
        {
            CandidateInstall.ValidateRelease(manifest);
            ReleaseIdentity.RequireSameChannel(current, manifest);
            // Each predecessor appears once and is strictly older than the build it updates.
            if (!versions.Add(manifest.Version) || Version.Parse(manifest.Version) >= Version.Parse(current.Version))
                throw new InvalidDataException("Le catalogue des versions à mettre à jour est incohérent.");
        }
        currentDigest = InstallJournal.Digest(current);
        Manifests = manifests.ToArray();
    }

    internal void RequireCurrent(PayloadManifest current)
    {
        if (InstallJournal.Digest(current) != currentDigest)
            throw new InvalidDataException("Ce catalogue de mise à jour appartient à une autre fabrication.");
    }

    /// <summary>The catalogued release that the registered identity and its folder belong to.</summary>
    internal PayloadManifest Resolve(PackageRegistration installed, string root)
    {
        var matches = Manifests.Where(manifest => InstalledPayload.Matches(installed, manifest,
            InstallationLayout.Application(manifest, Path.Combine(root, "versions", manifest.Version)))).ToArray();
        return matches.Length == 1 ? matches[0] : throw new IOException(
            "Cette mise à jour ne prend pas en charge la version installée de Frérèche. Elle est conservée.");
    }

    internal PayloadManifest ResolveInterrupted(string version, string manifestHash) =>
        Manifests.SingleOrDefault(manifest => manifest.Version == version && InstallJournal.Digest(manifest) == manifestHash) ??
        throw new IOException("Cette tentative interrompue ne correspond à aucune fabrication connue de cet installateur. Ses fichiers sont conservés.");
}
