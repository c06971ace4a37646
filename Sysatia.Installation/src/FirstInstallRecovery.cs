using System.Security.Cryptography;
using System.Text.Json;

namespace Sysatia.Installation;

/// <summary>
/// Puts the computer back as it was before an interrupted or failed attempt. A first install has
/// nothing to fall back to, so its attempt is removed: identity, tracking file and files, each
/// only as the attempt's own journal and manifest prove them.
/// </summary>
internal static class FirstInstallRecovery
{
    internal static bool IsFirst(InstallJournal journal) => journal.Previous is null;

    /// <summary>
    /// The release the journal's attempt was updating, found by the digest it recorded: the given
    /// previous release or one of the catalogue. A first install has none.
    /// </summary>
    internal static PayloadManifest? Predecessor(InstallJournal journal, PayloadManifest release, PayloadManifest? previous,
        InstallationUpgradeCatalogue? upgrades)
    {
        if (journal.ManifestHash != InstallJournal.Digest(release))
            throw new IOException("Cette tentative interrompue appartient à une autre fabrication. Ses fichiers sont conservés.");
        if (journal.PreviousManifestHash is null) return null;
        return new[] { previous }.Concat(upgrades?.Manifests ?? [])
            .FirstOrDefault(candidate => candidate is not null && InstallJournal.Digest(candidate) == journal.PreviousManifestHash)
            ?? throw new IOException("La version précédente de cette tentative n'est pas connue de cet installateur. Ses fichiers sont conservés.");
    }

    internal static async Task Recover(string root, InstallJournal journal, PayloadManifest release, IInstallationSystem system,
        PayloadManifest? predecessor, bool requireComplete)
    {
        InstallPayload.RequireOrdinaryUser();
        journal.Verify(release, predecessor, root);
        var target = Path.Combine(root, "versions", release.Version);
        var application = InstallationLayout.Application(release, target);
        var current = await system.Inspect();
        if (!IsFirst(journal))
        {
            // An update keeps its predecessor: recovery only confirms that Windows still shows
            // the predecessor or this release, and the next transaction updates from there.
            if (current != journal.Previous && !InstalledPayload.Matches(current, release, application))
                throw new IOException("L'identité Windows a changé depuis la tentative interrompue. Elle est conservée.");
            return;
        }
        if (current is not null)
        {
            if (!InstalledPayload.Matches(current, release, application))
                throw new IOException("Une autre identité Windows est inscrite. Elle est conservée.");
            // A first install that became active is installed, not interrupted.
            if (journal.Phase is "Complete" or "CompleteCleanupPending") return;
            CandidateInstall.EnsureApplicationClosed(application);
            await system.Remove(current);
            if (await system.Inspect() is not null) throw new IOException("Le retrait de l'identité de la tentative n'est pas confirmé.");
        }
        if (journal.Phase is not ("FirstInstallRollbackPending" or "FirstInstallRolledBack"))
        {
            // The metadata files are recorded before anything is removed, so a repeated recovery
            // still knows them by their hashes.
            var metadata = File.Exists(Path.Combine(target, "installation-owner.json")) && journal.Owns(target)
                ? PayloadRemoval.MetadataNames
                    .Where(name => File.Exists(Path.Combine(target, name)))
                    .Select(name => CandidateRemoval.Snapshot(Path.Combine(target, name), name)).ToArray()
                : [];
            journal = (journal with { FirstInstallRollbackMetadata = metadata }).Record(root, "FirstInstallRollbackPending");
        }
        var retained = new List<string>();
        if (!journal.FirstInstallRollbackMachineComplete)
        {
            if (release.MachinePayloadProtocol == 1 && system.HasPayloadClaim(release.Version))
                retained.Add("Fichiers du programme : leur libération par Windows n'est pas confirmée.");
            else journal = (journal with { FirstInstallRollbackMachineComplete = true }).Record(root, journal.Phase);
        }
        // Files are removed only from a folder this very transaction marked as its own.
        if (PayloadRemoval.Exists(target))
        {
            if (journal.FirstInstallRollbackMetadata is not { Length: > 0 } known || !known.Any(f => f.Path == "installation-owner.json"))
                retained.Add($"{release.Version} : dossier sans marque de cette tentative, conservé.");
            else retained.AddRange((await PayloadRemoval.Remove(root, release, known)).Retained.Select(line => $"{release.Version} : {line}"));
        }
        // A first install started without current.json, so a copy naming this release is its own.
        var currentFile = Path.Combine(root, "current.json");
        if (journal.OriginalCurrent is null && File.Exists(currentFile))
        {
            try
            {
                var pointer = Snapshot(currentFile, "current.json", document =>
                    document.GetProperty("Version").GetString() == release.Version &&
                    document.GetProperty("PackageFamilyName").GetString() == release.PackageFamilyName);
                if (pointer is null) retained.Add("current.json : suivi d'une autre version, conservé.");
                else await PayloadRemoval.RemoveKnownFile(currentFile, pointer);
            }
            catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
            { retained.Add(PayloadRemoval.Line("current.json", error)); }
        }
        if (retained.Count == 0) journal.Record(root, "FirstInstallRolledBack");
        else if (requireComplete)
            throw new IOException("La tentative n'a pas pu être entièrement retirée :\n" + string.Join("\n", retained));
    }

    /// <summary>Length and SHA-256 of a small file, or null when its JSON fails the check.</summary>
    private static PayloadFile? Snapshot(string path, string name, Func<JsonElement, bool> accept)
    {
        using var lease = new ExecutableLease(path);
        if (lease.Stream.Length > 1024 * 1024) throw new IOException("Le suivi de la tentative est trop volumineux.");
        using (var document = JsonDocument.Parse(lease.Stream))
            if (!accept(document.RootElement)) return null;
        lease.Stream.Position = 0;
        return new(name, lease.Stream.Length, Convert.ToHexString(SHA256.HashData(lease.Stream)));
    }
}
