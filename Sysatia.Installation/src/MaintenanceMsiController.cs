/*
 * Verifies that an ordinary user's Windows Installer maintenance package and its installed files
 * still match a release manifest. It then keeps every checked file open as a lease for as long as
 * the controller lives. Protect fixes the real per-user install and Windows cache locations, then
 * hands off to ProtectAt. ProtectAt opens the cached package first, checks its catalogue against
 * the manifest and hashes each catalogue file before leasing it. The Require methods and
 * UsesExternalUi re-query the leased cache path. They then check removal, the uninstall registry
 * entries or the UI protocol. Dispose releases every lease, and after that each of those members
 * throws ObjectDisposedException.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Sysatia.Installation;

/// <summary>Keeps an exact ordinary-user MSI maintenance cache immutable.</summary>
public sealed class MaintenanceMsiController : IDisposable
{
    /// <summary>
    /// Protocol value from ExternalUiProtocol that switches checks from the machine Uninstall key
    /// to the per-user application entry and requires an Uninstall.exe catalogue entry.
    /// </summary>
    private const int MaintenanceUiProtocol = 1;
    /// <summary>
    /// Values of the MSI "State" product property: installed and advertised.
    /// </summary>
    private const string InstalledState = "5";
    private const string AdvertisedState = "1";

    private readonly string installationRoot;
    private readonly PayloadManifest manifest;
    private readonly MaintenanceMsiIdentity identity;
    /// <summary>
    /// Leases in opening order: index 0 is always the cached package, then the catalogue files,
    /// then an optional recovery copy. An empty list also marks the controller as disposed.
    /// </summary>
    private readonly List<ExecutableLease> files = [];
    /// <summary>
    /// Number of catalogue files verified, excluding the cache and recovery leases; reset to zero
    /// by Dispose.
    /// </summary>
    public int ProtectedFiles { get; private set; }

    private MaintenanceMsiController(string root, PayloadManifest manifest, MaintenanceMsiIdentity identity)
    {
        installationRoot = root;
        this.manifest = manifest;
        this.identity = identity;
    }

    public static MaintenanceMsiController Protect(
        PayloadManifest manifest,
        MaintenanceMsiIdentity identity,
        string installationRoot,
        string controllerDirectory)
    {
        InstallPayload.RequireOrdinaryUser();
        CandidateInstall.ValidateRelease(manifest);
        var userRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs");
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationRoot));
        // The install folder must sit directly under %LOCALAPPDATA%\Programs, such as
        // …\AppData\Local\Programs\<folder>. A deeper or different parent is rejected, and the
        // comparison ignores case.
        if (!string.Equals(Path.GetDirectoryName(root), userRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("L'emplacement du programme de maintenance est inattendu.");
        }
        // The product must be fully installed here, because allowAdvertised is left false.
        var cache = InstalledCache(identity);
        var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer");
        return ProtectAt(manifest, identity, root, controllerDirectory, cache, cacheRoot);
    }

    /// <summary>
    /// Takes the cache and cache folder as arguments, so the user and release checks are repeated
    /// for callers that reach it directly.
    /// </summary>
    internal static MaintenanceMsiController ProtectAt(
        PayloadManifest manifest,
        MaintenanceMsiIdentity identity,
        string root,
        string controllerDirectory,
        string cache,
        string cacheRoot)
    {
        InstallPayload.RequireOrdinaryUser();
        CandidateInstall.ValidateRelease(manifest);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The controller must run from <root>\maintenance\<manifest version>, compared after
        // normalising and trimming any trailing separator.
        var expected = Path.Combine(root, "maintenance", manifest.Version);
        if (!string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(controllerDirectory)),
                expected,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Le programme de maintenance doit être lancé depuis son installation.");
        }

        var source = Path.GetFullPath(cache);
        // The cache must be a .msi file directly inside cacheRoot, so a file in a subfolder of
        // cacheRoot fails the GetDirectoryName comparison.
        if (!string.Equals(Path.GetDirectoryName(source), Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheRoot)),
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(source), ".msi", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Le paquet de maintenance enregistré ne se trouve pas dans le cache Windows attendu.");
        }

        var protection = new MaintenanceMsiController(root, manifest, identity);
        try
        {
            // The cached package is leased first so that files[0] is always it, and it is held
            // before its catalogue is read.
            protection.files.Add(new ExecutableLease(source));
            var (version, installDirectory, files) = MaintenanceMsiPackage.ReadInstalledCatalogue(source, identity);
            // The catalogue's install directory must equal the last segment of root, and its
            // version must equal the manifest's.
            if (version != manifest.Version || installDirectory != Path.GetFileName(root))
            {
                throw new IOException("Le catalogue de maintenance ne correspond pas à cette installation.");
            }
            ValidateCatalogue(files, manifest);
            if (MaintenanceMsiPackage.ExternalUiProtocol(source, identity) ==
                MaintenanceUiProtocol &&
                files.Count(file => file.Path == "Uninstall.exe") != 1)
            {
                throw new IOException("Le lanceur de désinstallation manque dans le catalogue vérifié.");
            }
            foreach (var file in files)
            {
                // Catalogue paths use '/' and are converted to the local separator before being
                // joined under the versioned maintenance folder.
                var relative = file.Path.Replace('/', Path.DirectorySeparatorChar);
                var lease = new ExecutableLease(Path.Combine(expected, relative));
                protection.files.Add(lease);
                // Each lease is added before it is checked, so a mismatching file stays open until
                // the catch disposes it. The length test runs before hashing, and the hex digest
                // is compared ignoring case.
                if (lease.Stream.Length != file.Length ||
                    !string.Equals(
                        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(lease.Stream)),
                        file.SHA256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Un fichier du programme de maintenance a changé. Il est conservé : " +
                                          file.Path);
                }
            }

            // The recovery copy is checked only when the package declares that it cleans that
            // source.
            if (MaintenanceMsiPackage.CleansRecoverySource(source, identity))
            {
                protection.ProtectRecoverySource();
            }
            // Here files is the catalogue array that shadows the field, so the count excludes the
            // cache and recovery leases.
            protection.ProtectedFiles = files.Length;
            return protection;
        }
        catch
        {
            // Releases every lease opened so far, newest first, and the bare throw keeps the
            // original exception.
            protection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks the optional repair copy under maintenance-sources\&lt;version&gt;. It must match the
    /// leased Windows cache byte for byte, through equal length and equal SHA-256 digests.
    /// </summary>
    private void ProtectRecoverySource()
    {
        var recoveryPath = Path.Combine(
            installationRoot,
            "maintenance-sources",
            manifest.Version,
            "Sysatia.Maintenance.msi");
        if (!PayloadRemoval.Exists(recoveryPath))
        {
            // A missing recovery copy is accepted, and nothing is leased for it.
            return;
        }

        var recovery = new ExecutableLease(recoveryPath);
        files.Add(recovery);
        var original = files[0].Stream;
        // SHA256.HashData reads from the stream's current position, so the cache stream is rewound
        // first.
        original.Position = 0;
        if (recovery.Stream.Length != original.Length ||
            !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Security.Cryptography.SHA256.HashData(recovery.Stream),
                System.Security.Cryptography.SHA256.HashData(original)))
        {
            throw new IOException(
                "La source de réparation a changé ou diffère du cache Windows. Elle est conservée ; le retrait n'a pas commencé.");
        }
    }

    public void RequireApplicationRemoved(TrustedRelease[]? history = null)
    {
        if (files.Count == 0)
        {
            throw new ObjectDisposedException(nameof(MaintenanceMsiController));
        }

        // Removal is judged against the install root, manifest and identity held since ProtectAt,
        // and history is passed through unchanged.
        CandidateRemoval.RequireCompleted(installationRoot, manifest, history, identity);
    }

    public void RequireVisibleApplicationEntry()
    {
        if (files.Count == 0)
        {
            throw new ObjectDisposedException(nameof(MaintenanceMsiController));
        }

        // External-UI packages register their visible entry under the current user, and any
        // machine-level Uninstall key for the product code must stay hidden.
        if (MaintenanceMsiPackage.ExternalUiProtocol(files[0].Path, identity) ==
            MaintenanceUiProtocol)
        {
            using var application = Registry.CurrentUser.OpenSubKey(
                MaintenanceMsiApplicationEntry.KeyPath(identity));
            RequireVisibleEntryAt(application);
            using var legacy = Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + identity.ProductCode);
            // That machine key passes only when it is absent or its SystemComponent value is the
            // DWORD 1.
            if (legacy is not null && (legacy.GetValue("SystemComponent") is not int flag || flag != 1))
            {
                throw new IOException(
                    "Windows affiche encore une seconde entrée de maintenance. Relancez l'installateur pour vérifier cette inscription.");
            }
            return;
        }

        // Otherwise the machine Uninstall key for the product code is the visible entry to check.
        using var entry = Registry.LocalMachine.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + identity.ProductCode);
        RequireVisibleEntryAt(entry);
    }

    public void RequireSeparateRetirement()
    {
        if (files.Count == 0)
        {
            throw new ObjectDisposedException(nameof(MaintenanceMsiController));
        }

        MaintenanceMsiPackage.RequireSeparateRetirement(files[0].Path, identity);
    }

    public void RequireExternalUi()
    {
        if (files.Count == 0)
        {
            throw new ObjectDisposedException(nameof(MaintenanceMsiController));
        }
        if (MaintenanceMsiPackage.ExternalUiProtocol(files[0].Path, identity) !=
            MaintenanceUiProtocol)
        {
            throw new IOException("Cette maintenance n'utilise pas le retrait indépendant vérifié.");
        }
    }

    /// <summary>
    /// Re-reads the protocol from the cached package on every access instead of storing it.
    /// </summary>
    public bool UsesExternalUi
    {
        get
        {
            if (files.Count == 0)
            {
                throw new ObjectDisposedException(nameof(MaintenanceMsiController));
            }
            return MaintenanceMsiPackage.ExternalUiProtocol(files[0].Path, identity) ==
                   MaintenanceUiProtocol;
        }
    }

    internal void RequireVisibleEntryAt(RegistryKey? entry)
    {
        // True when the entry is null, the value is missing or it is the DWORD 0.
        bool ClearFlag(string field) => entry?.GetValue(field) is null or 0;

        if (files.Count == 0)
        {
            throw new ObjectDisposedException(nameof(MaintenanceMsiController));
        }
        var visible = MaintenanceMsiPackage.VisibleEntryName(files[0].Path, identity);
        if (MaintenanceMsiPackage.ExternalUiProtocol(files[0].Path, identity) ==
            MaintenanceUiProtocol)
        {
            // External-UI entries are validated by MaintenanceMsiApplicationEntry.Require against
            // the same visible name.
            MaintenanceMsiApplicationEntry.Require(
                entry,
                installationRoot,
                manifest,
                identity,
                visible);
            return;
        }

        // A classic MSI entry must show the expected name and version, be flagged as Windows
        // Installer with modify and repair disabled, and be neither hidden nor locked against
        // removal. Its uninstall command must be exactly MsiExec.exe /X plus the product code,
        // ignoring case.
        if (entry is not null &&
            entry.GetValue("DisplayName") is string displayName && displayName == visible &&
            entry.GetValue("DisplayVersion") is string displayVersion && displayVersion == identity.Version &&
            entry.GetValue("WindowsInstaller") is int windowsInstaller && windowsInstaller == 1 &&
            entry.GetValue("NoModify") is int noModify && noModify == 1 &&
            entry.GetValue("NoRepair") is int noRepair && noRepair == 1 &&
            ClearFlag("SystemComponent") && ClearFlag("NoRemove") &&
            entry.GetValue("UninstallString") is string uninstallString &&
            string.Equals(
                uninstallString,
                $"MsiExec.exe /X{identity.ProductCode}",
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        throw new IOException(
            "La nouvelle entrée de désinstallation Windows manque ou a changé. L'ancienne maintenance est conservée.");
    }

    internal static void ValidateCatalogue(PayloadFile[] files, PayloadManifest manifest)
    {
        // 512 MiB, or 536,870,912 bytes, caps both each file and the running total.
        const long MaximumBytes = 512L * 1024 * 1024;
        if (files.Length is < 4 or > 10_000)
        {
            throw new IOException("Inventaire de maintenance incomplet.");
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var bytes = 0L;
        foreach (var file in files)
        {
            InstallPayload.ValidateName(file.Path);
            // Duplicate paths are detected ignoring case, so "A.dll" and "a.dll" count as one name
            // and are rejected.
            if (!names.Add(file.Path) || file.Length is < 0 or > MaximumBytes ||
                file.SHA256.Length != 64 || !file.SHA256.All(char.IsAsciiHexDigit))
            {
                throw new IOException("Inventaire de maintenance invalide.");
            }
            // The total is checked after each addition: two 300 MiB files reach 600 MiB on the
            // second and throw.
            bytes += file.Length;
            if (bytes > MaximumBytes)
            {
                throw new IOException("Inventaire de maintenance trop volumineux.");
            }
        }
        foreach (var required in new[]
                     {
                         "Sysatia.Install.exe",
                         "Sysatia.Install.dll",
                         "Sysatia.Installation.dll",
                         "Sysatia.Machine.exe",
                     })
        {
            if (!names.Contains(required))
            {
                throw new IOException("Un composant de maintenance manque.");
            }
        }
        // Single cannot fail here, because names are unique ignoring case and Sysatia.Machine.exe
        // was just required.
        if (!string.Equals(
                files.Single(file => string.Equals(file.Path, "Sysatia.Machine.exe",
                    StringComparison.OrdinalIgnoreCase)).SHA256,
                manifest.MachineSHA256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Le composant Windows de maintenance ne correspond pas à cette fabrication.");
        }
        // Each prefix before a '/' must not itself be a file. For "a/b/c.dll" the loop tests "a"
        // and then "a/b".
        foreach (var path in names)
        {
            for (var separator = path.IndexOf('/'); separator >= 0; separator = path.IndexOf('/', separator + 1))
            {
                if (names.Contains(path[..separator]))
                {
                    throw new IOException("Un fichier masque un dossier de maintenance.");
                }
            }
        }
    }

    /// <summary>
    /// Returns the LocalPackage path of the per-user product after checking its state, version and
    /// package code. Advertised products pass only when allowAdvertised is set.
    /// </summary>
    internal static string InstalledCache(
        MaintenanceMsiIdentity identity,
        bool allowAdvertised = false)
    {
        // Makes two calls: the first, with no buffer, learns the length, and the second fills a
        // buffer one character larger for the terminator.
        string Read(string property)
        {
            var length = 0U;
            var result = Native.MsiGetProductInfoExW(identity.ProductCode, null, Native.UserUnmanaged,
                property, null!, ref length);
            // 234 is the more-data code expected from the sizing call, and lengths above 32,767
            // characters are refused before allocation.
            if (result is not 0 and not 234 || length > 32_767)
            {
                throw new IOException("Windows ne retrouve pas la maintenance attendue pour ce compte.",
                    new System.ComponentModel.Win32Exception((int)result));
            }
            var value = new StringBuilder(checked((int)length + 1));
            length = (uint)value.Capacity;
            result = Native.MsiGetProductInfoExW(identity.ProductCode, null, Native.UserUnmanaged,
                property, value, ref length);
            if (result != 0)
            {
                throw new IOException("Windows n'a pas pu lire l'état de maintenance.",
                    new System.ComponentModel.Win32Exception((int)result));
            }
            return value.ToString();
        }

        MaintenanceMsiCompletion.ValidateIdentity(identity);
        var state = Read("State");
        // An advertised product skips the version check, since VersionString is read only when the
        // state is installed. Package codes are parsed in braced form and compared as GUIDs, so
        // letter case does not matter.
        if (state != InstalledState && (!allowAdvertised || state != AdvertisedState) ||
            state == InstalledState && Read("VersionString") != identity.Version ||
            !Guid.TryParseExact(Read("PackageCode"), "B", out var installedPackage) ||
            !Guid.TryParseExact(identity.PackageCode, "B", out var expectedPackage) ||
            installedPackage != expectedPackage)
        {
            throw new IOException("La maintenance installée ne correspond pas à cette fabrication.");
        }
        try
        {
            // For an advertised product, a failed LocalPackage read is rethrown with a resume
            // hint; other failures propagate unchanged.
            return Read("LocalPackage");
        }
        catch (IOException error) when (state == AdvertisedState)
        {
            throw new IOException(
                "Windows ne retrouve plus le cache de cette maintenance interrompue. Relancez l'installateur d'origine pour reprendre sans perdre vos documents.",
                error);
        }
    }

    public void Dispose()
    {
        // Leases are released newest first, the reverse of their opening order.
        for (var index = files.Count - 1; index >= 0; index--)
        {
            files[index].Dispose();
        }
        files.Clear();
        ProtectedFiles = 0;
    }

    private static class Native
    {
        /// <summary>
        /// The per-user unmanaged install context passed to every product query.
        /// </summary>
        internal const uint UserUnmanaged = 2;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetProductInfoExW(
            string product,
            string? sid,
            uint context,
            string property,
            StringBuilder value,
            ref uint count);
    }
}
