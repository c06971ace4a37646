/*
 * RemovalRecoveryAuthority is an embedded JSON record tying an MSI target and an archive identity
 * to one exact manifest and release history through their digests; once validated it captures a
 * recovery token under an installation root. RetainedBrokerHelpers copies maintenance helper
 * executables from root/maintenance/<version> into a per-transaction cache and then into a broker
 * folder, checking length and SHA-256 at each step, and Cleanup later deletes the cached copies.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

public sealed record RemovalRecoveryAuthority(
    int Protocol,
    string ManifestSHA256,
    string HistorySHA256,
    MaintenanceMsiDescriptor Target,
    MaintenanceMsiIdentity Archive)
{
    public static RemovalRecoveryAuthority Read(Stream embedded, PayloadManifest manifest, TrustedRelease[] history)
    {
        // Unknown properties are rejected and nesting is capped at 8; a literal JSON null is
        // reported as a missing authority.
        var result = JsonSerializer.Deserialize<RemovalRecoveryAuthority>(embedded, new JsonSerializerOptions { MaxDepth = 8, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
            ?? throw new InvalidDataException("L’autorité de reprise est absente.");
        result.Validate(manifest, history);
        return result;
    }

    internal void Validate(PayloadManifest manifest, TrustedRelease[] history)
    {
        // History validation also validates the manifest, so later digest comparisons run on
        // checked data.
        ReleaseHistory.Validate(manifest, history);
        if (Target is null || Archive is null)
        {
            throw new InvalidDataException("Les identités de reprise sont absentes.");
        }
        MaintenanceMsiPackage.Validate(Target);
        MaintenanceMsiCompletion.ValidateIdentity(Archive);
        // Product builds only, with payload protocol 1, and both digests must match exactly; with
        // an empty history Digest returns null, so HistorySHA256 must then be null too. The
        // archive must share the target's version but use product and package codes distinct from
        // the target and from every MSI in the history.
        if (Protocol != 1 ||
            manifest.LaboratoryOnly ||
            manifest.MachinePayloadProtocol != 1 ||
            ManifestSHA256 != InstallJournal.Digest(manifest) ||
            HistorySHA256 != ReleaseHistory.Digest(history) ||
            Target.RetirementProtocol != 1 || Target.ExternalUiProtocol != 1 ||
            Archive.Version != Target.Identity.Version ||
            Archive.ProductCode.Equals(Target.Identity.ProductCode, StringComparison.OrdinalIgnoreCase) ||
            Archive.PackageCode.Equals(Target.Identity.PackageCode, StringComparison.OrdinalIgnoreCase) ||
            history.Any(r => r.MsiMaintenance is { } maintenance &&
                (Archive.ProductCode.Equals(maintenance.Identity.ProductCode, StringComparison.OrdinalIgnoreCase) ||
                 Archive.PackageCode.Equals(maintenance.Identity.PackageCode, StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException("Cette reprise ne correspond pas à la fabrication d’origine.");
        }
    }

    /// <summary>
    /// Revalidates, then holds a lease on root while CandidateRemoval looks for an interrupted
    /// removal of the target identity; a null result throws.
    /// </summary>
    internal RemovalRecoveryToken CaptureAt(string root, PayloadManifest manifest, TrustedRelease[] history)
    {
        Validate(manifest, history);
        using var rootProtection = ExecutableLease.ProtectDirectory(root);
        return CandidateRemoval.CaptureRecoveryAt(root, manifest, history, Target.Identity)
            ?? throw new IOException("Aucune désinstallation de cette version n’est à reprendre.");
    }
}

/// <summary>
/// Helper entry 0 is validated but never copied or cleaned here: Prepare requires index 1 or above
/// and Cleanup skips the first entry.
/// </summary>
internal sealed class RetainedBrokerHelpers
{
    private readonly string root;
    private readonly string cache;
    private readonly string broker;
    private readonly InstallationBrokerHelper[] helpers;

    internal RetainedBrokerHelpers(string root, string transactionId, string broker, IReadOnlyList<InstallationBrokerHelper> helpers)
    {
        // Needs a 32-digit hex transaction id and between 2 and 32 helpers.
        if (!Guid.TryParseExact(transactionId, "N", out _) || helpers.Count is < 2 or > 32)
        {
            throw new InvalidDataException("Réserve de maintenance invalide.");
        }
        this.root = Path.GetFullPath(root);
        this.broker = Path.GetFullPath(broker);
        this.helpers = helpers.ToArray();
        foreach (var helper in helpers)
        {
            if (!Version.TryParse(helper.Version, out var version) || version.Revision < 0 ||
                version.ToString(4) != helper.Version || !BrokerStorage.Hash(helper.SHA256) || helper.Length is < 1 or > 512L * 1024 * 1024)
            {
                throw new InvalidDataException("Identité de maintenance invalide.");
            }
        }
        cache = Path.Combine(this.root, "preparations", transactionId, "helpers");
    }

    /// <summary>
    /// Copies the helper from its maintenance folder into the cache, named by its uppercase hash,
    /// then into the broker folder as helper-&lt;index&gt;.exe, returning the verified lease on the
    /// broker copy. An existing copy at either step is reused if it verifies, so a repeated call
    /// resumes a partial run.
    /// </summary>
    internal async Task<ExecutableLease> Prepare(int index)
    {
        if (index < 1 || index >= helpers.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        var expected = helpers[index];
        var reserved = Path.Combine(cache, expected.SHA256.ToUpperInvariant() + ".exe");
        var source = Path.Combine(root, "maintenance", expected.Version, "Sysatia.Machine.exe");
        // Each level from root down to the cache is created and leased in turn; these leases end
        // before copying starts.
        using (ExecutableLease.ProtectDirectory(root))
        {
            var preparations = Path.Combine(root, "preparations");
            Directory.CreateDirectory(preparations);
            using var preparationsProtection = ExecutableLease.ProtectDirectory(preparations);
            var transaction = Path.GetDirectoryName(cache)!;
            Directory.CreateDirectory(transaction);
            using var transactionProtection = ExecutableLease.ProtectDirectory(transaction);
            Directory.CreateDirectory(cache);
        }
        using var reserve = await CopyVerified(source, reserved, expected);
        return await CopyVerified(reserved, Path.Combine(broker, $"helper-{index}.exe"), expected);
    }

    /// <summary>
    /// BrokerLaunch.Verify checks the hash; the length is checked here, and on mismatch the lease
    /// is disposed before throwing so the file is not left held.
    /// </summary>
    private static async Task<ExecutableLease> Verify(string path, InstallationBrokerHelper expected)
    {
        var result = await BrokerLaunch.Verify(path, expected.SHA256, default);
        if (result.Stream.Length == expected.Length)
        {
            return result;
        }
        result.Dispose();
        throw new InvalidDataException("Taille de maintenance inattendue.");
    }

    /// <summary>
    /// Writes a uniquely named .partial file opened with CreateNew, then moves it into place
    /// without overwrite, so the target appears only with verified content; if the target already
    /// exists at move time, File.Move throws. On failure the partial file is deleted, and a cleanup
    /// error is attached to the original exception's Data rather than replacing it.
    /// </summary>
    private static async Task<ExecutableLease> CopyVerified(string source, string target, InstallationBrokerHelper expected)
    {
        if (PayloadRemoval.Exists(target))
        {
            return await Verify(target, expected);
        }
        if (!PayloadRemoval.Exists(source))
        {
            throw new IOException(
                $"Le composant de maintenance de Frérèche {expected.Version} est absent. Réparez cette installation avec son installateur d’origine, puis relancez la mise à jour. L’installation existante est conservée.");
        }
        using var input = await Verify(source, expected);
        using var protection = ExecutableLease.ProtectDirectory(Path.GetDirectoryName(target)!);
        var partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        var created = false;
        var published = false;
        try
        {
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 131072))
            {
                created = true;
                input.Stream.Position = 0;
                await input.Stream.CopyToAsync(output);
                // Forces the bytes to disk and rewinds so the hash is taken over what was actually
                // written.
                output.Flush(true);
                output.Position = 0;
                if (output.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(
                        await SHA256.HashDataAsync(output), Convert.FromHexString(expected.SHA256)))
                {
                    throw new InvalidDataException("La copie de maintenance ne correspond pas à sa version.");
                }
            }
            File.Move(partial, target, overwrite: false);
            published = true;
            return await Verify(target, expected);
        }
        catch (Exception ex)
        {
            if (created && !published)
            {
                try { File.Delete(partial); }
                catch (Exception cleanup) { ex.Data["RetainedHelperCleanupError"] = cleanup.Message; }
            }
            throw;
        }
    }

    /// <summary>
    /// Does nothing if the cache was never created. Otherwise it deletes each cached helper except
    /// the first by expected name, length and hash, then the folder if empty; broker copies are
    /// left alone.
    /// </summary>
    internal async Task Cleanup()
    {
        if (!PayloadRemoval.Exists(cache))
        {
            return;
        }
        using (ExecutableLease.ProtectDirectory(cache))
        {
            foreach (var helper in helpers.Skip(1))
            {
                var name = helper.SHA256.ToUpperInvariant() + ".exe";
                await PayloadRemoval.RemoveKnownFile(Path.Combine(cache, name), new(name, helper.Length, helper.SHA256));
            }
        }
        PayloadRemoval.RemoveEmptyDirectory(cache);
    }
}
