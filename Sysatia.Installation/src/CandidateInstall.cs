/*
 * Installs a new release beside older ones under versions/<Version> in the per-user Programs
 * folder and switches the registered Windows package identity to it. The previous identity stays
 * in place as the rollback until the new registration is confirmed. Install builds the Windows
 * system adapter, routing it through a broker session when a broker is supplied, and delegates to
 * InstallAt. InstallAt validates everything, takes an exclusive lock file, and resumes or discards
 * an interrupted journal. It then extracts and verifies files, runs the machine helper steps,
 * registers the identity and writes current.json. Each step records a journal phase so a crash can
 * be resumed; a failure before the commit undoes exactly the steps that were reached.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Sysatia.Installation;

/// <summary>
/// Remplace la version active par une fabrication immuable. Le point atomique
/// est l'enregistrement de la nouvelle identité Windows. Une panne avant ce
/// point restaure l'identité précédente.
/// </summary>
public static class CandidateInstall
{
    /// <summary>
    /// Used only by CheckCommandActivation, which initializes COM on the calling thread, creates
    /// one instance and releases it.
    /// </summary>
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint mode);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();
    [DllImport("ole32.dll")] private static extern int CoCreateInstance(
        ref Guid clsid, nint outer, uint context, ref Guid iid, out nint instance);

    /// <summary>
    /// Public entry point. When a broker is given, machine operations and optional dependency
    /// removals go through a broker session, and previous helpers are resolved by
    /// broker.ResolveHelper. Without a broker, a default WindowsInstallationSystem is used and no
    /// helper resolver is passed.
    /// </summary>
    public static Task<InstallOutcome> Install(
        PayloadManifest manifest,
        Stream archive,
        string helper,
        bool laboratoryConsent,
        IProgress<string> progress,
        PayloadManifest? previous = null,
        string? previousHelper = null,
        MaintenancePackage? maintenance = null,
        string? maintenanceSource = null,
        MaintenanceMsiDescriptor? msiMaintenance = null,
        string? msiSource = null,
        TrustedRelease[]? history = null,
        InstallationOptions? options = null,
        InstallationBrokerPackage? broker = null,
        InstallationUpgradeCatalogue? upgrades = null)
    {
        // A catalogue without a broker is refused here because InstallAt would then receive no
        // upgradeHelper and reject the call anyway.
        if (upgrades is not null && broker is null)
            throw new InvalidDataException("Cette mise à jour nécessite son lanceur vérifié.");
        // Releases are checked by the broker before any session or file exists; a null history is
        // passed as an empty array.
        broker?.RequireReleases(manifest, previous, history ?? [], upgrades);
        InstallationBrokerSession? brokerSession = broker is null ? null : new(broker);
        WindowsInstallationSystem system = brokerSession is null
            ? new()
            : new(new InstallationMachineRunner(brokerSession.Run), null,
                new InstallationOptionalRemovalRunner(brokerSession.UpgradeDependency));
        // The installation root is fixed to LocalApplicationData\Programs\Sysatia; InstallAt
        // receives it as a parameter so it can also run against another root and system.
        string root = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia");
        return InstallAt(
            manifest, archive, helper, laboratoryConsent, progress,
            previous, previousHelper, root, system, maintenance, maintenanceSource,
            msiMaintenance, msiSource, history, options, brokerSession,
            upgrades, broker is null ? null : new Func<PayloadManifest, string>(broker.ResolveHelper));
    }

    /// <summary>
    /// Runs the full transaction and returns the path of the installed Sysatia.exe plus any
    /// warning. Everything before the try block is pure validation and touches no files.
    /// </summary>
    internal static async Task<InstallOutcome> InstallAt(
        PayloadManifest manifest,
        Stream archive,
        string helper,
        bool laboratoryConsent,
        IProgress<string> progress,
        PayloadManifest? previous,
        string? previousHelper,
        string root,
        IInstallationSystem system,
        MaintenancePackage? maintenance = null,
        string? maintenanceSource = null,
        MaintenanceMsiDescriptor? msiMaintenance = null,
        string? msiSource = null,
        TrustedRelease[]? history = null,
        InstallationOptions? options = null,
        InstallationBrokerSession? brokerSession = null,
        InstallationUpgradeCatalogue? upgrades = null,
        Func<PayloadManifest, string>? upgradeHelper = null)
    {
        // The caller-level checks run first, so a rejected call leaves the disk untouched.
        InstallPayload.RequireOrdinaryUser();
        ValidateRelease(manifest);
        // A Dokany upgrade request is validated here and again at 179 when it comes back from a
        // resumed journal.
        string? dokanyRequest = options?.DokanyUpgradeRequest;
        if (dokanyRequest is not null) MachineClient.RequireDokanyRequest(dokanyRequest);
        upgrades?.RequireCurrent(manifest);
        // With a catalogue, the previous helper must be derivable from the resolved previous
        // release, so the resolver is mandatory.
        if (upgrades is not null && upgradeHelper is null)
            throw new InvalidDataException("Les auxiliaires de mise à jour doivent être liés au catalogue.");
        // Defaults to empty so Validate and the Any check below never see null.
        history ??= [];
        ReleaseHistory.Validate(manifest, history);
        // If any trusted release in the history carried MSI maintenance, this install must supply
        // one as well.
        if (msiMaintenance is null && history.Any(r => r.MsiMaintenance is not null))
            throw new InvalidDataException("Cette mise à jour nécessite une maintenance MSI vérifiée.");
        if (maintenance is not null)
        {
            MaintenanceRegistration.Validate(maintenance);
            // Package-based maintenance is useless without its source, so null and empty are
            // rejected together.
            ArgumentException.ThrowIfNullOrEmpty(maintenanceSource);
        }
        // At most one maintenance kind per release.
        if (msiMaintenance is not null && maintenance is not null)
            throw new InvalidDataException("Deux programmes de maintenance ne peuvent pas être installés pour cette version.");
        // Both null or both set; for example, a descriptor without its source file throws here.
        if ((msiMaintenance is null) != (msiSource is null))
            throw new InvalidDataException("Le paquet de maintenance et son identité doivent être fournis ensemble.");
        // Verified before the try, and disposed in the outer finally whatever happens afterwards.
        MaintenanceMsiPackage? verifiedMsi = msiMaintenance is null
            ? null : MaintenanceMsiPackage.Verify(msiSource!, msiMaintenance);
        try
        {
        // A rollback release must be on the same channel, strictly older and have a helper.
        // Example: previous 2.1 with manifest 2.1 is rejected because 2.1 >= 2.1.
        if (previous is not null)
        {
            ValidateRelease(previous);
            ReleaseIdentity.RequireSameChannel(manifest, previous);
            if (Version.Parse(previous.Version) >= Version.Parse(manifest.Version) ||
                previousHelper is null)
                throw new InvalidDataException("La version de retour arrière n'est pas valide.");
        }
        // Consent is required in both cases; only the message depends on LaboratoryOnly.
        if (!laboratoryConsent) throw new InvalidOperationException(manifest.LaboratoryOnly
            ? "L'accord pour le laboratoire est nécessaire."
            : "L'accord pour le certificat de confiance Frérèche est nécessaire.");
        // Normalized to a full path without a trailing separator, so versions, preparations and
        // current.json are always derived from the same string.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (verifiedMsi is not null) verifiedMsi.CatalogueFor(root, manifest);
        Directory.CreateDirectory(root);
        // After this check, installation.lock is opened with FileShare.None, so a second installer
        // on the same root fails at open. It stays locked until the try block ends, including the
        // broker execution.
        InstallationLocation.RequirePhysicalPath(root);
        using FileStream installationLock = new(Path.Combine(root, "installation.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // Set only by CleanupAndComplete when no post-activation task is pending; it gates the
        // broker's retained cleanup at 631.
        bool complete = false;
        // Captures previous by reference, so calls made after 185 see the previous release
        // resolved from the catalogue.
        PayloadManifest? UpgradeRecoveryPredecessor(InstallJournal transaction, PayloadManifest release) =>
            FirstInstallRecovery.Predecessor(transaction, release, previous, upgrades);
        // The whole transaction; run directly, or inside brokerSession.Execute at 630.
        async Task<InstallOutcome> UpdateInstall()
        {
        CandidateRemoval.EnsureInstallAllowed(root);
        if (verifiedMsi is not null) system.EnsureMaintenanceIdle();
        // versions and preparations stay protected by leases for the whole transaction.
        string versions = Path.Combine(root, "versions"); Directory.CreateDirectory(versions);
        using IDisposable _ = ExecutableLease.ProtectDirectory(versions);
        string preparationsRoot = Path.Combine(root, "preparations");
        Directory.CreateDirectory(preparationsRoot);
        using IDisposable ownedPreparations = ExecutableLease.ProtectDirectory(preparationsRoot);
        // The new build lives in versions/<Version>; its identity.msix is registered from there,
        // and current.json at the root records the release that is visible to the user.
        string target = Path.Combine(versions, manifest.Version);
        string app = InstallationLayout.Application(manifest, target);
        string identity = Path.Combine(target, "identity.msix");
        string currentFile = Path.Combine(root, "current.json");
        // A journal left by an earlier run, if any.
        InstallJournal? recovered = InstallJournal.Pending(root);
        InstallJournal? dependencyHandoff = null;
        PayloadManifest? dependencyHandoffRelease = null;
        PayloadManifest? dependencyHandoffPredecessor = null;
        if (recovered is not null)
        {
            // The controller recorded in the journal, identified by pid and start time, must no
            // longer be active before its journal is touched.
            system.EnsureRecoveryIdle(recovered.ControllerPid, recovered.ControllerStartedUtc);
            // A finished journal for another build is ignored and a new one is created below.
            if (recovered.ManifestHash != InstallJournal.Digest(manifest) && recovered.Phase == "Complete")
                recovered = null;
            else if (recovered.ManifestHash != InstallJournal.Digest(manifest) || recovered.Version != manifest.Version)
            {
                PayloadManifest interrupted = upgrades is null
                    ? previous is not null && previous.Version == recovered.Version &&
                        InstallJournal.Digest(previous) == recovered.ManifestHash
                        ? previous
                        : throw new IOException(
                            "Cette tentative interrompue ne correspond à aucune fabrication connue de cet installateur. Ses fichiers sont conservés.")
                    : upgrades.ResolveInterrupted(recovered.Version, recovered.ManifestHash);
                // A dependency-preparation handoff keeps the interrupted attempt's options and is
                // re-checked and retired at 423. Any other interrupted attempt is fully recovered
                // now.
                if (DependencyPreparationHandoff.CanConsider(recovered))
                {
                    dependencyHandoffPredecessor = UpgradeRecoveryPredecessor(recovered, interrupted);
                    await DependencyPreparationHandoff.RequireUnstartedApplication(
                        root, recovered, interrupted, dependencyHandoffPredecessor, system, history);
                    options = recovered.WithOptions(options).Options;
                    dependencyHandoff = recovered;
                    dependencyHandoffRelease = interrupted;
                }
                else
                {
                    await FirstInstallRecovery.Recover(
                        root, recovered, interrupted, system,
                        UpgradeRecoveryPredecessor(recovered, interrupted), requireComplete: false);
                }
                // Cleared so a fresh journal is created for this manifest.
                recovered = null;
            }
            else if (recovered.Phase is "FirstInstallRollbackPending" or "FirstInstallRolledBack")
            {
                await FirstInstallRecovery.Recover(
                    root, recovered, manifest, system,
                    UpgradeRecoveryPredecessor(recovered, manifest), requireComplete: false);
                recovered = null;
            }
        }
        // The resumed journal's options are merged with the options passed in; the Dokany request
        // they carry is validated again.
        recovered = recovered?.WithOptions(options);
        string? recoveredDokany = recovered?.Options?.DokanyUpgradeRequest;
        if (recoveredDokany is not null) MachineClient.RequireDokanyRequest(recoveredDokany);
        PackageRegistration? observed = await system.Inspect();
        // Tracks the current stage for diagnostics; Phase updates it, and the failure handler
        // reports against it.
        string? diagnosticOperation = "install-preflight";
        // On resume, the baseline is the identity recorded before the first attempt, not a
        // registration that attempt may have made itself.
        PackageRegistration? original = recovered is null ? observed : recovered.Previous;
        // With a catalogue, previous and its helper are derived from the installed identity and
        // override the arguments.
        if (upgrades is not null && original is not null)
        {
            previous = upgrades.Resolve(original, root);
            previousHelper = upgradeHelper!(previous); ArgumentException.ThrowIfNullOrEmpty(previousHelper);
        }
        recovered?.Verify(manifest, previous, root);
        // The exact bytes of current.json before the transaction; rollback writes them back or
        // deletes the file if there were none.
        byte[]? originalCurrent = recovered is null ? ReadCurrent(currentFile) : recovered.OriginalCurrent;
        // An installed identity requires a known previous release to locate its version folder.
        string? previousTarget = original is null ? null : Path.Combine(versions,
            previous?.Version ?? throw new IOException("La version précédente doit être fournie."));
        string? previousApp = previousTarget is null ? null : InstallationLayout.Application(previous!, previousTarget);
        // A new journal carries the current options; a resumed one keeps its merged options.
        InstallJournal journal = recovered ?? InstallJournal.Create(manifest, previous, original, originalCurrent) with { Options = options };
        if (dependencyHandoff is not null)
            journal = journal with { DependencyPreparationFrom = new(
                dependencyHandoff.Id, dependencyHandoff.Version, dependencyHandoff.ManifestHash) };
        journal.Verify(manifest, previous, root);
        InstallationDiagnostics.Versions(original is null ? null : previous?.Version, manifest.Version);
        // Ties the broker session to this root and journal id before any machine step.
        brokerSession?.BindTransaction(root, journal.Id);
        // Writes a JSON record into the target folder, using preparations/<journal id> as owner
        // directory, protected by a lease during the write.
        void Preserve<T>(string name, T value)
        {
            string owner = Path.Combine(preparationsRoot, journal.Id);
            Directory.CreateDirectory(owner);
            using IDisposable _ = ExecutableLease.ProtectDirectory(owner);
            InstallJournal.Write(Path.Combine(target, name), value, owner);
        }
        // Each call stores the journal returned by Record, so later phases build on it. Complete
        // also marks previous cleanup as done, and an empty operation name keeps the current
        // diagnostic stage.
        void Phase(string phase, string? error = null)
        {
            if (phase == "Complete") journal = journal with { PreviousCleanupComplete = true };
            journal = journal.Record(root, phase, error);
            string diagnostic = InstallationDiagnostics.Operation(phase, false);
            if (diagnostic.Length != 0) diagnosticOperation = diagnostic;
            InstallationDiagnostics.Phase(phase, false);
        }
        // Runs the helper against the release's hash and checks that the result belongs to this
        // release and operation. Exit code 3010 records restart-required, sets RestartRequired and
        // throws, which bypasses rollback at 541.
        async Task Machine(string executable, PayloadManifest release, MachineOperation operation)
        {
            MachineResult result = await system.Machine(executable, release.MachineSHA256, operation);
            MachineClient.RequirePayloadTransaction(result, release.Version, operation);
            if (result.ExitCode == 3010) { InstallationDiagnostics.Record(
                diagnosticOperation, "restart-required", exitCode: result.ExitCode, owner: "machine-helper"); Phase("RestartRequired"); throw new InstallationRestartRequiredException(); }
        }
        // current.json uses schema 1 with version, family and laboratory flag; 364 reads these two
        // fields to recognise a visible release on resume.
        void SaveCurrent() => Save(currentFile, new
        {
            SchemaVersion = 1,
            manifest.Version,
            manifest.PackageFamilyName,
            manifest.LaboratoryOnly,
        });
        // Post-activation work. Each failure adds a line to the warning and marks maintenance
        // pending but never undoes activation; cleanup is true only when the predecessor still
        // needs retiring.
        async Task<InstallOutcome> CleanupAndComplete(bool cleanup)
        {
            string? warning = null;
            bool maintenancePending = false;
            // Un ancien pilote sert aussi à rollback : il ne doit jamais
            // disparaître avant l'enregistrement confirmé de cette fabrication.
            // Une panne ici conserve le journal pour relancer cet identifiant.
            if (original is not null && cleanup && previous!.MachinePayloadProtocol == 1)
            {
                Phase("PreviousPayloadReleaseAttempted");
                await Machine(previousHelper!, previous, MachineOperation.ReleasePayload);
            }
            // The journal records that the application is live before any optional step runs.
            Phase("CompleteCleanupPending", "L'application est active ; son raccourci Démarrer reste à confirmer.");
            try { await system.EnsureStartMenu(
                root, Path.Combine(app, "Sysatia.exe"),
                previousApp is null ? null : Path.Combine(previousApp, "Sysatia.exe")); }
            catch (Exception startMenuFailure)
            {
                InstallationDiagnostics.Failure("install-cleanup", startMenuFailure);
                maintenancePending = true;
                warning = "Frérèche est installé, mais son raccourci Démarrer reste à préparer. " + startMenuFailure.Message;
            }
            // Order is install MSI, retire older MSI entries, release historical payloads, retire
            // legacy maintenance; the first failure skips the rest and yields one warning.
            if (verifiedMsi is not null)
            {
                Phase("CompleteCleanupPending", "L'application est active ; sa maintenance Windows reste à confirmer.");
                try
                {
                    await system.InstallMaintenanceMsi(root, manifest, verifiedMsi);
                    await system.RetireMsiHistory(
                        root, manifest, verifiedMsi.Descriptor.Identity, history);
                    await system.ReleaseHistoricalPayloads(root, history);
                    await system.RetireLegacyMaintenance(
                        root, manifest, verifiedMsi.Descriptor.Identity, history);
                }
                catch (Exception msiMaintenanceFailure)
                {
                    InstallationDiagnostics.Failure("install-maintenance", msiMaintenanceFailure);
                    maintenancePending = true;
                    warning = (warning is null ? "" : warning + "\n") +
                        "Frérèche est installé, mais son entrée dans les applications Windows reste à préparer. " +
                        msiMaintenanceFailure.Message;
                }
            }
            // Package-based maintenance is prepared again here; it was first prepared at 491 when
            // that path ran.
            if (maintenance is not null)
            {
                try
                {
                    await MaintenanceRegistration.Prepare(root, manifest, maintenanceSource!, maintenance);
                    system.RegisterMaintenance(root, manifest, maintenance);
                }
                catch (Exception maintenanceFailure)
                {
                    InstallationDiagnostics.Failure("install-maintenance", maintenanceFailure);
                    maintenancePending = true;
                    warning = (warning is null ? "" : warning + "\n") +
                        "Frérèche est installé, mais son entrée dans les applications Windows reste à préparer. " +
                        maintenanceFailure.Message;
                }
            }
            // A returned warning from the retarget is reported but does not mark maintenance as
            // pending.
            if (original is not null && cleanup)
            {
                try
                {
                    string? startupWarning = system.RetargetStartup(
                        Path.Combine(previousApp!, "Sysatia.exe"),
                        Path.Combine(app, "Sysatia.exe"));
                    if (startupWarning is not null)
                        warning = warning is null ? startupWarning : warning + "\n" + startupWarning;
                }
                catch (Exception startupFailure)
                {
                    maintenancePending = true;
                    warning = (warning is null ? "" : warning + "\n") +
                        "Frérèche est installé, mais son démarrage automatique reste à mettre à jour. " +
                        startupFailure.Message;
                }
            }
            // Applies the journal's options, which come from the resumed attempt when one exists.
            try
            {
                Phase("CompleteCleanupPending", "Application des choix Bureau, démarrage Windows et apparence.");
                string? optionsWarning = await system.ApplyOptions(
                    root, Path.Combine(app, "Sysatia.exe"),
                    previousApp is null ? null : Path.Combine(previousApp, "Sysatia.exe"),
                    journal.Options);
                if (optionsWarning is not null)
                    warning = (warning is null ? "" : warning + "\n") + optionsWarning;
            }
            catch (Exception optionsFailure)
            {
                maintenancePending = true;
                warning = (warning is null ? "" : warning + "\n") +
                    "Frérèche est installé, mais ses options restent à appliquer. " +
                    optionsFailure.Message;
            }
            // Le pilote commun reste le rollback durable jusqu'à ce point : il
            // sert aussi à purger les accès du candidat. Son retrait externe,
            // comme celui de l'ancienne identité, ne bloque ni ne relance
            // l'activation relue ci-dessus ; les deux restent à confirmer.
            if (original is not null && cleanup)
            {
                try
                {
                    // Removes the predecessor helper's machine state; failure only warns.
                    Phase("CleanupAttempted");
                    progress.Report("La nouvelle version est active. Windows retire son ancien accès réseau…");
                    await system.Machine(previousHelper!, previous!.MachineSHA256, MachineOperation.Remove);
                }
                catch (Exception previousCleanupFailure)
                {
                    maintenancePending = true;
                    string cleanupWarning = "La nouvelle version est installée, mais le retrait des anciennes règles réseau reste à terminer. " +
                        previousCleanupFailure.Message;
                    warning = warning is null ? cleanupWarning : warning + "\n" + cleanupWarning;
                }
            }
            // Example: a Start menu failure leaves the phase CompleteCleanupPending and complete
            // false, so the broker's retained cleanup is skipped, but the outcome with the exe
            // path is still returned.
            Phase(maintenancePending ? "CompleteCleanupPending" : "Complete", warning);
            complete = !maintenancePending;
            return new(Path.Combine(app, "Sysatia.exe"), warning);
        }

        Task Verify(PayloadManifest release, string candidate, PackageRegistration? expected) =>
            InstalledPayload.Verify(release, candidate, expected);
        // On resume, decide whether the interrupted attempt already activated this build.
        if (recovered is not null)
        {
            // Already enabled means the live registration matches this manifest and application
            // folder; otherwise the live identity must still equal the baseline.
            bool alreadyEnabled = observed is not null && InstalledPayload.Matches(observed, manifest, app);
            if (!alreadyEnabled && observed != original)
                throw new IOException("L'identité Windows a changé. La reprise conserve tous les fichiers et accès.");
            byte[]? currentNow = ReadCurrent(currentFile);
            // Example: both absent gives true; both present with identical bytes gives true;
            // anything else gives false.
            bool currentIsOriginal = currentNow is null
                ? originalCurrent is null
                : originalCurrent is not null && currentNow.SequenceEqual(originalCurrent);
            // True only when current.json names this exact version and package family.
            bool visibleRelease = false;
            if (currentNow is not null)
            {
                using JsonDocument current = JsonDocument.Parse(currentNow);
                JsonElement value = current.RootElement;
                visibleRelease = value.TryGetProperty("Version", out JsonElement version) &&
                    version.GetString() == manifest.Version &&
                    value.TryGetProperty("PackageFamilyName", out JsonElement family) &&
                    family.GetString() == manifest.PackageFamilyName;
            }
            // current.json must show either the original state or this release; anything else
            // stops the run.
            if (!currentIsOriginal && !visibleRelease)
                throw new IOException(
                    "Le suivi de la version a changé. La reprise est arrêtée sans retirer de fichiers.");
            // Already activated: re-verify, then finish commit and cleanup instead of registering
            // again.
            if (alreadyEnabled)
            {
                if (!journal.Owns(target))
                    throw new IOException("La préparation ne correspond pas à la transaction. Elle est conservée.");
                await InstallationDiagnostics.Observe("install-validation",
                    () => Verify(manifest, target, observed));
                // The predecessor is prepared only while its cleanup is still outstanding.
                if (!journal.PreviousCleanupComplete && brokerSession is not null)
                    await brokerSession.PreparePredecessor(original is null ? null : previous);
                InstallationDiagnostics.Observe("install-validation", system.EnsureDriverReady);
                system.Activate();
                // The identity must be unchanged after verification before state is committed.
                if (await system.Inspect() != observed) throw new IOException("L'identité Windows a changé pendant la vérification.");
                // Captured before the phase changes, so predecessor cleanup reruns only if it
                // never finished.
                bool stateCleanup = !journal.PreviousCleanupComplete;
                journal = journal with { Phase = "CompleteCleanupPending" };
                journal = journal.Claim(root);
                if (manifest.MachinePayloadProtocol == 1)
                {
                    Phase("PayloadCommitAttempted");
                    // The payload is committed again on resume before current.json is written.
                    await Machine(helper, manifest, MachineOperation.CommitPayload);
                    Phase("PayloadCommitted");
                }
                InstallationDiagnostics.Observe("install-validation", SaveCurrent);
                return await CleanupAndComplete(stateCleanup);
            }
            // current.json shows this release while Windows does not, so the two disagree and the
            // run stops.
            if (visibleRelease)
                throw new IOException("Windows et le suivi de version ne correspondent plus. Les fichiers sont conservés pour réparation.");
        }

        // The old identity remains installed, visible and network-enabled until
        // the updated package has definitively been activated.
        if (original is not null)
        {
            if (previous is null)
                throw new IOException(
                    "Cette fabrication ne peut pas mettre à jour l'identité Frérèche déjà installée. Elle est conservée.");
            // The previous build is re-verified against its registration and must not be running
            // before anything changes.
            progress.Report("Vérification de la version précédente…");
            await InstallationDiagnostics.Observe("install-validation",
                () => InstalledPayload.Verify(previous, previousTarget!, original));
            CandidateInstall.EnsureApplicationClosed(previousApp!);
        }
        // No identity but a current.json means an earlier install must be recovered first.
        if (original is null && originalCurrent is not null)
            throw new IOException("Une installation précédente doit être récupérée avant de continuer. Ses fichiers sont conservés.");

        // Checked again now that previous may have been resolved from the catalogue.
        journal.Verify(manifest, previous, root);
        bool targetPresent = Directory.Exists(target) || File.Exists(target);
        // An existing target is accepted only from a resumed journal that owns it; its files are
        // re-verified and the app must be closed.
        if (targetPresent)
        {
            if (recovered is null || !journal.Owns(target))
                throw new IOException("Un dossier de préparation inconnu existe déjà. Il est conservé.");
            await InstalledPayload.VerifyFiles(manifest, target);
            CandidateInstall.EnsureApplicationClosed(app);
        }
        // The handoff is re-checked just before starting, then its transferred resume record is
        // retired.
        if (dependencyHandoff is not null)
        {
            await DependencyPreparationHandoff.RequireUnstartedApplication(
                root, dependencyHandoff, dependencyHandoffRelease!,
                dependencyHandoffPredecessor!, system, history);
            system.RetireTransferredResume(dependencyHandoffRelease!, dependencyHandoff);
        }
        // A fresh journal begins; a resumed one is claimed by this run.
        if (recovered is null) journal.Begin(root);
        else journal = journal.Claim(root);
        // Each flag marks a step that was reached, so rollback undoes exactly those steps.
        bool payloadAttempted = false, registered = false, machineAttempted = false, stateCommitted = false, dokanyAttempted = false, dokanyPrepared = false;
        Phase("Preparing");
        try
        {
            if (brokerSession is not null)
                await brokerSession.PreparePredecessor(original is null ? null : previous);
            // The Dokany upgrade runs first. Exit 0 continues, 3010 stops for a restart, and any
            // other code throws.
            string? dokanyRecovery = journal.Options?.DokanyUpgradeRequest;
            if (dokanyRecovery is not null)
            {
                progress.Report("Windows prépare la mise à niveau de Dokany que vous avez autorisée…");
                Phase("DokanyUpgradeAttempted");
                dokanyAttempted = true;
                MachineResult dokanyResult = await system.UpgradeDokany(
                    helper, manifest.MachineSHA256, manifest.Version, dokanyRecovery);
                MachineClient.ReadDokanyUpgrade(dokanyResult, manifest.Version, dokanyRecovery);
                int dokanyCode = dokanyResult.ExitCode;
                if (dokanyCode is not (0 or 3010))
                    throw InstallationDiagnostics.NativeFailure<IOException>(
                        new IOException(MachineClient.DokanyUpgradeFailure(dokanyResult)),
                        "install-dokany", "machine-helper", dokanyResult.ExitCode);
                if (dokanyCode == 3010)
                {
                    InstallationDiagnostics.Record(
                        diagnosticOperation, "restart-required",
                        exitCode: dokanyResult.ExitCode, owner: "machine-helper");
                    Phase("RestartRequired");
                    throw new InstallationRestartRequiredException();
                }
                Phase("DokanyUpgradePrepared");
                dokanyPrepared = true;
            }
            diagnosticOperation = "install-files";
            InstallationDiagnostics.Record(diagnosticOperation, "started");
            progress.Report("Vérification et préparation des fichiers…");
            // Files are extracted into preparations/<id>/<random>, and the path is marked in the
            // journal before verification, so a crash leaves an owned folder. Only then is it
            // moved into place.
            if (!targetPresent)
            {
                string owner = Path.Combine(preparationsRoot, journal!.Id);
                Directory.CreateDirectory(owner);
                using IDisposable protection = ExecutableLease.ProtectDirectory(owner);
                string pending = Path.Combine(owner,
                    Guid.NewGuid().ToString("N"));
                await InstallPayload.Extract(archive, manifest, pending,
                    progress: null);
                journal.Mark(pending);
                await InstalledPayload.VerifyFiles(manifest, pending);
                InstallationLocation.RequirePhysicalPath(pending);
                Directory.Move(pending, target);
            }
            InstallationLocation.RequirePhysicalPath(target);
            // The manifest is kept beside the files.
            Preserve("payload.json", manifest);
            Phase("FilesVerified");
            // Protocol 1 prepares the payload in Program Files before machine preparation.
            if (manifest.MachinePayloadProtocol == 1)
            {
                progress.Report("Windows prépare les fichiers de Frérèche dans Program Files…");
                payloadAttempted = true;
                Phase("PayloadPrepareAttempted");
                await Machine(helper, manifest, MachineOperation.PreparePayload);
                Phase("PayloadPrepared");
            }
            if (maintenance is not null)
                await MaintenanceRegistration.Prepare(root, manifest, maintenanceSource!, maintenance);
            progress.Report("Windows prépare le pilote et le réseau. Attendez la fin de cette opération…");
            // Set before the call, so rollback removes machine state even if the call fails
            // part-way.
            machineAttempted = true;
            Phase("MachineAttempted");
            MachineResult machineResult = await system.PrepareMachine(
                helper, manifest.MachineSHA256, true,
                manifest.MachineNetworkProtocol, manifest.LaboratoryOnly);
            // The result is preserved before its exit code is inspected.
            Preserve("machine-result.json", machineResult);
            if (machineResult.ExitCode == 3010)
            {
                InstallationDiagnostics.Record(
                    diagnosticOperation, "restart-required",
                    exitCode: machineResult.ExitCode, owner: "machine-helper");
                Phase("RestartRequired");
                throw new InstallationRestartRequiredException();
            }
            diagnosticOperation = "install-validation";
            InstallationDiagnostics.Record(diagnosticOperation, "started");
            // A restart requirement from the driver check is recorded and rethrown without
            // rollback.
            try { system.EnsureDriverReady(); }
            catch (InstallationRestartRequiredException)
            {
                Sysatia.Diagnostics.DiagnosticEvents.UpdateMetadata(dokanyState: "restart-required");
                Phase("RestartRequired"); throw;
            }
            Sysatia.Diagnostics.DiagnosticEvents.UpdateMetadata(dokanyState: "available");
            InstallationDiagnostics.Record(diagnosticOperation, "ok");
            Phase("MachinePrepared");
            progress.Report("Installation du menu Frérèche…");
            diagnosticOperation = "install-validation";
            // The previous app must still be closed and the identity must still be the baseline
            // immediately before the switch.
            if (previousApp is not null) CandidateInstall.EnsureApplicationClosed(previousApp);
            if (await system.Inspect() != original) throw new IOException(
                "L'identité Frérèche a changé pendant la préparation. Elle est conservée.");
            // Set before Register, so rollback accounts for a partial registration.
            registered = true;
            Phase("RegistrationAttempted");
            var registration = await system.Register(identity, app, false);
            // The new registration must match the prepared manifest and folder before it is
            // activated.
            if (!InstalledPayload.Matches(registration, manifest, app))
                throw new IOException("L'identité installée ne correspond pas aux fichiers préparés.");
            system.Activate();
            Phase("Registered");
            if (manifest.MachinePayloadProtocol == 1)
            {
                Phase("PayloadCommitAttempted");
                await Machine(helper, manifest, MachineOperation.CommitPayload);
                Phase("PayloadCommitted");
            }
            // current.json is written last; stateCommitted then enables its restoration during
            // rollback.
            InstallationDiagnostics.Observe("install-validation", SaveCurrent);
            stateCommitted = true;
            Phase("CompleteCleanupPending");
        }
        catch (InstallationRestartRequiredException)
        {
            throw;
        }
        catch (Exception failure)
        {
            InstallationDiagnostics.Failure(diagnosticOperation, failure);
            InstallationDiagnostics.Record(
                "install-rollback", "started");
            List<string> restoreProblems = [];
            bool currentRestored = false;
            // An unconfirmed Dokany upgrade is noted unless the failure is Win32 error 1223.
            if (dokanyAttempted && !dokanyPrepared &&
                (failure is not Win32Exception native || native.NativeErrorCode != 1223))
                restoreProblems.Add("Dokany : le suivi de mise à niveau est conservé ; sa fin n'a pas été confirmée. Rouvrez cet installateur pour reprendre.");
            try
            {
                // When the identity differs from the baseline, it is undone only if it is this
                // build's registration. A first install is removed; otherwise the previous files
                // are re-verified and the previous identity.msix is registered again.
                PackageRegistration? current = await system.Inspect();
                if (current != original)
                {
                    if (!registered || current is not null && !InstalledPayload.Matches(current, manifest, app))
                        throw new IOException("L'identité actuelle a changé ; elle est conservée.");
                    if (original is null)
                    {
                        if (current is not null) await system.Remove(current);
                    }
                    else
                    {
                        await InstalledPayload.Verify(previous!, previousTarget!, original);
                        var restore = await system.Register(Path.Combine(previousTarget!, "identity.msix"),
                            previousApp!, true);
                        if (restore != original)
                            throw new IOException("Le retour à l'identité précédente n'est pas confirmé.");
                        system.Activate();
                    }
                }
                // The restoration is confirmed before any dependent step runs.
                current = await system.Inspect();
                if (current != original)
                    throw new IOException("L'état précédent n'est pas confirmé ; les accès réseau sont conservés.");
                currentRestored = true;
            }
            catch (Exception identityProblem) { InstallationDiagnostics.Failure("install-rollback", identityProblem); restoreProblems.Add("Identité : " + identityProblem.Message); }
            // current.json is restored only if it was written and the identity is back; it is
            // deleted when none existed before.
            if (stateCommitted && currentRestored)
            {
                try
                {
                    if (originalCurrent is null) File.Delete(currentFile);
                    else CandidateInstall.SaveBytes(currentFile, originalCurrent);
                }
                catch (Exception stateProblem) { InstallationDiagnostics.Failure("install-rollback", stateProblem); restoreProblems.Add("Suivi de version : " + stateProblem.Message); }
            }
            // Machine state is removed only after the identity is restored, and not for Win32
            // error 1223.
            if (machineAttempted && currentRestored &&
                (failure is not Win32Exception cancelled || cancelled.NativeErrorCode != 1223))
            {
                try { await system.Machine(helper, manifest.MachineSHA256,
                    MachineOperation.Remove, false); }
                catch (Exception networkProblem) { InstallationDiagnostics.Failure("install-rollback", networkProblem); restoreProblems.Add("Réseau : " + networkProblem.Message); }
            }
            if (payloadAttempted && currentRestored &&
                (failure is not Win32Exception protectedPayloadCancelled ||
                 protectedPayloadCancelled.NativeErrorCode != 1223))
            {
                try
                {
                    Phase("PayloadReleaseAttempted");
                    await Machine(helper, manifest, MachineOperation.ReleasePayload);
                }
                catch (Exception payloadProblem) { InstallationDiagnostics.Failure("install-rollback", payloadProblem); restoreProblems.Add("Fichiers du programme : " + payloadProblem.Message); }
            }
            // The final phase is FailedInactive for a first install, FailedPreviousActive for an
            // upgrade, or RecoveryRequired when any problem remains.
            Phase(restoreProblems.Count == 0
                ? original is null ? "FailedInactive" : "FailedPreviousActive"
                : "RecoveryRequired", failure.Message + "\n" + string.Join("\n", restoreProblems));
            // A first install rolled back cleanly is also removed through FirstInstallRecovery,
            // requiring completion.
            if (original is null && restoreProblems.Count == 0 &&
                (failure is not Win32Exception recoveryCancelled || recoveryCancelled.NativeErrorCode != 1223))
            {
                try { await FirstInstallRecovery.Recover(
                    root, journal, manifest, system, UpgradeRecoveryPredecessor(journal, manifest), requireComplete: true); }
                catch (Exception firstProblem) { InstallationDiagnostics.Failure("install-rollback", firstProblem); restoreProblems.Add("Nettoyage de la tentative : " + firstProblem.Message); }
            }
            InstallationDiagnostics.Record("install-rollback",
                restoreProblems.Count == 0 ? "ok" : "incomplete");
            // Remaining problems wrap the original failure in an IOException; otherwise the
            // original failure is rethrown unchanged.
            if (restoreProblems.Count > 0)
                throw new IOException(failure.Message +
                    "\n\nUn nettoyage reste nécessaire :\n" + string.Join("\n", restoreProblems), failure);
            throw;
        }
        // Reached only when the try block completed.
        return await CleanupAndComplete(stateCommitted);
        }

        // With a broker, the retained reserve is cleaned only after a complete install; a failure
        // adds a warning line.
        if (brokerSession is null) return await UpdateInstall();
        InstallOutcome outcome = await brokerSession.Execute(UpdateInstall);
        if (!complete) return outcome;
        try { await brokerSession.CleanupRetained(); }
        catch (Exception retainedCleanup)
        {
            string message = "Frérèche est installé, mais sa réserve temporaire de maintenance est conservée : " +
                retainedCleanup.Message;
            outcome = outcome with { Warning = string.IsNullOrWhiteSpace(outcome.Warning)
                ? message : outcome.Warning + "\n" + message };
        }
        return outcome;
        }
        finally { verifiedMsi?.Dispose(); }
    }

    /// <summary>
    /// Returns null when the file is absent; otherwise reads it through a lease. Example: a
    /// 70000-byte file exceeds the 65536-byte limit and throws.
    /// </summary>
    private static byte[]? ReadCurrent(string path)
    {
        if (!File.Exists(path)) return null;
        using ExecutableLease lease = new(path);
        if (lease.Stream.Length > 64 * 1024)
            throw new IOException("Le suivi de la version est trop volumineux.");
        using MemoryStream bytes = new();
        lease.Stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    /// <summary>
    /// Besides the shared checks, requires a 64-character hex machine hash and
    /// app/Sysatia.Shell.dll among the files.
    /// </summary>
    internal static void ValidateRelease(PayloadManifest manifest)
    {
        InstallPayload.Validate(manifest);
        ReleaseIdentity.Validate(manifest);
        if (manifest.MachineSHA256 is null || manifest.MachineSHA256.Length != 64 ||
            !manifest.MachineSHA256.All(char.IsAsciiHexDigit) ||
            !manifest.Files.Any(f => f.Path == "app/Sysatia.Shell.dll"))
            throw new InvalidDataException("Cette fabrication est incomplète.");
    }

    /// <summary>
    /// Throws only for a Sysatia process in the current session whose main module path equals this
    /// folder's exe, compared case-insensitively. A process that exits during the check is skipped.
    /// </summary>
    internal static void EnsureApplicationClosed(string app)
    {
        string expected = Path.Combine(app, "Sysatia.exe");
        int session = Process.GetCurrentProcess().SessionId;
        foreach (Process process in Process.GetProcessesByName("Sysatia"))
        {
            using (process)
            {
                try
                {
                    // Une comparaison au chemin exact autorise deux applications
                    // autonomes côte à côte : fermer l'une ne doit pas bloquer
                    // l'installation ou la mise à jour de l'autre.
                    if (process.SessionId == session &&
                        string.Equals(process.MainModule?.FileName, expected,
                            StringComparison.OrdinalIgnoreCase))
                        throw new IOException(
                            "Enregistrez et fermez vos documents partagés, choisissez « Quitter Frérèche » dans l'application, puis relancez cette mise à jour.");
                }
                catch (InvalidOperationException) when (process.HasExited) { }
            }
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file (CreateNew never overwrites), flushes it to disk,
    /// then replaces the target by a move.
    /// </summary>
    internal static void SaveBytes(string path, byte[] bytes)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes); stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Same temporary-file write and move as SaveBytes, with indented JSON content.
    /// </summary>
    private static void Save<T>(string path, T value)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, new JsonSerializerOptions { WriteIndented = true });
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Succeeds only if the COM class can be created. A negative HRESULT from initialization
    /// throws, except the one value accepted here; in that case CoUninitialize is skipped because
    /// initialized is negative.
    /// </summary>
    internal static void CheckCommandActivation()
    {
        Guid clsid = new("fbe03b75-54bb-4ab9-a91f-d10e7467bec2");
        Guid iid = new("00000000-0000-0000-C000-000000000046"); // IUnknown.
        int initialized = CoInitializeEx(nint.Zero, 0);
        if (initialized < 0 && initialized != unchecked((int)0x80010106))
            Marshal.ThrowExceptionForHR(initialized);
        try
        {
            int result = CoCreateInstance(ref clsid, nint.Zero, 0x0005, ref iid, out nint instance);
            // The created instance is released immediately; only whether activation works matters
            // here.
            if (result < 0) Marshal.ThrowExceptionForHR(result);
            Marshal.Release(instance);
        }
        finally { if (initialized >= 0) CoUninitialize(); }
    }
}
