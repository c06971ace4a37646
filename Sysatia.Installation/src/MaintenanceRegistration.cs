/*
 * Keeps a per-user uninstall entry under the current user's Uninstall registry key, and a
 * maintenance executable under root\maintenance\<version>, tied to a release manifest by a
 * receipt.json beside it. Prepare copies a hash-checked executable into place and writes the
 * receipt, and Register then writes the owner sentinel before the display values. VerifyContainer
 * and FinishRemoval check a temporary copy against that receipt before the entry and executable
 * are removed. RetireLegacyForMsi clears entries and executables of earlier releases.
 * finalization.json records removal progress, and PendingFinalization reads it back.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Sysatia.Diagnostics;
using Microsoft.Win32;

namespace Sysatia.Installation;

public static class MaintenanceRegistration
{
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Sysatia.Desktop";
    /// <summary>
    /// Name of the value whose data is the normalized root; Register, CheckOwned and Unregister
    /// compare it by ordinal string equality.
    /// </summary>
    private const string Owner = "Sysatia.InstallationRoot";

    // Removes only uninstall values whose exact data and owner sentinel are
    // verified against trusted history, and only payloads matching their receipt.
    public static async Task RetireLegacyForMsi(
        string root,
        PayloadManifest current,
        MaintenanceMsiIdentity identity,
        TrustedRelease[] history)
    {
        using var installed = MaintenanceMsiController.Protect(
            current,
            identity,
            root,
            Path.Combine(root, "maintenance", current.Version));
        // Runs before the registry key is opened, so nothing is retired unless this check returns.
        installed.RequireVisibleApplicationEntry();
        // OpenSubKey returns null when the key is absent; RetireLegacyAt then skips the registry
        // checks and only handles executables.
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
        await RetireLegacyAt(root, current, history, key);
    }

    internal static async Task RetireLegacyAt(
        string root,
        PayloadManifest current,
        TrustedRelease[] history,
        RegistryKey? key)
    {
        InstallPayload.RequireOrdinaryUser();
        ReleaseHistory.Validate(current, history);
        // GetFullPath then trimming the trailing separator makes "C:\R\" and "C:\R" the same
        // string, which the ordinal Owner comparisons depend on.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        InstallationLocation.RequirePhysicalPath(root);
        using var rootProtection = ExecutableLease.ProtectDirectory(root);
        // Only releases that shipped a maintenance package can have left an executable or an entry
        // to retire.
        var identified = history.Where(r => r.Maintenance is not null).ToArray();
        TrustedRelease? registered = null;
        // Values always yields the same six names whatever the manifest, so this asks whether any
        // value this class writes is present.
        if (key is not null && key.GetValueNames().Any(n =>
                Values(root, current).ContainsKey(n) || n == Owner))
        {
            // CheckOwned throws IOException unless every present value equals what that release
            // would have written; the first release that passes is taken as the registered one.
            foreach (var release in identified)
            {
                try
                {
                    CheckOwned(key, root, release.Manifest);
                    registered = release;
                    break;
                }
                catch (IOException)
                {
                }
            }
            // Register writes both flags as DWORD 1, so any other type or number, or no matching
            // release, means the entry is not ours and everything is kept.
            if (registered is null || new[] { "NoModify", "NoRepair" }.Any(n =>
                    key.GetValue(n) is { } data && (data is not int number || number != 1)))
                throw new IOException(
                    "L'ancienne entrée ne correspond pas à l'historique vérifié. Elle est conservée.");
        }

        // Executables are removed before the registry values, so a throw here leaves the entry
        // pointing at what remains.
        foreach (var release in identified)
        {
            var executable = Executable(root, release.Manifest.Version);
            if (PayloadRemoval.Exists(executable))
            {
                var directory = Path.GetDirectoryName(executable)!;
                using (ExecutableLease.ProtectDirectory(directory))
                {
                    var receipt = InstallJournal.Read<Receipt>(
                        Path.Combine(directory, "receipt.json"));
                    // The receipt must be schema 1 and name this release's version, manifest
                    // digest and package; otherwise removal stops for all later releases too.
                    if (receipt.SchemaVersion != 1
                        || receipt.Version != release.Manifest.Version
                        || receipt.ManifestHash != InstallJournal.Digest(release.Manifest)
                        || receipt.Package != release.Maintenance)
                        throw new IOException(
                            "La maintenance historique ne correspond pas au catalogue. Elle est conservée.");
                    await PayloadRemoval.RemoveKnownFile(
                        executable,
                        new PayloadFile(
                            "Uninstall.exe",
                            release.Maintenance!.Length,
                            release.Maintenance.SHA256));
                }
            }
        }

        // Runs only when a release matched above, after every executable was handled.
        if (registered is not null)
            Unregister(key!, root, registered.Manifest);
    }

    /// <summary>
    /// For root C:\R and version 2.1 this gives C:\R\maintenance\2.1\Uninstall.exe.
    /// </summary>
    internal static string Executable(string root, string version) =>
        Path.Combine(root, "maintenance", version, "Uninstall.exe");

    internal static void Validate(MaintenancePackage package)
    {
        // Length must be 1 to 536870912 bytes (512 MiB) and the hash exactly 64 hex characters.
        if (package.Length is < 1 or > 536870912L ||
            package.SHA256.Length != 64 ||
            !package.SHA256.All(char.IsAsciiHexDigit))
            throw new IOException("Le programme de maintenance est invalide.");
    }

    public static async Task Prepare(
        string root,
        PayloadManifest manifest,
        string source,
        MaintenancePackage package)
    {
        InstallPayload.RequireOrdinaryUser();
        CandidateInstall.ValidateRelease(manifest);
        Validate(package);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        InstallationLocation.RequirePhysicalPath(root);
        using var rootProtection = ExecutableLease.ProtectDirectory(root);
        var target = Executable(root, manifest.Version);
        var directory = Path.GetDirectoryName(target)!;
        var maintenance = Path.Combine(root, "maintenance");
        Directory.CreateDirectory(maintenance);
        // Each directory is protected once it exists, from root down to the version folder, before
        // anything is written in it.
        using var maintenanceProtection = ExecutableLease.ProtectDirectory(maintenance);
        Directory.CreateDirectory(directory);
        using var protection = ExecutableLease.ProtectDirectory(directory);
        using var input = new ExecutableLease(source);
        // Convert.ToHexString yields uppercase hex and the comparison is ordinal, so
        // package.SHA256 must be uppercase to match.
        if (input.Stream.Length != package.Length ||
            Convert.ToHexString(await SHA256.HashDataAsync(input.Stream)) != package.SHA256)
            throw new IOException("Le programme de maintenance ne correspond pas à cette fabrication.");

        // An existing executable is accepted only if byte length and hash match, so repeating
        // Prepare for the same build succeeds without rewriting it.
        if (File.Exists(target))
        {
            using var existing = new ExecutableLease(target);
            if (existing.Stream.Length != package.Length ||
                Convert.ToHexString(await SHA256.HashDataAsync(existing.Stream)) != package.SHA256)
                throw new IOException("Un autre programme de maintenance existe à cet emplacement. Il a été conservé.");
        }
        else
        {
            // Writing to a unique temporary name in the same directory and then moving means the
            // target name only ever holds a complete file.
            var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            // Hashing read the stream to its end, so it is rewound before copying.
            input.Stream.Position = 0;
            using (var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                await input.Stream.CopyToAsync(output);
                // Flush(true) forces the data to disk before the move makes it visible.
                output.Flush(true);
            }
            File.Move(temporary, target);
        }
        // The receipt is written last; PendingFinalization treats its presence as the start of the
        // maintenance lifecycle.
        InstallJournal.Write(
            Path.Combine(directory, "receipt.json"),
            new Receipt(1, manifest.Version, InstallJournal.Digest(manifest), package));
    }

    public static void Register(
        string root,
        PayloadManifest manifest,
        MaintenancePackage package)
    {
        InstallPayload.RequireOrdinaryUser();
        // CreateSubKey opens the key or creates it empty.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
        Register(key, root, manifest, package);
    }

    internal static void Register(RegistryKey key, string root, PayloadManifest manifest, MaintenancePackage package)
    {
        CandidateInstall.ValidateRelease(manifest);
        Validate(package);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // A non-empty key must already carry our owner; an empty key or one owned by this root may
        // be written.
        if (key.ValueCount > 0 && (key.GetValue(Owner) is not string owned || owned != root))
            throw new IOException("Une autre entrée de désinstallation existe. Elle a été conservée.");
        // Owner is written and flushed before the other values, so a partly written entry still
        // carries the sentinel that CheckOwned and Unregister look for.
        key.SetValue(Owner, root, RegistryValueKind.String);
        key.Flush();
        foreach (var (name, data) in Values(root, manifest))
            key.SetValue(name, data, RegistryValueKind.String);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.Flush();
    }

    /// <summary>
    /// InstallLocation is the per-version machine path when MachinePayloadProtocol is 1, otherwise
    /// the root; UninstallString is the executable path in double quotes.
    /// </summary>
    private static Dictionary<string, string> Values(string root, PayloadManifest manifest) =>
        new(StringComparer.Ordinal)
        {
            ["DisplayName"] = manifest.LaboratoryOnly ? "Frérèche — laboratoire" : "Frérèche",
            ["DisplayVersion"] = manifest.Version,
            ["Publisher"] = "Frérèche",
            ["InstallLocation"] = manifest.MachinePayloadProtocol == 1
                ? InstallationLayout.MachineVersion(manifest.Version)
                : root,
            ["DisplayIcon"] = Path.Combine(
                InstallationLayout.Application(
                    manifest,
                    Path.Combine(root, "versions", manifest.Version)),
                "Sysatia.exe"),
            ["UninstallString"] = "\"" + Executable(root, manifest.Version) + "\""
        };

    /// <summary>
    /// Reads the receipt from the fixed per-user location LocalAppData\Programs\Sysatia and checks
    /// that the container copy has its recorded length and hash.
    /// </summary>
    public static async Task VerifyContainer(PayloadManifest manifest, string container)
    {
        var installDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "Sysatia");
        var receipt = InstallJournal.Read<Receipt>(
            Path.Combine(installDirectory, "maintenance", manifest.Version, "receipt.json"));
        if (receipt.SchemaVersion != 1
            || receipt.Version != manifest.Version
            || receipt.ManifestHash != InstallJournal.Digest(manifest))
            throw new IOException("Le programme de maintenance ne correspond pas à cette installation.");
        Validate(receipt.Package);
        using var lease = new ExecutableLease(container);
        if (lease.Stream.Length != receipt.Package.Length ||
            Convert.ToHexString(await SHA256.HashDataAsync(lease.Stream)) !=
            receipt.Package.SHA256)
            throw new IOException("La copie du programme de maintenance a changé. Elle n'a pas été utilisée.");
    }

    public static async Task FinishRemoval(
        PayloadManifest manifest,
        string temporaryContainer,
        TrustedRelease[]? history = null)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "Sysatia");
        // The key may be null when no entry exists; it is disposed in the finally block even if
        // removal throws.
        var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
        try
        {
            await FinishRemovalAt(root, manifest, temporaryContainer, key, history);
        }
        finally
        {
            key?.Dispose();
        }
    }

    internal static async Task FinishRemovalAt(
        string root,
        PayloadManifest manifest,
        string temporaryContainer,
        RegistryKey? key,
        TrustedRelease[]? history = null)
    {
        InstallPayload.RequireOrdinaryUser();
        CandidateInstall.ValidateRelease(manifest);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        InstallationLocation.RequirePhysicalPath(root);
        using var protection = ExecutableLease.ProtectDirectory(root);
        // FileShare.None holds this file exclusively until the method ends, so a concurrent
        // finalization for the same root fails to open it.
        using var installationLock = new FileStream(
            Path.Combine(root, "installation.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        CandidateRemoval.RequireCompleted(root, manifest, history);
        var executable = Executable(root, manifest.Version);
        var directory = Path.GetDirectoryName(executable)!;
        using var maintenanceProtection = ExecutableLease.ProtectDirectory(directory);
        var receipt = InstallJournal.Read<Receipt>(
            Path.Combine(directory, "receipt.json"));
        if (receipt.SchemaVersion != 1
            || receipt.Version != manifest.Version
            || receipt.ManifestHash != InstallJournal.Digest(manifest))
            throw new IOException(
                "Le programme de maintenance doit être vérifié avant son retrait.");
        Validate(receipt.Package);
        using var source = new ExecutableLease(temporaryContainer);
        if (source.Stream.Length != receipt.Package.Length ||
            Convert.ToHexString(await SHA256.HashDataAsync(source.Stream)) !=
            receipt.Package.SHA256)
            throw new IOException("La copie temporaire de maintenance ne correspond pas à cette installation.");
        // Ownership is checked before any journal or registry change, so a foreign entry aborts
        // with nothing altered.
        if (key is not null)
            CheckOwned(key, root, manifest);
        // FinalizationPending is recorded before unregistering, so PendingFinalization reports
        // true if the process stops anywhere after this point.
        InstallJournal.Write(Path.Combine(directory, "finalization.json"), new
        {
            SchemaVersion = 1,
            Version = manifest.Version,
            ManifestHash = InstallJournal.Digest(manifest),
            Phase = "FinalizationPending"
        });
        if (key is not null)
            Unregister(key, root, manifest);
        try
        {
            await PayloadRemoval.RemoveKnownFile(
                executable,
                new PayloadFile(
                    "Uninstall.exe",
                    receipt.Package.Length,
                    receipt.Package.SHA256));
        }
        catch
        {
            // If the executable could not be removed and the entry is now gone, the entry is
            // rebuilt so the remaining executable stays reachable; the original exception is then
            // rethrown.
            if (key is not null && !key.GetValueNames().Any(name =>
                    Values(root, manifest).ContainsKey(name) || name == Owner))
            {
                // Setting Owner first satisfies Register's guard even if unrelated values remain
                // in the key.
                key.SetValue(Owner, root, RegistryValueKind.String);
                Register(key, root, manifest, receipt.Package);
            }
            throw;
        }
        InstallJournal.Write(Path.Combine(directory, "finalization.json"), new
        {
            SchemaVersion = 1,
            Version = manifest.Version,
            ManifestHash = InstallJournal.Digest(manifest),
            Phase = "Complete"
        });
    }

    /// <summary>
    /// Verifies ownership, deletes every written value with missing ones ignored, and removes Owner
    /// last so an interrupted run still leaves the sentinel.
    /// </summary>
    internal static void Unregister(RegistryKey key, string root, PayloadManifest manifest)
    {
        CheckOwned(key, root, manifest);
        foreach (var name in Values(root, manifest).Keys)
            key.DeleteValue(name, false);
        key.DeleteValue("NoModify", false);
        key.DeleteValue("NoRepair", false);
        key.DeleteValue(Owner, false);
        key.Flush();
    }

    /// <summary>
    /// Absent values are tolerated but present ones must match exactly; for example DisplayVersion
    /// "2.0" against a manifest for "2.1" throws.
    /// </summary>
    private static void CheckOwned(RegistryKey key, string root, PayloadManifest manifest)
    {
        var values = Values(root, manifest);
        // Removing a key with no value must be idempotent.
        if (!key.GetValueNames().Any(name => values.ContainsKey(name) || name == Owner))
            return;
        if (key.GetValue(Owner) is not string owned || owned != root ||
            values.Any(pair => key.GetValue(pair.Key) is { } data &&
                (data is not string actual || actual != pair.Value)))
            throw new IOException("L'entrée de désinstallation a changé. Elle a été conservée.");
    }

    /// <summary>
    /// No receipt means false; an executable still present or a missing finalization.json means
    /// true; otherwise true unless Phase is "Complete" with the given manifest hash.
    /// </summary>
    internal static bool PendingFinalization(string root, string version, string manifestHash)
    {
        var directory = Path.GetDirectoryName(Executable(root, version))!;
        if (!File.Exists(Path.Combine(directory, "receipt.json")))
            return false;
        if (File.Exists(Executable(root, version)))
            return true;
        var finalization = Path.Combine(directory, "finalization.json");
        if (!File.Exists(finalization))
            return true;
        using var lease = new ExecutableLease(finalization);
        // The file is refused above 64 KiB; GetProperty throws if Phase or ManifestHash is
        // missing.
        if (lease.Stream.Length > 65536)
            throw new IOException("Suivi de finalisation invalide.");
        using var document = JsonDocument.Parse(lease.Stream);
        return document.RootElement.GetProperty("Phase").GetString() != "Complete"
            || document.RootElement.GetProperty("ManifestHash").GetString() != manifestHash;
    }

    /// <summary>
    /// Persisted as receipt.json; every reader accepts only SchemaVersion 1.
    /// </summary>
    private sealed record Receipt(int SchemaVersion, string Version, string ManifestHash, MaintenancePackage Package);
}
