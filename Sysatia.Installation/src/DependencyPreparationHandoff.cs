namespace Sysatia.Installation;

/// <summary>
/// A first install interrupted after it only prepared shared dependencies (the Dokany upgrade the
/// user allowed, then perhaps a restart) is handed over to a newer build instead of being undone:
/// its choices carry over and nothing of the application may have been started.
/// </summary>
internal static class DependencyPreparationHandoff
{
    internal static bool CanConsider(InstallJournal journal) =>
        FirstInstallRecovery.IsFirst(journal) &&
        journal.Options?.DokanyUpgradeRequest is not null &&
        journal.Phase is "DokanyUpgradeAttempted" or "DokanyUpgradePrepared" or "RestartRequired";

    /// <summary>
    /// Refuses the handoff when any trace of the interrupted release's application exists: a
    /// Windows identity, its files here or under Program Files, its network preparation or
    /// shared-files claim, or an earlier release's maintenance.
    /// </summary>
    internal static async Task RequireUnstartedApplication(string root, InstallJournal journal, PayloadManifest release,
        PayloadManifest? predecessor, IInstallationSystem system, TrustedRelease[] history)
    {
        if (!CanConsider(journal)) throw new IOException("Cette tentative interrompue ne peut pas être reprise par cette fabrication. Elle est conservée.");
        journal.Verify(release, predecessor, root);
        var account = InstallationResumePlatform.User();
        if (await system.Inspect() is not null ||
            PayloadRemoval.Exists(Path.Combine(root, "versions", release.Version)) ||
            release.MachinePayloadProtocol == 1 && (PayloadRemoval.Exists(InstallationLayout.MachineVersion(release.Version)) || system.HasPayloadClaim(release.Version)) ||
            AccountNetworkEndpoint.HasPreparation(account, release.Version) ||
            history.Any(r => r.MsiMaintenance is { } msi && (!MaintenanceMsiCompletion.IsRemoved(msi.Identity) ||
                WindowsMaintenanceMsiState.Instance.HasExternalApplicationEntry(msi.Identity))))
            throw new IOException("La tentative interrompue a déjà commencé l'installation de l'application. Terminez-la avec sa propre fabrication ; ses fichiers sont conservés.");
    }

    /// <summary>
    /// The choices an interrupted attempt recorded, when this build may resume it or take it over;
    /// null when there is none, so the current registrations decide.
    /// </summary>
    internal static InstallationOptions? ReadOptions(string root, PayloadManifest manifest, PayloadManifest? previous,
        InstallationUpgradeCatalogue? upgrades)
    {
        var journal = InstallJournal.Pending(root);
        if (journal is null || journal.Phase == "Complete") return null;
        if (journal.ManifestHash == InstallJournal.Digest(manifest)) return journal.Options;
        // Another build's attempt is taken over only when this build knows that build.
        var known = new[] { previous }.Concat(upgrades?.Manifests ?? [])
            .Any(candidate => candidate is not null && InstallJournal.Digest(candidate) == journal.ManifestHash);
        return known && CanConsider(journal) ? journal.Options : null;
    }
}
