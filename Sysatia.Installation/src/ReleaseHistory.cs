/*
 * Loads and checks the list of earlier releases that ships with the current build, then uses it to
 * find, fingerprint and delete what those releases left under an installation root. Read
 * deserializes the list and runs Validate. Capture walks each release's versions and maintenance
 * folders and records sizes and hashes of their metadata files as HistoricalRemoval entries.
 * Remove re-runs Validate and VerifyScope on that scope before deleting anything, and turns each
 * release's removal failure into a warning string. Digest gives an order-independent hash of the
 * history that other code compares against.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

public static class ReleaseHistory
{
    public static TrustedRelease[] Read(Stream input, PayloadManifest current)
    {
        // Unknown JSON properties are rejected and nesting is capped at 12, so a history with
        // extra or deeply nested fields fails instead of being partly read. A literal JSON null
        // deserializes to null and is reported as a missing history.
        var releases = JsonSerializer.Deserialize<TrustedRelease[]>(input, new JsonSerializerOptions { MaxDepth = 12, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
            ?? throw new InvalidDataException("Historique de fabrication absent.");
        Validate(current, releases);
        return releases;
    }

    internal static void Validate(PayloadManifest current, TrustedRelease[] releases)
    {
        // The current manifest is checked first because every historical entry is then compared
        // against its version, publisher and family.
        CandidateInstall.ValidateRelease(current);
        // Versions compare as exact text, while MSI product codes ignore letter case, so two codes
        // differing only in case count as duplicates.
        var versions = new HashSet<string>(StringComparer.Ordinal);
        var msiCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var release in releases)
        {
            // A JSON array can hold null elements, which would otherwise fail later on the
            // Manifest access.
            if (release is null)
            {
                throw new InvalidDataException("Fabrication historique absente.");
            }
            CandidateInstall.ValidateRelease(release.Manifest);
            ReleaseIdentity.RequireSameChannel(current, release.Manifest);
            // Each past release needs a version not seen before and strictly below the current
            // one, for example 1.4.0 passes under a current 1.5.0 but 1.5.0 itself does not.
            // Version.Parse throws on malformed text, which also aborts reading.
            if (!versions.Add(release.Manifest.Version) ||
                Version.Parse(release.Manifest.Version) >= Version.Parse(current.Version) ||
                release.Manifest.Publisher != current.Publisher ||
                release.Manifest.PackageFamilyName != current.PackageFamilyName)
            {
                throw new InvalidDataException("Historique de fabrication incohérent.");
            }
            if (release.Maintenance is not null)
            {
                MaintenanceRegistration.Validate(release.Maintenance);
            }
            if (release.MsiMaintenance is not null)
            {
                MaintenanceMsiPackage.Validate(release.MsiMaintenance);
                // An MSI-maintained release may not also carry the other maintenance kind, must
                // use retirement protocol 1, and must have a product code no other entry uses, so
                // each MSI can be retired on its own.
                if (release.Maintenance is not null ||
                    release.MsiMaintenance.RetirementProtocol != 1 ||
                    !msiCodes.Add(release.MsiMaintenance.Identity.ProductCode))
                {
                    throw new InvalidDataException("L'historique MSI ne permet pas un retrait séparé et non ambigu.");
                }
            }
        }
    }

    /// <summary>
    /// Returns null for an empty history, otherwise the uppercase hex SHA-256 of the releases
    /// serialized in ascending version order. Sorting first makes the hash independent of entry
    /// order in the file. Any change to how TrustedRelease serializes changes this value and breaks
    /// comparison with stored digests.
    /// </summary>
    internal static string? Digest(TrustedRelease[] releases) =>
        releases.Length == 0
            ? null
            : Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                releases.OrderBy(r => Version.Parse(r.Manifest.Version)).ToArray())));

    /// <summary>
    /// Builds the removal scope by looking for root/versions/&lt;version&gt; and, when the release
    /// declares a maintenance package, root/maintenance/&lt;version&gt;. Releases with neither
    /// folder are skipped, so an empty array means nothing historical was found. A failed ownership
    /// or receipt check throws and leaves the files in place.
    /// </summary>
    internal static async Task<HistoricalRemoval[]> Capture(string root, TrustedRelease[] releases)
    {
        var result = new List<HistoricalRemoval>();
        foreach (var release in releases)
        {
            var version = release.Manifest.Version;
            var target = Path.Combine(root, "versions", version);
            var maintenance = Path.Combine(root, "maintenance", version);
            var payload = PayloadRemoval.Exists(target);
            // A maintenance folder counts only when the trusted release declares a maintenance
            // package; for other releases it is ignored here.
            var container = release.Maintenance is not null && PayloadRemoval.Exists(maintenance);
            if (!payload && !container)
            {
                continue;
            }
            var metadata = new List<PayloadFile>();
            var containerMetadata = new List<PayloadFile>();
            if (payload)
            {
                // The lease on the version folder is held for this whole block, covering every
                // snapshot taken from it.
                using var protection = ExecutableLease.ProtectDirectory(target);
                var owner = Path.Combine(target, "installation-owner.json");
                // Only releases flagged as predating the owner file may lack it; their payload
                // files are then checked against the manifest instead and no owner snapshot is
                // recorded. If such a release does have the file, it is checked like any other.
                if (release.LegacyWithoutOwner && !PayloadRemoval.Exists(owner))
                {
                    await InstalledPayload.VerifyFiles(release.Manifest, target, default);
                }
                else
                {
                    metadata.Add(Snapshot(owner, "installation-owner.json", value =>
                    {
                        // The owner file must be schema 1, carry this release's manifest digest
                        // and hold a 32-digit hex transaction id in format N. A missing property
                        // also throws, from GetProperty.
                        if (value.GetProperty("SchemaVersion").GetInt32() != 1 ||
                            value.GetProperty("ManifestHash").GetString() != InstallJournal.Digest(release.Manifest) ||
                            !Guid.TryParseExact(value.GetProperty("TransactionId").GetString(), "N", out _))
                        {
                            throw new IOException("L'appartenance d'une ancienne version doit être vérifiée. Elle est conservée.");
                        }
                    }));
                }
                // These two files are optional and are snapshotted without content checks, only
                // when present.
                foreach (var name in new[] { "payload.json", "machine-result.json" })
                {
                    if (PayloadRemoval.Exists(Path.Combine(target, name)))
                    {
                        metadata.Add(Snapshot(Path.Combine(target, name), name));
                    }
                }
            }
            if (container)
            {
                using var protection = ExecutableLease.ProtectDirectory(maintenance);
                // The receipt must be schema 1, name this version and manifest digest, and its
                // Package must compare equal to the trusted release's maintenance package.
                containerMetadata.Add(Snapshot(Path.Combine(maintenance, "receipt.json"), "receipt.json", value =>
                {
                    if (value.GetProperty("SchemaVersion").GetInt32() != 1 ||
                        value.GetProperty("Version").GetString() != version ||
                        value.GetProperty("ManifestHash").GetString() != InstallJournal.Digest(release.Manifest) ||
                        JsonSerializer.Deserialize<MaintenancePackage>(value.GetProperty("Package")) != release.Maintenance)
                    {
                        throw new IOException("La maintenance d'une ancienne version doit être vérifiée. Elle est conservée.");
                    }
                }));
                // finalization.json is optional and recorded without a content check.
                if (PayloadRemoval.Exists(Path.Combine(maintenance, "finalization.json")))
                {
                    containerMetadata.Add(Snapshot(Path.Combine(maintenance, "finalization.json"), "finalization.json"));
                }
            }
            result.Add(new(version, payload, metadata.ToArray(), container, containerMetadata.ToArray()));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Refuses files over 1048576 bytes, optionally parses the JSON and runs the check, then
    /// rewinds and hashes the same open stream, so the recorded hash covers exactly the content
    /// that was checked.
    /// </summary>
    private static PayloadFile Snapshot(string full, string relative, Action<JsonElement>? verify = null)
    {
        using var protectedFile = new ExecutableLease(full);
        if (protectedFile.Stream.Length > 1048576)
        {
            throw new IOException("Métadonnées historiques trop volumineuses.");
        }
        if (verify is not null)
        {
            using var document = JsonDocument.Parse(protectedFile.Stream);
            verify(document.RootElement);
            protectedFile.Stream.Position = 0;
        }
        return new(relative, protectedFile.Stream.Length, Convert.ToHexString(SHA256.HashData(protectedFile.Stream)));
    }

    /// <summary>
    /// Checks a removal scope against the trusted history. Each version may appear only once, and
    /// each must match a release; Validate has already excluded duplicate release versions, so
    /// SingleOrDefault finds at most one.
    /// </summary>
    internal static void VerifyScope(TrustedRelease[] releases, HistoricalRemoval[] scope)
    {
        if (scope.Select(r => r.Version).Distinct(StringComparer.Ordinal).Count() != scope.Length)
        {
            throw new IOException("Historique de retrait répété.");
        }
        foreach (var item in scope)
        {
            var release = releases.SingleOrDefault(r => r.Manifest.Version == item.Version);
            // Rejects items with neither part present, a maintenance part for a release without a
            // package, metadata for an absent part, a missing owner snapshot unless the release is
            // legacy, and a missing receipt snapshot when maintenance is present.
            if (release is null ||
                (!item.PayloadPresent && !item.MaintenancePresent) ||
                (item.MaintenancePresent && release.Maintenance is null) ||
                (!item.PayloadPresent && item.Metadata.Length != 0) ||
                (!item.MaintenancePresent && item.MaintenanceMetadata.Length != 0) ||
                (item.PayloadPresent && !release.LegacyWithoutOwner &&
                 !item.Metadata.Any(f => f.Path == "installation-owner.json")) ||
                (item.MaintenancePresent &&
                 !item.MaintenanceMetadata.Any(f => f.Path == "receipt.json")))
            {
                throw new IOException("Le périmètre historique de retrait est invalide.");
            }
            CheckMetadata(item.Metadata, new[] { "installation-owner.json", "payload.json", "machine-result.json" });
            CheckMetadata(item.MaintenanceMetadata, new[] { "receipt.json", "finalization.json" });
        }
    }

    /// <summary>
    /// Allows at most one entry per allowed name, only names from the list, lengths from 0 to the
    /// 1048576-byte cap used by Snapshot, and a 64-character hex hash; hex letter case is not
    /// enforced.
    /// </summary>
    private static void CheckMetadata(PayloadFile[] files, string[] allowed)
    {
        if (files.Length > allowed.Length ||
            files.Select(f => f.Path).Distinct(StringComparer.Ordinal).Count() != files.Length ||
            files.Any(f => !allowed.Contains(f.Path, StringComparer.Ordinal) ||
                           f.Length is < 0 or > 1048576 ||
                           f.SHA256.Length != 64 ||
                           !f.SHA256.All(char.IsAsciiHexDigit)))
        {
            throw new IOException("Métadonnées historiques de retrait invalides.");
        }
    }

    /// <summary>
    /// Removes each scoped version's payload through PayloadRemoval.Remove using the captured
    /// metadata, then its maintenance files by known length and hash. Exceptions are caught per
    /// part and returned as warnings prefixed with the version, so one failing release does not
    /// stop the others.
    /// </summary>
    internal static async Task<string[]> Remove(string root, PayloadManifest current, TrustedRelease[] releases, HistoricalRemoval[] scope)
    {
        Validate(current, releases);
        VerifyScope(releases, scope);
        var warnings = new List<string>();
        foreach (var item in scope)
        {
            var release = releases.Single(r => r.Manifest.Version == item.Version);
            if (item.PayloadPresent)
            {
                try
                {
                    var result = await PayloadRemoval.Remove(root, release.Manifest, item.Metadata);
                    warnings.AddRange(result.Retained.Select(w => $"{item.Version} : {w}"));
                }
                catch (Exception ex)
                {
                    warnings.Add($"{item.Version} : {ex.Message}");
                }
            }
            if (item.MaintenancePresent)
            {
                var maintenance = Path.Combine(root, "maintenance", item.Version);
                try
                {
                    if (!PayloadRemoval.Exists(maintenance))
                    {
                        // continue moves to the next scope item; this item's payload part has
                        // already run.
                        continue;
                    }
                    using (ExecutableLease.ProtectDirectory(maintenance))
                    {
                        // Uninstall.exe is matched against the trusted release's length and hash,
                        // not the scope. The non-null assertion holds because VerifyScope rejects
                        // a maintenance part for a release without a package.
                        await PayloadRemoval.RemoveKnownFile(Path.Combine(maintenance, "Uninstall.exe"), new("Uninstall.exe", release.Maintenance!.Length, release.Maintenance.SHA256));
                        foreach (var metadata in item.MaintenanceMetadata)
                        {
                            await PayloadRemoval.RemoveKnownFile(Path.Combine(maintenance, metadata.Path), metadata);
                        }
                    }
                    // Runs after the directory lease has been disposed.
                    PayloadRemoval.RemoveEmptyDirectory(maintenance);
                }
                catch (Exception ex)
                {
                    warnings.Add($"Maintenance {item.Version} : {ex.Message}");
                }
            }
        }
        // Entries under versions or maintenance other than the current version are reported rather
        // than deleted, so leftovers stay visible to the caller.
        foreach (var parent in new[] { "versions", "maintenance" })
        {
            var path = Path.Combine(root, parent);
            if (PayloadRemoval.Exists(path))
            {
                using var protection = ExecutableLease.ProtectDirectory(path);
                foreach (var child in Directory.EnumerateFileSystemEntries(path))
                {
                    if (Path.GetFileName(child) != current.Version)
                    {
                        warnings.Add($"{parent}/{Path.GetFileName(child)} : élément historique conservé.");
                    }
                }
            }
        }
        return warnings.ToArray();
    }
}
