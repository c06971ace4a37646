/*
 * Locates the per-user Sysatia installation, decides which payload manifest it corresponds to, and
 * checks that its files still match that manifest before an update is staged from them. Open is
 * the entry point: it validates the caller and catalogue, reads the package registration, resolves
 * a manifest through ResolveRegistration, and then runs Verify. Verify can be called again later
 * to confirm that neither the registration nor the files have changed since Open.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Sysatia.Installation;

/// <summary>Update source resolved from the package installed for the current user.</summary>
public sealed class InstalledUpdateSource {
    private readonly PackageRegistration registration;
    private readonly string versionDirectory;

    public PayloadManifest Manifest { get; }
    public string Application { get; }

    private InstalledUpdateSource(PayloadManifest manifest, PackageRegistration registration, string directory) {
        Manifest = manifest;
        this.registration = registration;
        versionDirectory = directory;
        // Points at Sysatia.exe inside the application folder under this version's directory, for
        // example root\versions\<Version>.
        Application = Path.Combine(InstallationLayout.Application(manifest, directory), "Sysatia.exe");
    }

    public static async Task<InstalledUpdateSource> Open(
        PayloadManifest target,
        InstallationUpgradeCatalogue upgrades) {
        InstallPayload.RequireOrdinaryUser();
        // A null catalogue means this build offers no upgrade path, so Open fails before the
        // registration is inspected.
        if (upgrades == null) throw new IOException("Cette fabrication ne propose pas de mise à jour de votre installation.");
        upgrades.RequireCurrent(target);
        PackageRegistration registration = await WindowsPackage.Inspect()
            ?? throw new IOException("Aucune installation à mettre à jour n'a été trouvée pour ce compte.");
        // The install root is LocalApplicationData\Programs\Sysatia, and each version lives under
        // its versions subfolder.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Sysatia");
        PayloadManifest manifest = ResolveRegistration(target, upgrades, registration, root);
        InstalledUpdateSource result = new(manifest, registration,
            Path.Combine(root, "versions", manifest.Version));
        await result.Verify();
        return result;
    }

    internal static PayloadManifest ResolveRegistration(
        PayloadManifest target,
        InstallationUpgradeCatalogue shipped,
        PackageRegistration registration,
        string root) {
        shipped.RequireCurrent(target);
        // If the target is already installed, continuing is only allowed as a resume: there must
        // be a pending journal that is not Complete and that records a previous version.
        if (InstalledPayload.Matches(registration, target,
            InstallationLayout.Application(target, Path.Combine(root, "versions", target.Version)))) {
            InstallJournal? attempt = InstallJournal.Pending(root);
            if (attempt == null || attempt.Phase == "Complete" || attempt.Previous == null)
                throw new IOException("Cette version est déjà installée. Vous pouvez ouvrir Frérèche normalement.");
            PayloadManifest previous = shipped.Resolve(attempt.Previous, root);
            // The journal is checked against both the target and the previous manifest before the
            // target is returned.
            attempt.Verify(target, previous, root);
            return target;
        }
        return shipped.Resolve(registration, root);
    }

    /// <summary>Rechecks that the installed source is unchanged before staging.</summary>
    public async Task Verify() {
        // A fresh inspection is compared with the registration captured by Open, so a change in
        // between aborts the update.
        if (await WindowsPackage.Inspect() != registration)
            throw new IOException("L'installation a changé. Aucun programme n'a été relancé.");
        await InstalledPayload.Verify(Manifest, versionDirectory, registration, CancellationToken.None);
    }

    public static bool CertificatePresent(PayloadManifest manifest) {
        string? expected = manifest.CertificateSHA256;
        // A SHA-256 hex string is always 64 characters long, so a missing or malformed value fails
        // early.
        if (expected is null || expected.Length != 64) return false;
        using X509Store store = new(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        // OpenExistingOnly makes this throw if the store does not exist, instead of creating it.
        store.Open(OpenFlags.OpenExistingOnly);
        X509Certificate2Collection certificates = store.Certificates;
        try {
            // Convert.ToHexString returns uppercase digits and this comparison is ordinal, so the
            // manifest hash must be uppercase to match.
            return certificates.Cast<X509Certificate2>().Any(c =>
                string.Equals(c.Thumbprint, manifest.CertificateThumbprint, StringComparison.OrdinalIgnoreCase)
                && Convert.ToHexString(SHA256.HashData(c.RawData)) == manifest.CertificateSHA256);
        } finally {
            // Every certificate read from the store is disposed here, whether or not a match was
            // found.
            foreach (X509Certificate2 certificate in certificates) certificate.Dispose();
        }
    }
}
