/*
 * Removes one per-user release as a resumable sequence of phases recorded in pending-removal.json
 * under the install root. RemoveAt takes a lease on the directory and an exclusive
 * installation.lock. It checks that the journal, the pending-install record and the Windows
 * registration agree with the manifest. It then walks from network removal through package removal
 * and shared payload release, then optional Dokany and certificate steps, and ends with file,
 * shortcut and settings cleanup. Every phase change is written to the journal around the call it
 * guards, so a later call with the same manifest and history resumes where the last one stopped.
 * The recovery helpers read the same journal to issue tokens, report pending choices, gate a new
 * install, and finalize or verify removal of the maintenance MSI, moving the journal to a
 * history-removal file when done.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

/// <summary>
/// All entry points share one journal file, pending-removal.json, under the install root. Public
/// methods without a root parameter resolve it to LocalApplicationData\Programs\Sysatia, and the
/// internal ...At variants take the root as an argument.
/// </summary>
public static class CandidateRemoval
{
    /// <summary>
    /// continuedWithoutRemoval takes precedence over any status. ConfirmationRequired and Failed
    /// share one text that asks for confirmation, and null or any unlisted status falls to the
    /// generic unconfirmed text.
    /// </summary>
    public static string CertificateMessage(
        CertificateRemovalStatus? status,
        bool continuedWithoutRemoval = false) => continuedWithoutRemoval
            ? "Le retrait du certificat n’a pas été poursuivi. Une opération déjà effectuée n’a pas été annulée."
            : status switch
            {
                CertificateRemovalStatus.Removed => "La confiance accordée à Frérèche a été retirée sur cet ordinateur, pour tous les comptes Windows.",
                CertificateRemovalStatus.Absent => "Le certificat de confiance Frérèche était déjà absent de cet ordinateur.",
                CertificateRemovalStatus.PreservedOtherInstallation => "Le certificat Frérèche est conservé : une autre installation ou une installation incomplète a été détectée sur cet ordinateur.",
                CertificateRemovalStatus.PreservedInventoryUnknown => "Le certificat Frérèche est conservé : Windows n’a pas permis de vérifier toutes les installations.",
                CertificateRemovalStatus.ConfirmationRequired or CertificateRemovalStatus.Failed => "Le certificat est présent après une tentative de retrait dont le résultat n’est pas confirmé. Confirmez une nouvelle tentative, ou terminez sans poursuivre ce retrait.",
                _ => "Le résultat du retrait du certificat n’est pas encore confirmé. Vous pouvez réessayer pour le vérifier, ou terminer sans poursuivre ce retrait."
            };
    /// <summary>
    /// History is validated before any broker session starts. With a broker package, package
    /// removal and optional removal are routed through an InstallationBrokerSession, and the same
    /// session is passed on so RemoveAt runs its whole body inside it. Without one, a default
    /// WindowsInstallationSystem is used. The root is always the per-user default.
    /// </summary>
    public static Task<RemovalOutcome> Remove(PayloadManifest manifest, string helper, IProgress<string> progress, TrustedRelease[]? history = null, MaintenanceMsiIdentity? msiIdentity = null, RemovalOptions? options = null, bool preserveRemainingSettings = false, bool standaloneMaintenance = false, DokanyRecoveryChoice dokanyRecovery = DokanyRecoveryChoice.Retry, CertificateRecoveryChoice certificateRecovery = CertificateRecoveryChoice.Retry, InstallationBrokerPackage? broker = null, Func<Task>? prepareRecovery = null, RemovalRecoveryToken? expectedRecovery = null)
    {
        ReleaseHistory.Validate(manifest, history ?? []);
        var session = broker is null ? null : new InstallationBrokerSession(broker);
        var system = session is null ? new WindowsInstallationSystem() : new WindowsInstallationSystem(session.RemovalRunner(manifest, history ?? [], null), new InstallationOptionalRemovalRunner(session.RemoveOptional));
        return RemoveAt(manifest, helper, progress, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia"), system, history, msiIdentity, options, preserveRemainingSettings: preserveRemainingSettings, standaloneMaintenance: standaloneMaintenance, dokanyRecovery: dokanyRecovery, certificateRecovery: certificateRecovery, brokerSession: session, prepareRecovery: prepareRecovery, expectedRecovery: expectedRecovery);
    }
    /// <summary>
    /// Preconditions are checked before any lock is taken: ordinary user, valid release, valid
    /// history and MSI identity. The root is made absolute and stripped of a trailing separator, so
    /// every journal path and the directory lease use one spelling of it.
    /// </summary>
    internal static async Task<RemovalOutcome> RemoveAt(PayloadManifest manifest, string helper, IProgress<string> progress, string root, IInstallationSystem system, TrustedRelease[]? history = null, MaintenanceMsiIdentity? msiIdentity = null, RemovalOptions? options = null, string? profileDirectory = null, bool preserveRemainingSettings = false, bool standaloneMaintenance = false, DokanyRecoveryChoice dokanyRecovery = DokanyRecoveryChoice.Retry, CertificateRecoveryChoice certificateRecovery = CertificateRecoveryChoice.Retry, InstallationBrokerSession? brokerSession = null, Func<Task>? prepareRecovery = null, RemovalRecoveryToken? expectedRecovery = null)
    {
        InstallPayload.RequireOrdinaryUser();
        CandidateInstall.ValidateRelease(manifest);
        InstallationDiagnostics.Versions(manifest.Version, "unknown");
        history ??= [];
        ReleaseHistory.Validate(manifest, history);
        if (msiIdentity is not null) MaintenanceMsiCompletion.ValidateIdentity(msiIdentity);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        InstallationLocation.RequirePhysicalPath(root);
        using var rootProtection = ExecutableLease.ProtectDirectory(root);
        // The directory lease and this stream, opened with FileShare.None, stay held for the whole
        // run, including the broker path. Any other opener of installation.lock fails while this
        // stream is open.
        using var installationLock = new FileStream(Path.Combine(root, "installation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Run is a local function so the broker session can execute the whole body. Both branches
        // await the same code, so the using declarations above stay alive until it returns.
        return brokerSession is null ? await Run() : await brokerSession.Execute(Run);
        async Task<RemovalOutcome> Run() {
            // A caller holding a recovery token proceeds only if the journal still carries the
            // same journal id and installation id. A window left open after another process
            // finished or restarted the removal therefore cannot start a new one.
            if (expectedRecovery is not null) RequireRecoveryAt(root, manifest, history, msiIdentity, expectedRecovery);
            MaintenanceMsiRetirement.RequireHistoryRetired(manifest, history);
            var directory = Path.Combine(root, "versions", manifest.Version);
            var application = InstallationLayout.Application(manifest, directory);
            var path = Path.Combine(root, "pending-removal.json");
            // An existing journal means an earlier run was interrupted or finished. Its presence
            // switches the method into resume mode, where the journal's own options take
            // precedence over the caller's.
            var journal = File.Exists(path) ? InstallJournal.Read<RemovalJournal>(path) : null;
            var pendingInstall = InstallJournal.Pending(root);
            // Enum.IsDefined rejects integers cast to these enums outside their declared values.
            // Without this check, such a value would be taken for a non-Retry choice in the
            // branches below.
            if (!Enum.IsDefined(dokanyRecovery)) throw new ArgumentOutOfRangeException(nameof(dokanyRecovery));
            if (!Enum.IsDefined(certificateRecovery)) throw new ArgumentOutOfRangeException(nameof(certificateRecovery));
            // Optional certificate and Dokany steps need the matching manifest protocol and the
            // standalone maintenance window. The requested option is read from the journal first,
            // so a resumed run cannot silently drop a choice already recorded. A non-Retry
            // recovery choice counts as a request too.
            if (((journal?.Options ?? options)?.RemoveCertificate == true || certificateRecovery != CertificateRecoveryChoice.Retry) && manifest.CertificateRemovalProtocol != 1)
                throw new IOException("Cette fabrication ne dispose pas du retrait facultatif du certificat.");
            if (((journal?.Options ?? options)?.RemoveCertificate == true || certificateRecovery != CertificateRecoveryChoice.Retry) && !standaloneMaintenance)
                throw new IOException("Le retrait du certificat nécessite la fenêtre de désinstallation indépendante de Frérèche.");
            // Dokany accepts protocol 1 or 2. The same value is later passed to the helper and
            // used to check the shape of its result.
            if (((journal?.Options ?? options)?.RemoveDokany == true || dokanyRecovery != DokanyRecoveryChoice.Retry) && manifest.DokanyRemovalProtocol is not (1 or 2))
                throw new IOException("Cette fabrication ne dispose pas du retrait facultatif de Dokany.");
            if (((journal?.Options ?? options)?.RemoveDokany == true || dokanyRecovery != DokanyRecoveryChoice.Retry) && !standaloneMaintenance) throw new IOException("Le retrait de Dokany nécessite la fenêtre de désinstallation indépendante de Frérèche, en dehors d’une opération Windows Installer.");
            // On resume the caller may repeat the options but not change them. Records compare by
            // value, and a journal without options compares as all three false, so new(false,
            // false, false) is accepted against a journal that stored no options.
            if (journal is not null && options is not null && options != (journal.Options ?? new(false, false, false))) throw new IOException("Reprenez la désinstallation avec son choix de conservation initial. Les réglages sont conservés jusqu’à vérification.");
            if (journal is not null) {
                journal.Verify(manifest, root, history, msiIdentity);
                // Both the controller pid and its start time are recorded. A pid alone can be
                // reused by an unrelated process once the earlier controller has exited.
                system.EnsureRecoveryIdle(journal.ControllerPid, journal.ControllerStartedUtc);
                // A pending-install record that belongs to another installation id blocks resume.
                // An absent record is accepted, since successful cleanup deletes it.
                if (pendingInstall is not null && pendingInstall.Id != journal.InstallationId) throw new IOException("Une autre installation est présente. Elle est conservée.");
            } else {
                // A fresh removal starts only from a Complete install made with this exact
                // manifest and owning the version directory. Anything else must first be finished
                // or repaired with its own build.
                if (pendingInstall is not { Phase: "Complete" } || pendingInstall.ManifestHash != InstallJournal.Digest(manifest) || !pendingInstall.Owns(directory)) throw new IOException("Terminez ou réparez l'installation avec sa fabrication d'origine avant de la retirer. Vos fichiers sont conservés.");
                system.EnsureRecoveryIdle(pendingInstall.ControllerPid, pendingInstall.ControllerStartedUtc);
            }
            var current = await system.Inspect();
            // A registered package that does not match this manifest and application path stops
            // the run. A null result means nothing is registered, which passes the check below
            // only on resume.
            if (current is not null && !InstalledPayload.Matches(current, manifest, application))
                throw new IOException("La version Windows active ne correspond pas à ce désinstallateur. Elle est conservée.");
            // An explicit Dokany choice applies only to an interrupted Dokany step: the plan must
            // exist and be unresolved, the package must already be gone, and the phase must be one
            // of the two Dokany phases. ContinueWithoutRemoval keeps the plan and flags it. Any
            // other choice, such as ConfirmNewRequest, replaces the plan with a fresh request id
            // and no result. The journal is written before any further step.
            if (dokanyRecovery != DokanyRecoveryChoice.Retry) {
                var existing = journal?.Dokany;
                if (existing is null || existing.Resolved || current is not null || journal!.Phase is not ("DokanyRemovalAttempted" or "DokanyPending")) throw new IOException("Aucun retrait Dokany interrompu ne correspond à ce choix.");
                if (dokanyRecovery == DokanyRecoveryChoice.ConfirmNewRequest && !existing.NeedsConfirmation) throw new IOException("Aucune nouvelle demande de retrait Dokany n’est nécessaire.");
                journal = journal! with { Dokany = dokanyRecovery == DokanyRecoveryChoice.ContinueWithoutRemoval ? existing with { ContinueWithoutRemoval = true } : new(Guid.NewGuid().ToString("N"), null, false) };
                InstallJournal.Write(path, journal);
            }
            // Uses the same rules as the Dokany choice, applied to the certificate plan and its
            // two phases.
            if (certificateRecovery != CertificateRecoveryChoice.Retry) {
                var existing = journal?.Certificate;
                if (existing is null || existing.Resolved || current is not null || journal!.Phase is not ("CertificateRemovalAttempted" or "CertificatePending")) throw new IOException("Aucun retrait de certificat interrompu ne correspond à ce choix.");
                if (certificateRecovery == CertificateRecoveryChoice.ConfirmNewRequest && !existing.NeedsConfirmation) throw new IOException("Aucune nouvelle demande de retrait du certificat n’est nécessaire.");
                journal = journal! with { Certificate = certificateRecovery == CertificateRecoveryChoice.ContinueWithoutRemoval ? existing with { ContinueWithoutRemoval = true } : new(Guid.NewGuid().ToString("N"), null, false) };
                InstallJournal.Write(path, journal);
            }
            // Keeping the remaining settings needs the package gone and a profile plan whose
            // settings are still pending or already kept. SettingsPending is cleared in the same
            // write, keeping the two flags exclusive as Verify requires.
            if (preserveRemainingSettings) {
                if (journal?.Profile is null || current is not null || (!journal.KeepRemainingSettings && !journal.SettingsPending)) throw new IOException("Il n’y a pas de réglages restants à conserver pour ce retrait. Aucun choix n’a été changé.");
                journal = journal with { KeepRemainingSettings = true, SettingsPending = false };
                InstallJournal.Write(path, journal);
            }
            // The journal's recorded choice wins over the caller's. With neither present, settings
            // are kept.
            var removeSettings = journal?.Options?.RemoveSettings ?? options?.RemoveSettings ?? false;
            profileDirectory ??= ProfileUsage.DefaultDirectory;
            // The profile directory is locked exclusively only when this run will actually delete
            // settings: never for a Complete journal or once the user chose to keep the rest. The
            // finally block below releases the lock on every exit path, including exceptions and
            // early returns.
            var profileUsage = removeSettings && journal?.Phase != "Complete" && journal?.KeepRemainingSettings != true ? AcquireProfile(profileDirectory) : null;
            try {
                if (journal is null) {
                    // A new journal needs a registered package to record as Original. Verify later
                    // matches Original against this manifest and application path.
                    if (current is null) throw new IOException("L'identité Windows manque. Réparez cette installation avant de la retirer.");
                    CandidateInstall.EnsureApplicationClosed(application);
                    // current.json is hashed first and then checked against the manifest. Its
                    // recorded length and hash are what final cleanup hands to RemoveKnownFile.
                    var original = Snapshot(Path.Combine(root, "current.json"), "current.json");
                    using (var pointer = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "current.json")))) if (pointer.RootElement.GetProperty("Version").GetString() != manifest.Version || pointer.RootElement.GetProperty("PackageFamilyName").GetString() != manifest.PackageFamilyName) throw new IOException("Le suivi de la version ne correspond pas à cette installation.");
                    var metadata = new List<PayloadFile>();
                    // Only these three metadata files are recorded, and only if present. Metadata
                    // therefore holds zero to three entries, the limit Verify enforces.
                    foreach (var m in new[] { "payload.json", "machine-result.json", "installation-owner.json" })
                        if (File.Exists(Path.Combine(directory, m))) metadata.Add(Snapshot(Path.Combine(directory, m), m));
                    using (var controller = Process.GetCurrentProcess()) {
                        // The controller recorded in the journal is this process. Its pid and UTC
                        // start time are what later runs pass to EnsureRecoveryIdle.
                        var historyRemoval = await ReleaseHistory.Capture(root, history);
                        // The schema version is picked by the most demanding feature in use: 5
                        // with certificate removal, 4 with Dokany removal, 3 with a maintenance
                        // MSI, 2 with release history, 1 otherwise. Verify recomputes the same
                        // ladder, so the two must change together.
                        journal = new(options?.RemoveCertificate == true ? 5 : options?.RemoveDokany == true ? 4 : msiIdentity is not null ? 3 : history.Length == 0 ? 1 : 2, Guid.NewGuid().ToString("N"), manifest.Version, InstallJournal.Digest(manifest), pendingInstall.Id, current, original, metadata.ToArray(), "Preparing", controller.Id, controller.StartTime.ToUniversalTime(), null, ReleaseHistory.Digest(history), history.Length == 0 ? null : historyRemoval, msiIdentity, options, removeSettings ? ProfileRemovalPlan.Capture(profileDirectory!) : null, false, false, options?.RemoveDokany == true ? new(Guid.NewGuid().ToString("N"), null, false) : null, options?.RemoveCertificate == true ? new(Guid.NewGuid().ToString("N"), null, false) : null);
                        // The size cap is 786,432 bytes (768 KiB) of indented JSON. It is checked
                        // before the first write, so on overflow no journal exists and nothing has
                        // been removed.
                        if (JsonSerializer.SerializeToUtf8Bytes(journal, new JsonSerializerOptions { WriteIndented = true }).Length > 786_432)
                            throw new IOException("Le suivi des réglages est trop volumineux. Aucun retrait n’a commencé.");
                        InstallJournal.Write(path, journal);
                    }
                } else {
                    // A Complete journal is replayed as success without touching anything,
                    // provided no package has been registered since. The stored Dokany and
                    // certificate results are reported as they were.
                    if (journal.Phase == "Complete") {
                        if (current is not null) throw new IOException("Une identité Windows est de nouveau présente. Elle est conservée.");
                        return new(true, [], false, journal.KeepRemainingSettings, false, journal.Dokany?.Result?.Status, journal.Dokany?.ContinueWithoutRemoval == true, false, journal.Certificate?.Result?.Status, journal.Certificate?.ContinueWithoutRemoval == true);
                    }
                    // Before this run takes over, the journal as found is copied to a uniquely
                    // named history-removal file. The controller fields are then rewritten to name
                    // this process.
                    InstallJournal.Write(Path.Combine(root, $"history-removal-{journal.Id}-{Guid.NewGuid():N}.json"), journal);
                    using (var controller = Process.GetCurrentProcess()) {
                        journal = journal with { ControllerPid = controller.Id, ControllerStartedUtc = controller.StartTime.ToUniversalTime() };
                        InstallJournal.Write(path, journal);
                    }
                }
                // prepareRecovery runs once this process is recorded as controller and before any
                // machine step.
                if (prepareRecovery is not null) await prepareRecovery();

                // The network step runs when a package is still registered, or when the journal
                // stopped at or before this step. requireActive is computed from the phase before
                // SetPhase overwrites it; reversing that order would always see
                // NetworkRemovalAttempted.
                if (current is not null || journal.Phase is "Preparing" or "NetworkRemovalAttempted" or "Active" or "Aborted" or "RecoveryRequired") {
                    if (current is not null) CandidateInstall.EnsureApplicationClosed(application);
                    var requireActive = current is not null && journal.Phase is "Preparing" or "Active" or "Aborted";
                    SetPhase("NetworkRemovalAttempted"); progress.Report("Windows retire l’accès réseau de cette version…");
                    try { await system.Machine(helper, manifest.MachineSHA256, MachineOperation.Remove, false); }
                    catch(Exception ex) { InstallationDiagnostics.Failure("uninstall-network", ex); SetPhase(requireActive && ex is Win32Exception { NativeErrorCode: 1223 } ? "Aborted" : "RecoveryRequired", ex.Message); throw; }
                    SetPhase("NetworkRemoved");
                }
                if (current is not null) {
                    // The phase is recorded before the package call, so an interrupted run resumes
                    // here. The registration is compared again because it may have changed since
                    // the first Inspect, and the application is closed again just before removal.
                    SetPhase("PackageRemovalAttempted");
                    try {
                        if (await system.Inspect() != current) throw new IOException("L'identité Windows a changé pendant le retrait.");
                        CandidateInstall.EnsureApplicationClosed(application);
                        await system.Remove(current);
                    } catch(Exception first) {
                        InstallationDiagnostics.Failure("uninstall-msix",first);
                        var remaining=await system.Inspect();
                        if(remaining is not null){
                            if(remaining!=current){SetPhase("RecoveryRequired",first.Message);throw;}
                            try{
                                // Any nonzero exit code from PrepareMachine is treated as needing
                                // a restart. EnsureDriverReady runs before the registration is
                                // compared once more.
                                var repair=await system.PrepareMachine(helper,manifest.MachineSHA256,true,manifest.MachineNetworkProtocol,manifest.LaboratoryOnly);if(repair.ExitCode!=0)throw new InstallationRestartRequiredException();system.EnsureDriverReady();
                                if(await system.Inspect() != current)throw new IOException("L'identité Windows a changé pendant la restauration réseau.");SetPhase("Active",first.Message);
                            }catch(Exception second){InstallationDiagnostics.Failure("install-rollback",second);
                                // If restoring network access also fails, both messages are joined
                                // into the journal's Error and a new IOException wraps the second
                                // failure.
                                SetPhase("RecoveryRequired",first.Message+"\n"+second.Message);throw new IOException("Le retrait n'est pas terminé. Frérèche est conservé, mais son accès réseau reste à rétablir.",second);
                            }
                            throw;
                        }
                    }
                }
                // No files are touched while any package is registered, whether this run removed
                // it or the journal was resumed with none.
                if(await system.Inspect()!=null)throw new IOException("Une identité Windows est encore présente. Aucun fichier n'a été supprimé.");
                SetPhase("PackageRemoved");
                // Shared program files are released only under machine payload protocol 1, and
                // only while this version still holds a claim. Exit code 3010 is the Windows
                // Installer success-with-reboot code and becomes a restart-required exception. The
                // claim is checked again afterwards, and if it remains, the phase stays
                // PayloadReleaseAttempted for a retry.
                if (manifest.MachinePayloadProtocol == 1) {
                    SetPhase("PayloadReleaseAttempted"); progress.Report("Windows retire les fichiers du programme qui ne sont plus utilisés par un autre compte…");
                    try {
                        if (system.HasPayloadClaim(manifest.Version)) {
                            var release = await system.Machine(helper, manifest.MachineSHA256, MachineOperation.ReleasePayload, false);
                            MachineClient.RequirePayloadTransaction(release, manifest.Version, MachineOperation.ReleasePayload);
                            if (release.ExitCode == 3010) throw new InstallationRestartRequiredException();
                            if (system.HasPayloadClaim(manifest.Version)) throw new IOException("La libération des fichiers communs n’est pas confirmée. Le retrait est conservé pour reprise.");
                        }
                    } catch (Exception ex) { InstallationDiagnostics.Failure("uninstall-payload", ex); SetPhase("PayloadReleaseAttempted", ex.Message); throw; }
                    SetPhase("PayloadReleased");
                }
                // Historical payloads are released outside phase tracking. A failure here
                // propagates with the phase left at PayloadReleased, or at PackageRemoved when
                // protocol 1 is not used.
                await system.ReleaseHistoricalPayloads(root, history);

                // An unresolved Dokany plan either waits for confirmation or is sent to the helper
                // with the plan's request id. Waiting returns a non-success outcome with its
                // message and phase DokanyPending. The result is validated and written before its
                // resolution is checked, so a later resume sees exactly what the helper reported.
                var dokanyPlan = journal.Dokany;
                if (dokanyPlan is not null && !dokanyPlan.Resolved) {
                    if (dokanyPlan.NeedsConfirmation) {
                        SetPhase("DokanyPending");
                        return new(false, [DokanyMessage(dokanyPlan.Result?.Status)], false, journal.KeepRemainingSettings, true, dokanyPlan.Result?.Status, false, false);
                    }
                    SetPhase("DokanyRemovalAttempted"); progress.Report("Windows examine puis retire Dokany selon votre choix…");
                    try {
                        system.EnsureMaintenanceIdle();
                        var dokanyResult = await system.RemoveDokany(helper, manifest.MachineSHA256, manifest.Version, dokanyPlan.Request, manifest.DokanyRemovalProtocol);
                        MachineClient.RequireDokanyResultProtocol(dokanyResult, manifest.DokanyRemovalProtocol);
                        // The diagnostic outcome is failed for a Failed status, ok when the result
                        // reports Dokany removed or absent, and unconfirmed otherwise.
                        Sysatia.Diagnostics.DiagnosticEvents.Record("uninstall-dokany", dokanyResult.Status == DokanyRemovalStatus.Failed ? "failed" : dokanyResult.RemovedOrAbsent ? "ok" : "unconfirmed", null, null, dokanyResult.Status == DokanyRemovalStatus.Failed ? "native" : "none", dokanyResult.InstallerCode, "msi", default, null);
                        var completedDokany = dokanyPlan with { Result = dokanyResult };
                        completedDokany.Validate();
                        journal = journal with { Dokany = completedDokany };
                        InstallJournal.Write(path, journal);
                        if (!completedDokany.Resolved) { SetPhase("DokanyPending"); return new(false, [DokanyMessage(dokanyResult.Status)], false, journal.KeepRemainingSettings, true, dokanyResult.Status, false, false); }
                    } catch (Exception ex) { InstallationDiagnostics.Failure("uninstall-dokany", ex); SetPhase("DokanyPending", ex.Message); throw; }
                }
                // Certificate removal follows the same pattern. It runs only once the Dokany plan
                // is resolved, because an unresolved plan returns above.
                var certificatePlan = journal.Certificate;
                if (certificatePlan is not null && !certificatePlan.Resolved) {
                    if (certificatePlan.NeedsConfirmation) {
                        SetPhase("CertificatePending");
                        return new(false, [], false, journal.KeepRemainingSettings, false, journal.Dokany?.Result?.Status, journal.Dokany?.ContinueWithoutRemoval == true, true, certificatePlan.Result?.Status);
                    }
                    SetPhase("CertificateRemovalAttempted"); progress.Report("Windows vérifie les autres installations avant de retirer la confiance accordée à Frérèche…");
                    try {
                        system.EnsureMaintenanceIdle();
                        // The helper receives the manifest's certificate hash together with the
                        // plan's request id.
                        var certificateResult = await system.RemoveCertificate(helper, manifest.MachineSHA256, manifest.Version, manifest.CertificateSHA256, certificatePlan.Request);
                        var completedCertificate = certificatePlan with { Result = certificateResult };
                        completedCertificate.Validate();
                        journal = journal with { Certificate = completedCertificate };
                        InstallJournal.Write(path, journal);
                        if (!completedCertificate.Resolved) { SetPhase("CertificatePending"); return new(false, [], false, journal.KeepRemainingSettings, false, journal.Dokany?.Result?.Status, journal.Dokany?.ContinueWithoutRemoval == true, true, certificateResult.Status); }
                    } catch (Exception ex) { InstallationDiagnostics.Failure("uninstall-certificate", ex); SetPhase("CertificatePending", ex.Message); throw; }
                }

                // From here every cleanup step is best effort. A failure adds a warning and sets
                // cleanupIncomplete instead of stopping, so later steps still run and the journal
                // ends in CleanupPending for a retry.
                var warnings = new List<string>();
                var cleanupIncomplete = false;
                // A step may also return a warning without throwing. That warning is reported but
                // does not mark cleanup incomplete.
                try { if (await system.RemoveStartMenu(root, Path.Combine(application, "Sysatia.exe")) is { } w) warnings.Add(w); }
                catch (Exception ex) { cleanupIncomplete = true; warnings.Add("Le raccourci Démarrer reste à retirer : " + ex.Message); }
                try { if (await system.RemoveDesktopShortcut(root, Path.Combine(application, "Sysatia.exe")) is { } w) warnings.Add(w); }
                catch (Exception ex) { cleanupIncomplete = true; warnings.Add("Le raccourci Bureau reste à retirer : " + ex.Message); }
                try { if (system.RemoveStartup(Path.Combine(application, "Sysatia.exe")) is { } w) warnings.Add(w); }
                catch (Exception ex) { cleanupIncomplete = true; warnings.Add("Le démarrage automatique reste à retirer : " + ex.Message); }
                progress.Report("Retrait des fichiers du logiciel. Vos dossiers et documents sont conservés…");
                // Program files are removed against the metadata snapshot taken when the journal
                // was created. Any files it retains become warnings.
                try { var result = await PayloadRemoval.Remove(root, manifest, journal.Metadata); if (result.Retained.Length != 0) { cleanupIncomplete = true; warnings.AddRange(result.Retained); } }
                catch (Exception ex) { cleanupIncomplete = true; warnings.Add(ex.Message); }
                // Historical release files are removed using the removal records captured at
                // journal creation. A journal without history passes an empty array.
                try { var retained = await ReleaseHistory.Remove(root, manifest, history, journal.History ?? []);
                    if (retained.Length != 0) { cleanupIncomplete = true; warnings.AddRange(retained); } }
                catch (Exception ex) { cleanupIncomplete = true; warnings.Add(ex.Message); }

                var settingsPending = false;
                // Settings are deleted only under a profile plan when the user has not chosen to
                // keep the rest. Older instances are closed again just before deletion. A partial
                // deletion sets settingsPending, which is what later allows the keep-remaining
                // choice.
                if (journal.Profile is not null && !journal.KeepRemainingSettings) {
                    progress.Report("Suppression des réglages de ce compte. Vos dossiers et documents sont conservés…");
                    try { ProfileUsage.EnsureOlderInstancesClosed(); var kept = await journal.Profile.Remove(profileDirectory); if (kept.Length != 0) { cleanupIncomplete = true; settingsPending = true; warnings.AddRange(kept); } }
                    catch (Exception ex) { cleanupIncomplete = true; settingsPending = true; warnings.Add("Les réglages restent à retirer : " + ex.Message); }
                }
                if (journal.KeepRemainingSettings) warnings.Add("Les réglages restants sont conservés à votre demande. Les réglages déjà supprimés n’ont pas été restaurés.");
                // The pointer files are deleted last, and only after every other cleanup step
                // succeeded, so an incomplete run keeps them for the checks a resume needs. Each
                // is passed to RemoveKnownFile with the length and hash recorded for it.
                // pending-install.json is first re-read to confirm it still has schema 1 and this
                // installation's id.
                if (!cleanupIncomplete) {
                    try { await PayloadRemoval.RemoveKnownFile(Path.Combine(root, "current.json"), journal.Current); var installation = InstallJournal.Pending(root); if (installation is not null) { if (installation.Id != journal.InstallationId) throw new IOException("Le suivi de l'installation a changé."); var ownPath = Path.Combine(root, "pending-install.json"); await PayloadRemoval.RemoveKnownFile(ownPath, SnapshotPointer(ownPath, journal.InstallationId)); } }
                    catch (Exception ex) { cleanupIncomplete = true; warnings.Add(ex.Message); }
                }
                // SettingsPending is changed only in memory here; the SetPhase write below
                // persists it. Complete is reached only when no cleanup step failed, and the
                // warnings are joined into the journal's Error.
                journal = journal with { SettingsPending = settingsPending };
                SetPhase(cleanupIncomplete ? "CleanupPending" : "Complete", warnings.Count == 0 ? null : string.Join("\n", warnings));
                return new(!cleanupIncomplete, [.. warnings], settingsPending, journal.KeepRemainingSettings, false, journal.Dokany?.Result?.Status, journal.Dokany?.ContinueWithoutRemoval == true, false, journal.Certificate?.Result?.Status, journal.Certificate?.ContinueWithoutRemoval == true);
            } finally { profileUsage?.Dispose(); }

            // Each call replaces Phase and Error together, so calling it without an error clears
            // one left by an earlier attempt. It reassigns the captured journal variable, so
            // fields changed by earlier with-expressions are written too. The file is written
            // before the diagnostic is logged.
            void SetPhase(string phase, string? error = null) {
                journal = journal! with { Phase = phase, Error = error };
                InstallJournal.Write(path, journal);
                InstallationDiagnostics.Phase(phase, true);
            }
        }
    }
    /// <summary>
    /// Older instances are closed and the directory is created before the exclusive lock is
    /// requested on it.
    /// </summary>
    private static ProfileUsage AcquireProfile(string directory) { ProfileUsage.EnsureOlderInstancesClosed(); Directory.CreateDirectory(directory); return ProfileUsage.Exclusive(directory); }
    /// <summary>
    /// Returns the options recorded in a verified journal, or null when no removal is pending.
    /// </summary>
    public static RemovalOptions? PendingOptions(PayloadManifest manifest, TrustedRelease[]? history = null, MaintenanceMsiIdentity? msiIdentity = null) => PendingPreferences(manifest, history, msiIdentity)?.Options;
    public static RemovalRecoveryToken? CaptureRecovery(PayloadManifest manifest, TrustedRelease[]? history, MaintenanceMsiIdentity? identity) => CaptureRecoveryAt(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia"), manifest, history, identity);
    public static Task PrepareRecoveryApplication(PayloadManifest manifest, TrustedRelease[]? history, MaintenanceMsiIdentity? identity, RemovalRecoveryToken expected, Func<Task> closeApplication) => PrepareRecoveryApplicationAt(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia"), manifest, history, identity, expected, closeApplication);
    /// <summary>
    /// Runs under the same lease and lock as RemoveAt. After the token is checked, closeApplication
    /// is called only when the journal is not yet Complete; a Complete journal means the
    /// application is already removed.
    /// </summary>
    internal static async Task PrepareRecoveryApplicationAt(string root, PayloadManifest manifest, TrustedRelease[]? history, MaintenanceMsiIdentity? identity, RemovalRecoveryToken expected, Func<Task> closeApplication)
    {
        using var rootProtection = ExecutableLease.ProtectDirectory(root);
        using var transaction = new FileStream(Path.Combine(root, "installation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        RequireRecoveryAt(root, manifest, history, identity, expected);
        if (CaptureRecoveryAt(root, manifest, history, identity)?.ApplicationRemoved == true) return;
        await closeApplication();
    }
    /// <summary>
    /// Returns null when no journal file exists. Otherwise the journal must verify against this
    /// manifest, history and identity, or Verify throws. ApplicationRemoved is true exactly when
    /// the phase is Complete.
    /// </summary>
    internal static RemovalRecoveryToken? CaptureRecoveryAt(string root, PayloadManifest manifest, TrustedRelease[]? history, MaintenanceMsiIdentity? identity)
    {
        var path = Path.Combine(root, "pending-removal.json");
        if (!PayloadRemoval.Exists(path)) return null;
        var journal = InstallJournal.Read<RemovalJournal>(path);
        journal.Verify(manifest, root, history ?? [], identity);
        return new(journal.Id, journal.InstallationId, journal.Phase == "Complete");
    }
    internal static void RequireRecoveryAt(string root, PayloadManifest manifest, TrustedRelease[]? history, MaintenanceMsiIdentity? identity, RemovalRecoveryToken expected)
    {
        var captured = CaptureRecoveryAt(root, manifest, history, identity);
        // A missing journal fails the check just as a different journal id or installation id
        // does.
        if (captured is null || captured.JournalId != expected.JournalId || captured.InstallationId != expected.InstallationId) throw new IOException("Cette désinstallation a changé ou est déjà terminée. Aucun nouveau retrait n’a été lancé. Fermez cette fenêtre.");
    }
    /// <summary>
    /// An expected token is checked first. A Complete journal is then rejected, so only final
    /// cleanup may follow an application removal that has finished.
    /// </summary>
    internal static void RequirePendingApplicationRemovalAt(string root, PayloadManifest manifest, TrustedRelease[]? history, MaintenanceMsiIdentity? identity, RemovalRecoveryToken? expected)
    {
        if (expected is not null) RequireRecoveryAt(root, manifest, history, identity, expected);
        var captured = CaptureRecoveryAt(root, manifest, history, identity);
        if (captured?.ApplicationRemoved == true) throw new IOException("Le retrait de l’application est déjà terminé. Reprenez uniquement son nettoyage final.");
    }
    /// <summary>
    /// Acts only while the journal is Aborted or Active, the two phases written when removal
    /// stopped with the package still registered. Other phases return without change. The per-user
    /// Run key is opened, or created if missing, and handed to the recovery bundle.
    /// </summary>
    public static async Task CancelScheduledRecovery(PayloadManifest manifest, TrustedRelease[]? history, MaintenanceMsiIdentity? identity, RemovalRecoveryToken expected)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia");
        using var protection = ExecutableLease.ProtectDirectory(root);
        using var transaction = new FileStream(Path.Combine(root, "installation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        RequireRecoveryAt(root, manifest, history, identity, expected);
        // The journal is read again after RequireRecoveryAt has verified it under the lock.
        var phase = InstallJournal.Read<RemovalJournal>(Path.Combine(root, "pending-removal.json")).Phase;
        if (phase is not "Aborted" and not "Active") return;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        await MaintenanceRecoveryBundle.FinishAt(root, manifest, identity, key);
    }
    public static RemovalPreferences? PendingPreferences(PayloadManifest manifest, TrustedRelease[]? history = null, MaintenanceMsiIdentity? msiIdentity = null) => PendingPreferencesAt(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia"), manifest, history, msiIdentity);
    /// <summary>
    /// Reports what a resumed removal would face. A journal without options reads as all choices
    /// false. The unresolved Dokany or certificate flag is set only when that plan is unresolved
    /// and the journal stopped in one of that plan's phases.
    /// </summary>
    internal static RemovalPreferences? PendingPreferencesAt(string root, PayloadManifest manifest, TrustedRelease[]? history = null, MaintenanceMsiIdentity? msiIdentity = null)
    {
        var path = Path.Combine(root, "pending-removal.json");
        if (!File.Exists(path)) return null;
        var journal = InstallJournal.Read<RemovalJournal>(path);
        journal.Verify(manifest, root, history ?? [], msiIdentity);
        var options = journal.Options ?? new(false, false, false);
        var settings = journal.SettingsPending;
        var unresolvedDokany = journal.Dokany is { Resolved: false } && journal.Phase is "DokanyRemovalAttempted" or "DokanyPending";
        var unresolvedCertificate = journal.Certificate is { Resolved: false } && journal.Phase is "CertificateRemovalAttempted" or "CertificatePending";
        return new(options, settings, journal.KeepRemainingSettings, unresolvedDokany, journal.Dokany?.Result?.Status, journal.Dokany?.ContinueWithoutRemoval == true, unresolvedCertificate, journal.Certificate?.Result?.Status, journal.Certificate?.ContinueWithoutRemoval == true);
    }
    /// <summary>
    /// Gate run before a new install; with no journal the install is allowed. A journal must be
    /// Complete, Aborted or Active with schema 1 to 5. Schemas 1 and 2 must lack an MSI identity
    /// and schema 3 must have one, while 4 and 5 may go either way. On success the journal is moved
    /// to a unique history-removal file, so a later RemoveAt starts a fresh removal.
    /// </summary>
    internal static void EnsureInstallAllowed(string root, IMaintenanceMsiState? msiState = null)
    {
        var path = Path.Combine(root, "pending-removal.json");
        if (!File.Exists(path)) return;
        var journal = InstallJournal.Read<RemovalJournal>(path);
        journal.ValidateDokany();
        if (journal.SchemaVersion is not (>= 1 and <= 5) || journal.SchemaVersion is not (4 or 5) && (journal.SchemaVersion == 3) != (journal.MsiIdentity is not null) || journal.Phase is not ("Complete" or "Aborted" or "Active") || !Guid.TryParseExact(journal.Id, "N", out _))
            throw new IOException("Terminez d'abord la désinstallation en cours. Vos fichiers sont conservés.");
        if (journal.MsiIdentity is not null) {
            MaintenanceMsiCompletion.ValidateIdentity(journal.MsiIdentity);
            msiState ??= WindowsMaintenanceMsiState.Instance;
            // For a Complete journal the maintenance MSI must be fully absent. For Aborted or
            // Active, only the Windows Installer must be idle.
            var activeMsi = journal.Phase == "Complete" ? !CompletedMsiAbsent(root, journal, msiState) : !msiState.IsInstallerIdle();
            if (activeMsi) throw new IOException("Windows n'a pas encore terminé le retrait de Frérèche. Attendez sa fin ou reprenez-le depuis les applications installées.");
        }
        // An interrupted removal left the previous installation in place. Its pending-install
        // record must still be Complete and match the journal's installation id and manifest hash.
        if (journal.Phase != "Complete") {
            var pending = InstallJournal.Pending(root);
            if (pending is not { Phase: "Complete" } || pending.Id != journal.InstallationId || pending.ManifestHash != journal.ManifestHash)
                throw new IOException("L'installation conservée doit être vérifiée avant la mise à jour.");
        } else {
            // After a complete removal, leftover recovery files for that version or a pending
            // maintenance finalization block reinstalling.
            if (PayloadRemoval.Exists(Path.Combine(root, "recovery", journal.Version))) throw new IOException("Terminez le nettoyage de la désinstallation précédente avant de réinstaller Frérèche. Ses fichiers de reprise sont conservés.");
            if (MaintenanceRegistration.PendingFinalization(root, journal.Version, journal.ManifestHash)) throw new IOException("Terminez le retrait depuis l'entrée Frérèche des applications installées ou avec la même fabrication de l'installateur.");
        }
        File.Move(path, Path.Combine(root, $"history-removal-{journal.Id}-{Guid.NewGuid():N}.json"));
    }
    internal static void RequireCompleted(string root, PayloadManifest manifest, TrustedRelease[]? history = null, MaintenanceMsiIdentity? msiIdentity = null)
    {
        var journal = InstallJournal.Read<RemovalJournal>(Path.Combine(root, "pending-removal.json"));
        journal.Verify(manifest, root, history ?? [], msiIdentity);
        // Throws unless the journal verifies against the given release, its phase is Complete and
        // no pending-install record remains.
        if (journal.Phase != "Complete" || InstallJournal.Pending(root) is not null)
            throw new IOException("Le retrait de l'application doit être terminé avant celui de son programme de maintenance.");
    }
    /// <summary>
    /// True only for a Complete journal without an MSI identity that belongs to this exact manifest
    /// and still has maintenance finalization pending. A journal from another manifest is not
    /// verified here and yields false.
    /// </summary>
    public static bool NeedsFinalization(PayloadManifest manifest, TrustedRelease[]? history = null)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia");
        if (!File.Exists(Path.Combine(root, "pending-removal.json"))) return false;
        var journal = InstallJournal.Read<RemovalJournal>(Path.Combine(root, "pending-removal.json"));
        if (journal.MsiIdentity is not null) return false;
        if (journal.ManifestHash == InstallJournal.Digest(manifest)) journal.Verify(manifest, root, history ?? [], null);
        return journal.Phase == "Complete" && journal.ManifestHash == InstallJournal.Digest(manifest) &&
               MaintenanceRegistration.PendingFinalization(root, journal.Version, journal.ManifestHash);
    }
    /// <summary>
    /// Hashes the file through an ExecutableLease and refuses files over 1 MiB (1,048,576 bytes).
    /// Convert.ToHexString yields 64 uppercase hex characters, the form Verify accepts.
    /// </summary>
    internal static PayloadFile Snapshot(string full, string relative)
    {
        using var lease = new ExecutableLease(full);
        if (lease.Stream.Length > 1024 * 1024) throw new IOException("Métadonnées d'installation trop volumineuses.");
        return new(relative, lease.Stream.Length, Convert.ToHexString(SHA256.HashData(lease.Stream)));
    }
    /// <summary>
    /// Confirms that pending-install.json still has schema 1 and the expected installation id
    /// before hashing it. JsonDocument.Parse reads the stream to its end, so Position is reset to
    /// zero; otherwise the hash would cover an empty remainder.
    /// </summary>
    private static PayloadFile SnapshotPointer(string full, string expectedId)
    {
        using var lease = new ExecutableLease(full);
        if (lease.Stream.Length > 1024 * 1024) throw new IOException("Suivi de l'installation trop volumineux.");
        using (var document = JsonDocument.Parse(lease.Stream)) if (document.RootElement.GetProperty("SchemaVersion").GetInt32() != 1 || document.RootElement.GetProperty("Id").GetString() != expectedId) throw new IOException("Le suivi de l'installation a changé. Il est conservé.");
        lease.Stream.Position = 0;
        return new("pending-install.json", lease.Stream.Length, Convert.ToHexString(SHA256.HashData(lease.Stream)));
    }
    public static bool NeedsDokanyRestart(PayloadManifest manifest, TrustedRelease[]? history = null, MaintenanceMsiIdentity? msiIdentity = null) => NeedsDokanyRestartAt(DefaultRoot(), manifest, history, msiIdentity, DokanyRestartObservation.Required);
    /// <summary>
    /// True only when the recorded Dokany result asked for a restart and the observe callback,
    /// given the request id and installer code, reports that one is still required.
    /// </summary>
    internal static bool NeedsDokanyRestartAt(string root, PayloadManifest manifest, TrustedRelease[]? history, MaintenanceMsiIdentity? msiIdentity, Func<string, int, bool> observe)
    {
        var journal = InstallJournal.Read<RemovalJournal>(Path.Combine(root, "pending-removal.json"));
        journal.Verify(manifest, root, history ?? [], msiIdentity);
        var dokany = journal.Dokany;
        return dokany?.Result?.Status == DokanyRemovalStatus.AcceptedRestartRequired && observe(dokany.Request, dokany.Result.InstallerCode);
    }
    /// <summary>
    /// Reinstalled and ConfirmationRequired share the confirmation text. Null and any unlisted
    /// status get the generic retry text.
    /// </summary>
    public static string DokanyMessage(DokanyRemovalStatus? status) => status switch { DokanyRemovalStatus.RestartRequired => "Windows demande un redémarrage. Redémarrez cet ordinateur, puis retrouvez Frérèche dans les applications installées de Windows et choisissez Désinstaller pour reprendre.", DokanyRemovalStatus.Unsupported => "La version ou l’installation de Dokany a changé. Elle n’a pas été retirée automatiquement. Vous pouvez terminer sans poursuivre son retrait.", DokanyRemovalStatus.ResidualService => "Le paquet Dokany n’est plus installé, mais son service reste présent. Redémarrez Windows puis réessayez, ou terminez sans poursuivre son retrait.", DokanyRemovalStatus.Reinstalled or DokanyRemovalStatus.ConfirmationRequired => "Dokany est présent après une précédente tentative. Confirmez à nouveau son retrait, ou terminez sans le poursuivre.", _ => "Le retrait de Dokany n’est pas terminé. Vous pouvez réessayer, ou terminer sans poursuivre son retrait." };
    public static string? PendingMsiFinalization(PayloadManifest current, MaintenanceMsiDescriptor? maintenance, TrustedRelease[]? history) => PendingMsiFinalizationAt(DefaultRoot(), current, maintenance, history, WindowsMaintenanceMsiState.Instance);
    /// <summary>
    /// Returns the version whose maintenance MSI still needs finalizing, or null. Null is also
    /// returned when all of these hold: the MSI is removed, its external application entry is
    /// absent (checked only under external UI protocol 1), and neither the cached MSI source nor a
    /// recovery bundle remains.
    /// </summary>
    internal static string? PendingMsiFinalizationAt(string root, PayloadManifest current, MaintenanceMsiDescriptor? maintenance, TrustedRelease[]? history, IMaintenanceMsiState state)
    {
        // A completed removal that no known release recognizes needs no finalization once it
        // proves fully absent.
        if (UncataloguedRemovalAlreadyComplete(root, current, maintenance, history, state)) return null;
        var target = ResolveMsiFinalization(root, current, maintenance, history);
        if (target is null) return null;
        var (release, _, _) = target.Value;
        if (state.IsRemoved(release.MsiMaintenance!.Identity)
            && (release.MsiMaintenance.ExternalUiProtocol != 1 || !state.HasExternalApplicationEntry(release.MsiMaintenance.Identity))
            && !PayloadRemoval.Exists(Path.Combine(root, "maintenance-sources", release.Manifest.Version, "Sysatia.Maintenance.msi"))
            && !PayloadRemoval.Exists(MaintenanceRecoveryBundle.Location(root, release.Manifest))) return null;
        return release.Manifest.Version;
    }
    /// <summary>
    /// Looks for a Complete MSI-backed journal that no release in the history or current build
    /// recognizes, by version, manifest hash, product code or package code; the codes are compared
    /// case-insensitively. Such a journal counts as done only if it passes the strict field checks,
    /// no recovery, pointer, version or maintenance path is left, and the MSI is confirmed absent.
    /// </summary>
    private static bool UncataloguedRemovalAlreadyComplete(string root, PayloadManifest current, MaintenanceMsiDescriptor? maintenance, TrustedRelease[]? history, IMaintenanceMsiState state)
    {
        InstallPayload.RequireOrdinaryUser();
        ReleaseHistory.Validate(current, history);
        if (maintenance is not null) MaintenanceMsiPackage.Validate(maintenance);
        var path = Path.Combine(root, "pending-removal.json");
        if (!PayloadRemoval.Exists(path)) return false;
        var journal = InstallJournal.Read<RemovalJournal>(path);
        if (journal.MsiIdentity is null || journal.Phase != "Complete") return false;
        if (history.Append(new(current, null) { MsiMaintenance = maintenance }).Any(r => r.Manifest.Version == journal.Version || InstallJournal.Digest(r.Manifest) == journal.ManifestHash ||
            (r.MsiMaintenance is not null && (string.Equals(r.MsiMaintenance.Identity.ProductCode, journal.MsiIdentity.ProductCode, StringComparison.OrdinalIgnoreCase) || string.Equals(r.MsiMaintenance.Identity.PackageCode, journal.MsiIdentity.PackageCode, StringComparison.OrdinalIgnoreCase)))))
            return false;
        ValidateCompletedMsiObservation(journal);
        InstallationLocation.RequirePhysicalPath(root);
        if (PayloadRemoval.Exists(Path.Combine(root, "recovery", journal.Version))) return false;
        foreach (var relative in new[] { "current.json", "pending-install.json", Path.Combine("versions", journal.Version), Path.Combine("maintenance", journal.Version) })
            if (PayloadRemoval.Exists(Path.Combine(root, relative))) return false;
        return CompletedMsiAbsent(root, journal, state);
    }
    private static void ValidateCompletedMsiObservation(RemovalJournal journal)
    {
        journal.ValidateDokany();
        if (journal.SchemaVersion is < 3 or > 5 || journal.Phase != "Complete" || journal.Error is not null || !Guid.TryParseExact(journal.Id, "N", out var id) || id == Guid.Empty ||
            !Guid.TryParseExact(journal.InstallationId, "N", out var installation) || installation == Guid.Empty || journal.ManifestHash?.Length != 64 ||
            !journal.ManifestHash.All(char.IsAsciiHexDigit) || !Version.TryParse(journal.Version, out var version) || version.Revision < 0 || version.ToString(4) != journal.Version ||
            new[] { version.Major, version.Minor, version.Build, version.Revision }.Any(v => v is < 0 or > ushort.MaxValue))
            throw new IOException("Le suivi du retrait doit être vérifié avant de continuer. Vos fichiers sont conservés.");
        MaintenanceMsiCompletion.ValidateIdentity(journal.MsiIdentity);
    }
    /// <summary>
    /// The MSI counts as absent only when Windows reports it removed, the installer is idle, no
    /// external application entry remains and the cached maintenance MSI for that version is gone.
    /// </summary>
    private static bool CompletedMsiAbsent(string root, RemovalJournal journal, IMaintenanceMsiState state)
    {
        ValidateCompletedMsiObservation(journal);
        return state.IsRemoved(journal.MsiIdentity!) && state.IsInstallerIdle() && !state.HasExternalApplicationEntry(journal.MsiIdentity!) &&
            !PayloadRemoval.Exists(Path.Combine(root, "maintenance-sources", journal.Version, "Sysatia.Maintenance.msi"));
    }
    public static Task FinalizeMsiRemoval(PayloadManifest current, MaintenanceMsiDescriptor? maintenance, TrustedRelease[]? history, string? currentSource, IProgress<string> progress, RemovalRecoveryToken? expectedRecovery = null) => FinalizeMsiRemovalAt(DefaultRoot(), current, maintenance, history, currentSource, progress, new WindowsInstallationSystem(), expectedRecovery, FinishRegisteredRecovery);
    /// <summary>
    /// Under the lease and lock, resolves the single release that installed the journal's MSI and
    /// checks that no controller or maintenance is running. It requires the removal to be Complete
    /// with no package registered, then finalizes the MSI. The journal is archived to a
    /// history-removal file only if neither finalization nor finishRecovery changed it.
    /// </summary>
    internal static async Task FinalizeMsiRemovalAt(string root, PayloadManifest current, MaintenanceMsiDescriptor? maintenance, TrustedRelease[]? history, string? currentSource, IProgress<string> progress, IInstallationSystem system, RemovalRecoveryToken? expectedRecovery = null, Func<string, PayloadManifest, MaintenanceMsiIdentity, Task>? finishRecovery = null)
    {
        InstallPayload.RequireOrdinaryUser();
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Checked before the lock is opened, because FileMode.OpenOrCreate creates the lock file
        // but not its directory.
        if (!Directory.Exists(root)) throw new IOException("Aucune désinstallation à reprendre à cet emplacement. Fermez puis relancez l'installateur.");
        InstallationLocation.RequirePhysicalPath(root);
        using var rootProtection = ExecutableLease.ProtectDirectory(root);
        using var transaction = new FileStream(Path.Combine(root, "installation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (expectedRecovery is not null) RequireRecoveryAt(root, current, history, maintenance?.Identity, expectedRecovery);
        var target = ResolveMsiFinalization(root, current, maintenance, history) ?? throw new IOException("L'état du retrait a changé. Fermez puis relancez l'installateur pour le vérifier.");
        var (release, older, journal) = target;
        system.EnsureRecoveryIdle(journal.ControllerPid, journal.ControllerStartedUtc);
        system.EnsureMaintenanceIdle();
        RequireCompleted(root, release.Manifest, older, release.MsiMaintenance!.Identity);
        MaintenanceMsiRetirement.RequireHistoryRetired(release.Manifest, older);
        if (await system.Inspect() is not null) throw new IOException("Une installation de Frérèche est encore présente. Elle est conservée ; le retrait interrompu ne sera pas finalisé.");
        progress.Report("Windows termine le retrait de Frérèche. Vos documents sont conservés ; le choix de conservation des réglages reste inchangé…");
        // The caller's MSI source is passed only when the release being finalized is the current
        // build. For an older release, null is passed.
        await system.FinalizeMaintenanceMsi(root, release.Manifest, release.MsiMaintenance, release.Manifest.Version == current.Version ? currentSource : null);
        if (await system.Inspect() is not null) throw new IOException("L'état de Frérèche a changé pendant le retrait. Cette installation est conservée.");
        // RequireCompleted is repeated after finalization, so a journal that finalization changed
        // or invalidated is caught before archiving.
        RequireCompleted(root, release.Manifest, older, release.MsiMaintenance.Identity);
        var path = Path.Combine(root, "pending-removal.json");
        // The journals are compared as serialized JSON. Record equality would compare their array
        // members by reference, so two identical journals read separately would never be equal.
        if (JsonSerializer.Serialize(InstallJournal.Read<RemovalJournal>(path)) != JsonSerializer.Serialize(journal)) throw new IOException("Le suivi du retrait a changé. Il est conservé pour vérification.");
        if (finishRecovery is not null) await finishRecovery(root, release.Manifest, release.MsiMaintenance.Identity);
        if (JsonSerializer.Serialize(InstallJournal.Read<RemovalJournal>(path)) != JsonSerializer.Serialize(journal)) throw new IOException("Le suivi du retrait a changé pendant le nettoyage. Il est conservé.");
        File.Move(path, Path.Combine(root, $"history-removal-{journal.Id}-{Guid.NewGuid():N}.json"));
    }
    /// <summary>
    /// Does nothing when no recovery bundle exists for this manifest. Otherwise it requires the
    /// installer idle, the MSI removed and no external entry before finishing the bundle with the
    /// per-user Run key.
    /// </summary>
    private static async Task FinishRegisteredRecovery(string root, PayloadManifest manifest, MaintenanceMsiIdentity identity)
    {
        if (!PayloadRemoval.Exists(MaintenanceRecoveryBundle.Location(root, manifest))) return;
        var state = WindowsMaintenanceMsiState.Instance;
        if (!state.IsInstallerIdle() || !state.IsRemoved(identity) || state.HasExternalApplicationEntry(identity)) throw new IOException("Windows n’a pas confirmé la fin du retrait. La copie de reprise est conservée.");
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        await MaintenanceRecoveryBundle.FinishAt(root, manifest, identity, key);
    }
    /// <summary>
    /// Searches the history plus the current build, carrying the supplied maintenance descriptor,
    /// for the release whose version, manifest hash and MSI identity all match the journal. Returns
    /// null when there is no journal or it is not a Complete MSI removal. The returned older array
    /// is the history the journal is verified against.
    /// </summary>
    private static (TrustedRelease Release, TrustedRelease[] Older, RemovalJournal Journal)? ResolveMsiFinalization(string root, PayloadManifest current, MaintenanceMsiDescriptor? maintenance, TrustedRelease[]? history)
    {
        InstallPayload.RequireOrdinaryUser();
        ReleaseHistory.Validate(current, history);
        if (maintenance is not null) MaintenanceMsiPackage.Validate(maintenance);
        var path = Path.Combine(root, "pending-removal.json");
        if (!PayloadRemoval.Exists(path)) return null;
        var journal = InstallJournal.Read<RemovalJournal>(path);
        if (journal.MsiIdentity is null || journal.Phase != "Complete") return null;
        var releases = history.Append(new(current, null) { MsiMaintenance = maintenance })
            .Where(r => r.Manifest.Version == journal.Version && InstallJournal.Digest(r.Manifest) == journal.ManifestHash && r.MsiMaintenance?.Identity == journal.MsiIdentity)
            .ToArray();
        // Fail closed when no concrete release proves the same maintenance transaction.
        if (releases is not [{ MsiMaintenance.RetirementProtocol: 1 }]) throw new IOException("Relancez la fabrication de l'installateur qui a installé cette version pour terminer son retrait. Vos fichiers sont conservés.");
        var release = releases[0];
        var older = history.Where(r => Version.Parse(r.Manifest.Version) < Version.Parse(release.Manifest.Version)).ToArray();
        journal.Verify(release.Manifest, root, older, release.MsiMaintenance.Identity);
        return (release, older, journal);
    }
    private static string DefaultRoot() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia");
    public static Task VerifyMsiRemoval(PayloadManifest manifest, MaintenanceMsiIdentity identity, TrustedRelease[]? history, string root) => VerifyMsiRemovalAt(manifest, identity, history, root, new WindowsInstallationSystem());
    /// <summary>
    /// Checks that an MSI-backed removal left nothing behind. The journal must be Complete, no
    /// package registered, neither pointer file present, and no user or metadata file left in any
    /// version directory of the current or historical releases. RequireCompleted runs again at the
    /// end, so a journal changed during the scan is caught.
    /// </summary>
    internal static async Task VerifyMsiRemovalAt(PayloadManifest manifest, MaintenanceMsiIdentity identity, TrustedRelease[]? history, string root, IInstallationSystem system)
    {
        InstallPayload.RequireOrdinaryUser();
        CandidateInstall.ValidateRelease(manifest);
        ReleaseHistory.Validate(manifest, history);
        MaintenanceMsiCompletion.ValidateIdentity(identity);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        InstallationLocation.RequirePhysicalPath(root);
        using var protection = ExecutableLease.ProtectDirectory(root);
        RequireCompleted(root, manifest, history, identity);
        var recoveryJournal = InstallJournal.Read<RemovalJournal>(Path.Combine(root, "pending-removal.json"));
        system.EnsureRecoveryIdle(recoveryJournal.ControllerPid, recoveryJournal.ControllerStartedUtc);
        MaintenanceMsiRetirement.RequireHistoryRetired(manifest, history);
        if (await system.Inspect() is not null) throw new IOException("Une installation de Frérèche est encore inscrite dans Windows. Sa maintenance est conservée.");
        foreach (var relative in new[] { "current.json", "pending-install.json" })
            if (PayloadRemoval.Exists(Path.Combine(root, relative)))
                throw new IOException("Le suivi d'une installation est encore présent. Sa maintenance est conservée.");
        // Each existing version directory is leased while it is scanned. Manifest paths use
        // forward slashes and are converted to the local separator before the existence check.
        foreach (var release in history.Select(r => r.Manifest).Append(manifest)) {
            var version = Path.Combine(root, "versions", release.Version);
            if (!PayloadRemoval.Exists(version)) continue;
            using var _ = ExecutableLease.ProtectDirectory(version);
            foreach (var relative in InstallationLayout.UserFiles(release).Select(f => f.Path).Concat(["payload.json", "machine-result.json", "installation-owner.json"]))
                if (PayloadRemoval.Exists(Path.Combine(version, relative.Replace('/', Path.DirectorySeparatorChar))))
                    throw new IOException($"Des fichiers de Frérèche restent à retirer. Sa maintenance est conservée : {release.Version}/{relative}");
        }
        RequireCompleted(root, manifest, history, identity);
    }

    /// <summary>
    /// Persisted as pending-removal.json. Properties added by later schemas are omitted when null
    /// or false, so a journal that never used them serializes without them.
    /// </summary>
    private sealed record RemovalJournal(
        int SchemaVersion,
        string Id,
        string Version,
        string ManifestHash,
        string InstallationId,
        PackageRegistration? Original,
        PayloadFile Current,
        PayloadFile[] Metadata,
        string Phase,
        int ControllerPid,
        DateTime ControllerStartedUtc,
        string? Error,
        string? HistoryHash = null,
        HistoricalRemoval[]? History = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MaintenanceMsiIdentity? MsiIdentity = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RemovalOptions? Options = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ProfileRemovalPlan? Profile = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SettingsPending = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool KeepRemainingSettings = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DokanyRetirementPlan? Dokany = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CertificateRetirementPlan? Certificate = null)
    {
        /// <summary>
        /// Checks that options, schema and plans agree. A Dokany plan exists exactly when
        /// RemoveDokany was chosen, and outside schema 5 exactly when the schema is 4. A
        /// certificate plan exists exactly when RemoveCertificate was chosen and exactly when the
        /// schema is 5. Complete needs every plan resolved, and a Dokany or certificate phase needs
        /// its plan: schema 5 with both plans passes, schema 4 with a certificate plan fails.
        /// </summary>
        internal void ValidateDokany()
        {
            if ((Options?.RemoveDokany == true) != (Dokany is not null) || SchemaVersion != 5 && (SchemaVersion == 4) != (Dokany is not null)) throw new IOException("Le choix de retrait Dokany et son suivi ne correspondent pas.");
            Dokany?.Validate();
            if (Phase == "Complete" && Dokany is not null && !Dokany.Resolved) throw new IOException("Le retrait Dokany choisi reste à terminer.");
            if (Phase is "DokanyPending" or "DokanyRemovalAttempted" && Dokany is null) throw new IOException("Le suivi Dokany manque.");
            if ((Options?.RemoveCertificate == true) != (Certificate is not null) || SchemaVersion == 5 != (Certificate is not null)) throw new IOException("Le choix de retrait du certificat et son suivi ne correspondent pas.");
            Certificate?.Validate();
            if (Phase == "Complete" && Certificate is not null && !Certificate.Resolved) throw new IOException("Le retrait du certificat choisi reste à terminer.");
            if (Phase is "CertificatePending" or "CertificateRemovalAttempted" && Certificate is null) throw new IOException("Le suivi du certificat manque.");
        }

        /// <summary>
        /// Binds a journal to the caller's manifest, root, history and MSI identity. Beyond
        /// ValidateDokany, it checks protocol support for recorded plans. A profile plan must exist
        /// exactly when settings removal was chosen, and SettingsPending and KeepRemainingSettings
        /// must never both be set.
        /// </summary>
        internal void Verify(PayloadManifest manifest, string root, TrustedRelease[] history, MaintenanceMsiIdentity? msiIdentity = null)
        {
            ReleaseHistory.Validate(manifest, history);
            ValidateDokany();
            if (Dokany is not null) { MachineClient.RequireDokanyProtocol(manifest.DokanyRemovalProtocol); if (Dokany.Result is not null) MachineClient.RequireDokanyResultProtocol(Dokany.Result, manifest.DokanyRemovalProtocol); }
            if (Certificate is not null && manifest.CertificateRemovalProtocol != 1) throw new IOException("Le retrait du certificat n’appartient pas à cette fabrication.");
            if ((Options?.RemoveSettings == true) != (Profile is not null)) throw new IOException("Le choix de conservation et le suivi des réglages ne correspondent pas.");
            Profile?.Validate();
            if ((SettingsPending || KeepRemainingSettings) && Profile is null || SettingsPending && KeepRemainingSettings) throw new IOException("Le choix de conservation des réglages restants est invalide.");
            if (msiIdentity is not null) MaintenanceMsiCompletion.ValidateIdentity(msiIdentity);
            // ownerVerified recomputes the schema from the plans and identity, so a journal with
            // an MSI identity and no plans must be schema 3. It also requires the same history
            // digest, history records present exactly when history is non-empty, and a positive
            // controller pid with a UTC start time. This manifest's version and hash must match,
            // as must an Original registration for this version's application path.
            var ownerVerified = SchemaVersion == (Certificate is not null ? 5 : Dokany is not null ? 4 : msiIdentity is not null ? 3 : history.Length == 0 ? 1 : 2) &&
                MsiIdentity == msiIdentity &&
                HistoryHash == ReleaseHistory.Digest(history) &&
                (history.Length == 0 ? History is null : History is not null) &&
                Guid.TryParseExact(Id, "N", out _) &&
                Guid.TryParseExact(InstallationId, "N", out _) &&
                ControllerPid > 0 &&
                ControllerStartedUtc.Kind == DateTimeKind.Utc &&
                Version == manifest.Version &&
                ManifestHash == InstallJournal.Digest(manifest) &&
                InstalledPayload.Matches(Original, manifest, InstallationLayout.Application(manifest, Path.Combine(root, "versions", Version)));
            // The phase must be one of the names SetPhase and the recovery choices write.
            // Snapshots must use the fixed file names, with no duplicate metadata paths under
            // case-insensitive comparison and at most three entries. Lengths must lie from 0 to 1
            // MiB, and hashes must be 64 hex characters.
            if (!ownerVerified || Phase is not ("Preparing" or "Active" or "Aborted" or "NetworkRemovalAttempted" or "PackageRemovalAttempted" or
                "PayloadReleaseAttempted" or "NetworkRemoved" or "PackageRemoved" or "CleanupPending" or "PayloadReleased" or
                "RecoveryRequired" or "Complete" or "DokanyRemovalAttempted" or "DokanyPending" or "CertificateRemovalAttempted" or "CertificatePending") ||
                Current.Path != "current.json" || Metadata.Length > 3 || Metadata.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Metadata.Length ||
                Metadata.Any(f => f.Path is not ("payload.json" or "machine-result.json" or "installation-owner.json")) ||
                new[] { Current }.Concat(Metadata).Any(f => f.Length < 0 || f.Length > 1024 * 1024 || f.SHA256.Length != 64 || !f.SHA256.All(char.IsAsciiHexDigit)))
                throw new IOException("Le suivi de désinstallation doit être vérifié. Aucun fichier n'a été supprimé.");
            ReleaseHistory.VerifyScope(history, History ?? []);
        }
    }
}
