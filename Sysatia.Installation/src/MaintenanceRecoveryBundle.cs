/*
 * Builds, opens and removes a recovery copy of the maintenance MSI and its Uninstall.exe launcher
 * under root\recovery\<version>, and manages the startup registry value that reruns the launcher
 * with /RESUMEREMOVAL. Each copy is checked by length and SHA-256 against the catalogue of a
 * signed recovery MSI before it is used or deleted. PrepareAt copies and then reopens through
 * OpenAt, and the resulting bundle owns the verified leases until Dispose. The static ...At
 * methods recompute the same paths and registry name from root and manifest alone, so cleanup
 * works without an open bundle. MaintenanceRecoveryContext separately verifies a prepared
 * temporary runtime folder and keeps leases on its files while removal is resumed.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Sysatia.Installation;

sealed class MaintenanceRecoveryBundle : IDisposable
{
    /// <summary>
    /// Normalized install root; together with manifest.Version it fixes both DirectoryPath and
    /// RegistrationName.
    /// </summary>
    readonly string root;
    readonly PayloadManifest manifest;
    /// <summary>
    /// Both leases become null on Dispose, which RequireOpen treats as the closed state.
    /// </summary>
    MaintenanceMsiPackage? source;
    ExecutableLease? wrapper;
    internal MaintenanceMsiDescriptor Descriptor { get; }
    internal string DirectoryPath { get; }
    internal string LauncherPath => Path.Combine(DirectoryPath, "Uninstall.exe");
    internal string SourcePath => Path.Combine(DirectoryPath, "Sysatia.Maintenance.msi");
    /// <summary>
    /// Upper-casing the root gives paths that differ only in letter case the same name; the
    /// 64-character hex digest is cut to its first 20 characters. UnregisterAt repeats this formula
    /// and must stay identical.
    /// </summary>
    internal string RegistrationName => "Sysatia-Recovery-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant() + "|" + manifest.Version)))[..20];
    /// <summary>
    /// The launcher path is wrapped in double quotes, which is why Location rejects a root
    /// containing a quote character.
    /// </summary>
    internal string Command => "\"" + LauncherPath + "\" /RESUMEREMOVAL";

    MaintenanceRecoveryBundle(string root, PayloadManifest manifest, MaintenanceMsiPackage source, ExecutableLease wrapper, PayloadFile wrapperFile)
    {
        this.root = root; this.manifest = manifest; this.source = source; this.wrapper = wrapper;
        Descriptor = source.Descriptor; DirectoryPath = Location(root, manifest);
    }
    /// <summary>
    /// For example, root "C:\Apps\Sysatia\" with version "2.1" becomes
    /// "C:\Apps\Sysatia\recovery\2.1"; the trailing separator is trimmed before combining.
    /// </summary>
    internal static string Location(string root, PayloadManifest manifest)
    {
        CandidateInstall.ValidateRelease(manifest);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (root.Contains('"')) throw new IOException("Emplacement de reprise invalide.");
        return Path.Combine(root, "recovery", manifest.Version);
    }
    /// <summary>
    /// The signed source authenticates the catalogue, and the catalogue entry for Uninstall.exe is
    /// the only reference that verifiedWrapper is checked against.
    /// </summary>
    internal static async Task<MaintenanceRecoveryBundle> PrepareAt(string root, PayloadManifest manifest, MaintenanceMsiIdentity identity, string signedSource, string verifiedWrapper)
    {
        InstallPayload.RequireOrdinaryUser();
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Guards are taken from the outside in (root, recovery, version folder) and are released
        // in reverse when the method leaves.
        using var rootGuard = ExecutableLease.ProtectDirectory(root);
        var original = MaintenanceMsiPackage.VerifySignedRecoverySource(signedSource, manifest, identity, root);
        try
        {
            // SingleOrDefault also throws if the catalogue lists Uninstall.exe more than once.
            var wrapperFile = original.CatalogueFor(root, manifest).SingleOrDefault(file => file.Path == "Uninstall.exe")
                ?? throw new IOException("Le lanceur de reprise est absent du catalogue signé.");
            using var launcher = new ExecutableLease(verifiedWrapper);
            VerifyFile(launcher, wrapperFile);
            var recoveryRoot = Path.Combine(root, "recovery"); Directory.CreateDirectory(recoveryRoot);
            using var parentGuard = ExecutableLease.ProtectDirectory(recoveryRoot);
            var directory = Location(root, manifest); Directory.CreateDirectory(directory);
            using var versionGuard = ExecutableLease.ProtectDirectory(directory);
            // The MSI is checked against its own descriptor's length and digest, because the
            // catalogue only lists the payload files.
            await CopyKnown(original.Path, Path.Combine(directory, "Sysatia.Maintenance.msi"),
                new PayloadFile("Sysatia.Maintenance.msi", original.Descriptor.Length, original.Descriptor.SHA256));
            await CopyKnown(verifiedWrapper, Path.Combine(directory, "Uninstall.exe"), wrapperFile);
            // The copies are reopened and verified again, so the returned bundle holds leases on
            // the files in the recovery folder rather than on the inputs.
            return OpenAt(root, manifest, identity);
        }
        finally { original.Dispose(); }
    }
    /// <summary>
    /// On success the verified package and the launcher lease pass to the new bundle; on any
    /// failure both are disposed before the exception is rethrown.
    /// </summary>
    internal static MaintenanceRecoveryBundle OpenAt(string root, PayloadManifest manifest, MaintenanceMsiIdentity identity)
    {
        InstallPayload.RequireOrdinaryUser();
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var directory = Location(root, manifest);
        var original = MaintenanceMsiPackage.VerifySignedRecoverySource(Path.Combine(directory, "Sysatia.Maintenance.msi"), manifest, identity, root);
        ExecutableLease? wrapper = null;
        try
        {
            var wrapperFile = original.CatalogueFor(root, manifest).SingleOrDefault(file => file.Path == "Uninstall.exe")
                ?? throw new IOException("Le lanceur de reprise est absent du catalogue signé.");
            wrapper = new ExecutableLease(Path.Combine(directory, "Uninstall.exe"));
            VerifyFile(wrapper, wrapperFile);
            return new MaintenanceRecoveryBundle(root, manifest, original, wrapper, wrapperFile);
        }
        catch { wrapper?.Dispose(); original.Dispose(); throw; }
    }
    /// <summary>
    /// A value with this name that holds a different command is kept and reported rather than
    /// overwritten; a matching or absent value is rewritten and flushed.
    /// </summary>
    internal void Register(RegistryKey key)
    {
        RequireOpen();
        if (Exists(key) && !StartupRegistration.Matches(key, RegistrationName, Command))
            throw new IOException("Le démarrage de reprise a été modifié en dehors de Frérèche. Il est conservé.");
        key.SetValue(RegistrationName, Command, RegistryValueKind.String); key.Flush();
    }
    /// <summary>
    /// Returns true when the value is absent or has been deleted, and false when it holds a
    /// different command. It does not call RequireOpen, so it also works after Dispose.
    /// </summary>
    internal bool Unregister(RegistryKey key)
    {
        if (!Exists(key)) return true;
        if (!StartupRegistration.Matches(key, RegistrationName, Command)) return false;
        key.DeleteValue(RegistrationName, false); key.Flush(); return true;
    }
    /// <summary>
    /// Reproduces RegistrationName and Command without opening the bundle, which lets FinishAt run
    /// even when the recovery files are already gone.
    /// </summary>
    internal static bool UnregisterAt(string root, PayloadManifest manifest, RegistryKey key)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var name = "Sysatia-Recovery-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant() + "|" + manifest.Version)))[..20];
        var command = "\"" + Path.Combine(Location(root, manifest), "Uninstall.exe") + "\" /RESUMEREMOVAL";
        if (!key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
        if (!StartupRegistration.Matches(key, name, command)) return false;
        key.DeleteValue(name, false); key.Flush(); return true;
    }
    /// <summary>
    /// The registry value is removed before the files, so the startup entry never points at a
    /// launcher that has already been deleted. Issues that concern only folders are tolerated as
    /// long as neither recovery file remains.
    /// </summary>
    internal static async Task FinishAt(string root, PayloadManifest manifest, MaintenanceMsiIdentity identity, RegistryKey key)
    {
        if (!UnregisterAt(root, manifest, key))
            throw new IOException("La commande de reprise a été modifiée. Elle est conservée ; le nettoyage reste à terminer.");
        var issues = await RemoveVerifiedFilesAt(root, manifest, identity);
        var directory = Location(root, manifest);
        if (issues.Length > 0 && (
            PayloadRemoval.Exists(Path.Combine(directory, "Uninstall.exe")) ||
            PayloadRemoval.Exists(Path.Combine(directory, "Sysatia.Maintenance.msi"))))
            throw new IOException("La copie de reprise reste à nettoyer :\n" + string.Join("\n", issues));
    }
    bool Exists(RegistryKey key) => key.GetValueNames().Contains(RegistrationName, StringComparer.OrdinalIgnoreCase);
    void RequireOpen() { if (source == null || wrapper == null) throw new ObjectDisposedException(nameof(MaintenanceRecoveryBundle)); }
    /// <summary>
    /// Dispose releases the bundle's own leases before deletion; because RequireOpen runs first, a
    /// second call throws ObjectDisposedException.
    /// </summary>
    internal async Task<string[]> RemoveVerifiedFiles()
    {
        RequireOpen(); Dispose();
        return await RemoveVerifiedFilesAt(root, manifest, Descriptor.Identity);
    }
    /// <summary>
    /// Returns an empty array when everything was removed, a single message when a file was kept
    /// (returning at once), or folder messages. Exceptions from verifying the signed MSI are not
    /// caught and propagate.
    /// </summary>
    internal static async Task<string[]> RemoveVerifiedFilesAt(string root, PayloadManifest manifest, MaintenanceMsiIdentity identity)
    {
        InstallPayload.RequireOrdinaryUser();
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        using var rootGuard = ExecutableLease.ProtectDirectory(root);
        var directoryPath = Location(root, manifest);
        var sourcePath = Path.Combine(directoryPath, "Sysatia.Maintenance.msi");
        var launcherPath = Path.Combine(directoryPath, "Uninstall.exe");
        var retained = new List<string>();
        // The launcher is deleted before the MSI because only the MSI's signed catalogue can
        // authenticate it; once the MSI is gone, a remaining launcher is kept unverified.
        if (PayloadRemoval.Exists(sourcePath))
        {
            using var package = MaintenanceMsiPackage.VerifySignedRecoverySource(sourcePath, manifest, identity, root);
            var catalogue = package.CatalogueFor(root, manifest);
            var launcher = catalogue.SingleOrDefault(file => file.Path == "Uninstall.exe")
                ?? throw new IOException("Le lanceur de reprise est absent du catalogue signé.");
            try
            {
                await PayloadRemoval.RemoveKnownFile(launcherPath, launcher);
                if (PayloadRemoval.Exists(launcherPath)) throw new IOException("Le lanceur est encore utilisé.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
            { return new[] { "Uninstall.exe : " + exception.Message }; }
            // The MSI's expected length and digest are read from the descriptor before the package
            // is disposed and the file is deleted.
            var sourceFile = new PayloadFile("Sysatia.Maintenance.msi", package.Descriptor.Length, package.Descriptor.SHA256);
            package.Dispose();
            try { await PayloadRemoval.RemoveKnownFile(sourcePath, sourceFile); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
            { return new[] { sourceFile.Path + " : " + exception.Message }; }
        }
        else if (PayloadRemoval.Exists(launcherPath))
            return new[] { "Uninstall.exe : catalogue signé absent, fichier conservé." };
        // The version folder is tried first and then its parent "recovery", so the parent can only
        // become empty after its child is gone.
        foreach (var directory in new[] { directoryPath, Path.GetDirectoryName(directoryPath)! })
            try { if (PayloadRemoval.Exists(directory)) PayloadRemoval.RemoveEmptyDirectory(directory); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
            { retained.Add(Path.GetFileName(directory) + " : dossier conservé."); }
        return retained.ToArray();
    }
    /// <summary>
    /// An existing destination is only verified and never overwritten. Otherwise the data goes to a
    /// uniquely named temporary file in the same folder, is verified before and after copying, and
    /// is moved into place without overwriting.
    /// </summary>
    static async Task CopyKnown(string source, string destination, PayloadFile expected)
    {
        if (PayloadRemoval.Exists(destination))
        {
            using var existing = new ExecutableLease(destination);
            VerifyFile(existing, expected);
            return;
        }
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, "copy-" + Guid.NewGuid().ToString("N") + ".tmp");
        var verified = false;
        try
        {
            using (var input = new ExecutableLease(source))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The source is checked before copying, and the stream is rewound because hashing
                // leaves it at the end.
                VerifyFile(input, expected); input.Stream.Position = 0;
                // Flush(true) forces the data to disk before the copy is reopened and hashed.
                await input.Stream.CopyToAsync(output); output.Flush(true);
            }
            using (var copy = new ExecutableLease(temporary)) VerifyFile(copy, expected);
            verified = true;
            File.Move(temporary, destination, false);
        }
        finally { if (verified && PayloadRemoval.Exists(temporary)) await PayloadRemoval.RemoveKnownFile(temporary, expected); }
    }
    /// <summary>
    /// Convert.ToHexString yields upper-case hex and the comparison is ordinal, so expected.SHA256
    /// must be stored in upper case to match.
    /// </summary>
    static void VerifyFile(ExecutableLease lease, PayloadFile expected)
    {
        lease.Stream.Position = 0;
        if (lease.Stream.Length != expected.Length || !Convert.ToHexString(SHA256.HashData(lease.Stream)).Equals(expected.SHA256, StringComparison.Ordinal))
            throw new IOException("Un fichier de reprise diffère de la fabrication signée. Il est conservé.");
    }
    /// <summary>
    /// Safe to call more than once, because each lease is cleared after it is disposed.
    /// </summary>
    public void Dispose() { wrapper?.Dispose(); wrapper = null; source?.Dispose(); source = null; }
}

/// <summary>
/// Holds the verified prepared runtime for a resumed removal; its leases keep that state tied to
/// this context until it is disposed.
/// </summary>
public sealed class MaintenanceRecoveryContext : IDisposable
{
    readonly string root;
    readonly PayloadManifest manifest;
    /// <summary>
    /// Copied in the constructor with ToArray, so later changes to the caller's array have no
    /// effect.
    /// </summary>
    readonly TrustedRelease[] history;
    /// <summary>
    /// Holds the runtime directory guard first and then one lease per runtime file; an empty list
    /// means the context has been disposed.
    /// </summary>
    readonly List<IDisposable> leases = new();
    public MaintenanceMsiDescriptor Descriptor { get; }
    public RemovalRecoveryToken Token { get; }
    public string BrokerDirectory { get; }
    public string RecoverySource => Path.Combine(MaintenanceRecoveryBundle.Location(root, manifest), "Sysatia.Maintenance.msi");
    MaintenanceRecoveryContext(string root, PayloadManifest manifest, TrustedRelease[] history, RemovalRecoveryAuthority authority, string brokerDirectory, RemovalRecoveryToken token)
    { this.root = root; this.manifest = manifest; this.history = history.ToArray(); Descriptor = authority.Target; BrokerDirectory = brokerDirectory; Token = token; }
    /// <summary>
    /// For example, runtime "...\T\prepared-recovery\controller" gives temporaryRoot "...\T", the
    /// archive "...\T\Recovery.Runtime.msi" and the broker folder "...\T\broker".
    /// </summary>
    public static MaintenanceRecoveryContext Open(RemovalRecoveryAuthority authority, PayloadManifest manifest, TrustedRelease[] history, string runtimeDirectory)
    {
        InstallPayload.RequireOrdinaryUser();
        authority.Validate(manifest, history);
        var installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia");
        var runtime = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runtimeDirectory));
        var parent = Path.GetDirectoryName(runtime) ?? throw new IOException("La copie de reprise est mal placée.");
        var temporaryRoot = Path.GetDirectoryName(parent) ?? throw new IOException("Le dossier temporaire manque.");
        // IsWithin is checked in both directions, so neither the temporary tree nor the install
        // root may contain the other.
        if (Path.GetFileName(runtime) != "controller" || Path.GetFileName(parent) != "prepared-recovery" ||
            IsWithin(temporaryRoot, installRoot) || IsWithin(installRoot, temporaryRoot))
            throw new IOException("La reprise doit utiliser sa copie temporaire distincte.");
        var archiveSource = Path.Combine(temporaryRoot, "Recovery.Runtime.msi");
        // The archive is disposed when Open returns; the context keeps only the runtime leases and
        // the captured token.
        using var archive = MaintenanceMsiPackage.VerifySignedRecoverySource(archiveSource, manifest, authority.Archive, installRoot);
        return OpenVerifiedAt(authority, manifest, history, installRoot, runtime, Path.Combine(temporaryRoot, "broker"), archive);
    }
    internal static MaintenanceRecoveryContext OpenVerifiedAt(RemovalRecoveryAuthority authority, PayloadManifest manifest, TrustedRelease[] history, string root, string runtime, string brokerDirectory, MaintenanceMsiPackage archive)
    {
        authority.Validate(manifest, history);
        // Both protocol numbers must be exactly 1, and the archive must carry the identity the
        // authority expects.
        if (archive.Descriptor.Identity != authority.Archive || archive.Descriptor.RetirementProtocol != 1 || archive.Descriptor.ExternalUiProtocol != 1)
            throw new IOException("L’archive de reprise et sa cible sont incohérentes.");
        var catalogue = archive.CatalogueFor(root, manifest);
        var token = authority.CaptureAt(root, manifest, history);
        var context = new MaintenanceRecoveryContext(root, manifest, history, authority, brokerDirectory, token);
        try
        {
            context.leases.Add(ExecutableLease.ProtectDirectory(runtime));
            // Uninstall.exe is excluded here, and catalogue paths using '/' are mapped to the
            // platform separator.
            foreach (var file in catalogue.Where(f => f.Path != "Uninstall.exe"))
            {
                var lease = new ExecutableLease(Path.Combine(runtime, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                context.leases.Add(lease);
                if (lease.Stream.Length != file.Length ||
                    Convert.ToHexString(SHA256.HashData(lease.Stream)) != file.SHA256)
                    throw new IOException("Un fichier de la reprise a changé : " + file.Path);
            }
            // Receives the same file list that was just hashed.
            MaintenanceMsiExternalUi.RequireExactRuntime(runtime, catalogue.Where(f => f.Path != "Uninstall.exe").Select(f => f.Path));
            return context;
        }
        catch { context.Dispose(); throw; }
    }
    public Task PrepareInstalledMaintenance(RemovalRecoveryToken expected)
    { RequireAlive(); return MaintenanceMsiExternalUi.PrepareInstalledMaintenanceAt(root, manifest, Descriptor, RecoverySource, expected, history); }
    /// <summary>
    /// Rechecks the removal state at root against the token captured when the context was opened.
    /// </summary>
    public void RequireCurrent() { RequireAlive(); CandidateRemoval.RequireRecoveryAt(root, manifest, history, Descriptor.Identity, Token); }
    void RequireAlive() { if (leases.Count == 0) throw new ObjectDisposedException(nameof(MaintenanceRecoveryContext)); }
    /// <summary>
    /// The appended separator stops "C:\A" from counting as containing "C:\AB"; the comparison
    /// ignores letter case.
    /// </summary>
    static bool IsWithin(string path, string directory) => path.Equals(directory, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Releases leases in reverse order, so file leases go before the directory guard, and clears
    /// the list so RequireAlive fails afterwards.
    /// </summary>
    public void Dispose() { for (var index = leases.Count - 1; index >= 0; index--) leases[index].Dispose(); leases.Clear(); }
}
