/*
 * Checks and removes the per-user Uninstall registry entry for the maintenance UI. KeyPath names
 * the key under the current user from the validated product code. RemoveResidual validates the
 * descriptor and manifest, and acts only for external UI protocol 1. It then calls
 * RemoveResidualAt, which takes the parent key, the removal probe and the deleter as parameters.
 * RemoveResidualAt deletes only after Windows reports the MSI removed, the entry passes Require
 * and it holds exactly the expected values and no subkeys. Require compares each value's content
 * and registry kind with the manifest, identity and installation root.
 */
using Microsoft.Win32;

namespace Sysatia.Installation;

internal static class MaintenanceMsiApplicationEntry
{
    internal const string LaboratoryDisplayName = "Sysatia - laboratoire";

    /// <summary>
    /// A laboratory-only manifest gets the laboratory name; every other manifest gets the product
    /// name.
    /// </summary>
    internal static string DisplayName(PayloadManifest manifest) => manifest.LaboratoryOnly
        ? LaboratoryDisplayName
        : "Frérèche";

    /// <summary>
    /// Only the key's presence is checked here, not its contents.
    /// </summary>
    internal static bool Exists(MaintenanceMsiIdentity identity)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath(identity), writable: false);
        return key is not null;
    }

    internal static void RemoveResidual(string root, PayloadManifest manifest, MaintenanceMsiDescriptor descriptor)
    {
        MaintenanceMsiPackage.Validate(descriptor);
        CandidateInstall.ValidateRelease(manifest);
        if (descriptor.ExternalUiProtocol != 1) return;
        RemoveResidualAt(
            Registry.CurrentUser,
            KeyPath(descriptor.Identity),
            root,
            manifest,
            descriptor.Identity,
            DisplayName(manifest),
            () => MaintenanceMsiCompletion.IsRemoved(descriptor.Identity));
    }

    /// <summary>
    /// By default, delete removes the subkey and ignores a missing one. msiRemoved is consulted
    /// before reading, before deleting and after deleting.
    /// </summary>
    internal static void RemoveResidualAt(RegistryKey parent, string path, string root, PayloadManifest manifest,
        MaintenanceMsiIdentity identity, string displayName, Func<bool> msiRemoved,
        Action<RegistryKey, string>? delete = null)
    {
        MaintenanceMsiCompletion.ValidateIdentity(identity);
        CandidateInstall.ValidateRelease(manifest);
        try
        {
            if (!msiRemoved()) throw new IOException("Windows n'a pas encore terminé le retrait de maintenance.");
            using (RegistryKey? key = parent.OpenSubKey(path, writable: false))
            {
                // A missing key counts as already cleaned, so the method returns without deleting
                // or verifying.
                if (key is null) return;
                Require(key, root, manifest, identity, displayName);
                // This is the exact value set of a clean entry; DisplayIcon is allowed only when
                // already present.
                string[] allowed = [
                    "DisplayName", "DisplayVersion", "Publisher", "UninstallString",
                    "Sysatia.InstallationRoot", "Sysatia.ProductCode", "Sysatia.PackageCode",
                    "NoModify", "NoRepair"
                ];
                if (key.GetValueNames().Contains("DisplayIcon", StringComparer.Ordinal))
                {
                    allowed = [.. allowed, "DisplayIcon"];
                }
                // Both name lists are sorted ordinally, so registry order does not matter. Any
                // extra or missing value, or any subkey, keeps the entry.
                if (key.SubKeyCount != 0 || !key.GetValueNames().Order(StringComparer.Ordinal)
                        .SequenceEqual(allowed.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                    throw new IOException("L'entrée de désinstallation contient des éléments supplémentaires. Elle est conservée pour vérification.");
                // This is checked again because a Windows Installer operation may have started
                // while the entry was being inspected.
                if (!msiRemoved()) throw new IOException("Une opération Windows a commencé ; le nettoyage reste à terminer.");
            }
            (delete ?? ((key, name) => key.DeleteSubKey(name, throwOnMissingSubKey: false)))(parent, path);
            using RegistryKey? verification = parent.OpenSubKey(path, writable: false);
            // After deletion, the key must be gone and the MSI must still report removed.
            if (verification is not null || !msiRemoved())
                throw new IOException("L'entrée Windows de Frérèche reste à vérifier ; le nettoyage n'est pas terminé.");
        }
        catch (Exception cause) when (cause is UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new IOException(
                "Windows refuse le retrait de l'entrée de désinstallation. Le nettoyage reste à terminer ; vos documents sont conservés.",
                cause);
        }
    }

    internal static string KeyPath(MaintenanceMsiIdentity identity)
    {
        MaintenanceMsiCompletion.ValidateIdentity(identity);
        // ValidateIdentity already requires the braced form, so this only normalises case; for
        // example, a lowercase braced GUID becomes uppercase.
        return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Sysatia.Desktop.MaintenanceUi." +
               Guid.Parse(identity.ProductCode).ToString("B").ToUpperInvariant();
    }

    /// <summary>
    /// Throws unless the entry matches the manifest and identity exactly; with repair set, a
    /// missing entry or missing non-Sysatia values are tolerated, but present values must still
    /// match.
    /// </summary>
    internal static void Require(RegistryKey entry, string root, PayloadManifest manifest,
        MaintenanceMsiIdentity identity, string displayName, bool repair = false)
    {
        ReleaseIdentity.Validate(manifest);
        if (!manifest.LaboratoryOnly && displayName != "Frérèche")
            throw new IOException("Le nom de maintenance ne correspond pas au produit Frérèche.");
        // The root is normalised, so "C:\App\" and "C:\App" compare equal. The stored root is
        // expected with exactly one trailing separator.
        root = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(root));
        if (entry is null)
        {
            // In repair mode, a missing entry is accepted after the manifest and name checks.
            if (repair) return;
            throw new IOException("L'entrée de désinstallation Frérèche manque. Relancez son installateur pour la restaurer.");
        }
        string expectedUninstall = System.IO.Path.Combine(root, "maintenance", manifest.Version, "Uninstall.exe");
        // Raw, unexpanded data is read. An icon, if present, must be a plain string value equal to
        // the quoted uninstaller path followed by ",0".
        object? expectedIcon = entry.GetValue("DisplayIcon", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (expectedIcon is not null && (expectedIcon is not string icon
                || entry.GetValueKind("DisplayIcon") != RegistryValueKind.String
                || !string.Equals(icon, $"\"{expectedUninstall}\",0", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("L’icône de désinstallation a changé. L’entrée est conservée pour vérification.");
        Dictionary<string, string> values = new(StringComparer.Ordinal)
        {
            ["DisplayName"] = displayName,
            ["DisplayVersion"] = identity.Version,
            ["Publisher"] = manifest.LaboratoryOnly ? "Sysatia" : "Frérèche",
            ["UninstallString"] = $"\"{expectedUninstall}\"",
            ["Sysatia.InstallationRoot"] = root + System.IO.Path.DirectorySeparatorChar,
            ["Sysatia.ProductCode"] = identity.ProductCode,
            ["Sysatia.PackageCode"] = identity.PackageCode
        };
        foreach (KeyValuePair<string, string> expected in values)
        {
            object? actual = entry.GetValue(expected.Key, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // In repair mode, missing standard values are skipped, but Sysatia.* values must
            // always be present.
            if (actual is null && repair && !expected.Key.StartsWith("Sysatia.", StringComparison.Ordinal)) continue;
            // Display fields are compared case-sensitively; paths and GUIDs case-insensitively.
            StringComparison comparison = expected.Key is "DisplayName" or "DisplayVersion" or "Publisher"
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (actual is not string value || entry.GetValueKind(expected.Key) != RegistryValueKind.String
                || !string.Equals(value, expected.Value, comparison))
                throw new IOException("L'entrée de désinstallation a changé. Elle est conservée : " + expected.Key);
        }
        foreach (string required in new[] { "NoModify", "NoRepair" })
        {
            // The value must be a DWORD equal to 1. Repair tolerates its absence, but not a wrong
            // value.
            if (entry.GetValue(required) is int value && value == 1 && entry.GetValueKind(required) == RegistryValueKind.DWord) continue;
            if (repair && entry.GetValue(required) is null) continue;
            throw new IOException("L'entrée de désinstallation n'a pas les options attendues : " + required);
        }
        // Any value under these names, whatever its data, blocks verification.
        foreach (string forbidden in new[] { "WindowsInstaller", "SystemComponent", "NoRemove" })
        {
            if (entry.GetValue(forbidden) is not null)
                throw new IOException("Une option étrangère empêche de vérifier l'entrée de désinstallation : " + forbidden);
        }
    }
}
