/*
 * Lets the user pick what to remove along with the application (settings, the bundled Dokany
 * driver, the signing certificate), runs the removal through CandidateRemoval on a background
 * task, and turns each outcome into status text and a set of recovery buttons. The constructor
 * captures a recovery token when an MSI identity comes without a controller. If an interrupted
 * removal is pending, it restores that removal's options into locked checkboxes. Every button ends
 * in Run or RestartWindows, both guarded by the working flag, and restartRequired decides which of
 * the two the primary button calls. Run's finally block re-reads the pending preferences to decide
 * which recovery buttons stay visible, and Closed disposes the diagnostics session and both MSI
 * protections.
 */
using Sysatia.Installation;
using Sysatia.Diagnostics;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Sysatia.Setup;

internal sealed class RemovalWindow : Window
{
    private readonly PayloadManifest manifest;
    private readonly string container;
    private readonly TrustedRelease[] history;
    private readonly InstallationBrokerPackage? broker;
    private readonly MaintenanceMsiIdentity? msiIdentity;
    /// <summary>
    /// The caller may pass this in, or Run creates it lazily with ??=. In external-UI mode it is
    /// disposed and nulled after each attempt, so it cannot be readonly.
    /// </summary>
    private MaintenanceMsiController? msiProtection;
    /// <summary>
    /// When true, this window also prepares maintenance protection through MaintenanceMsiExternalUi
    /// and finalizes the MSI removal itself through FinalizeExternalRemoval.
    /// </summary>
    private readonly bool externalUi;
    /// <summary>
    /// Makes Run create temporaryProtection with ProtectRecovery instead of Protect.
    /// </summary>
    private readonly bool resumeRemoval;
    /// <summary>
    /// Holds the journal and installation ids. Before removing, Run captures a fresh token and
    /// throws if either id differs from these. After each removal the token is captured again.
    /// </summary>
    private RemovalRecoveryToken? recoveryToken;
    /// <summary>
    /// Created lazily in Run, only in external-UI mode and only when knownRecovery is absent;
    /// disposed when the window closes.
    /// </summary>
    private MaintenanceMsiExternalUi? temporaryProtection;
    private readonly MaintenanceRecoveryContext? knownRecovery;
    /// <summary>
    /// Once true in external-UI mode, a later Run skips CandidateRemoval.Remove and goes straight
    /// to finalizing.
    /// </summary>
    private bool applicationRemoved;
    /// <summary>
    /// This field and the four below record the last known outcome. A result or non-null pending
    /// preferences overwrite them, and a null pending value keeps them as they are.
    /// </summary>
    private bool remainingSettingsKept;
    private bool dokanyContinuedWithoutRemoval;
    private DokanyRemovalStatus? dokanyStatus;
    private bool certificateContinuedWithoutRemoval;
    private CertificateRemovalStatus? certificateStatus;
    /// <summary>
    /// Shown both when an interrupted removal is restored with settings pending and when an outcome
    /// reports settings pending.
    /// </summary>
    private const string SettingsRecoveryText =
        "Certains réglages n’ont pas pu être supprimés. Vous pouvez réessayer, ou conserver ces éléments restants et terminer. Les réglages déjà supprimés ne seront pas restaurés. Vos documents restent conservés.";
    /// <summary>
    /// Run reads this box and the two below into RemovalOptions at the start of every attempt, so a
    /// restored removal keeps its choices only because ShowPendingRemoval locks them.
    /// </summary>
    private readonly CheckBox removeSettings = new()
    {
        Content = new StackPanel { Children = { Text("Réinitialiser Frérèche sur cet ordinateur", Font.TitleSize, "Ink"),
            Text("Accessibilité, estimation des temps de lecture, volume, raccourcis, favoris et ouvrages récents sur cet ordinateur.", Font.SmallSize, "TextSecondary") } }
    };
    private readonly CheckBox removeDokany = new()
    {
        Content = new StackPanel { Children = { Text("Retirer le pilote Dokany fourni avec Frérèche", Font.TitleSize, "Ink"),
            Text("Laissez ce choix décoché si une autre application installée sur cet ordinateur utilise Dokany.", Font.SmallSize, "TextSecondary") } }
    };
    private readonly CheckBox removeCertificate = new()
    {
        Content = new StackPanel { Children = { Text("Retirer le certificat de signature fourni avec Frérèche", Font.TitleSize, "Ink"),
            Text("Vérifiez qu’aucun logiciel du fabricant ou d’un tiers ne comporte une signature lisible avec ce certificat.", Font.SmallSize, "TextSecondary") } }
    };
    private readonly Button continueWithoutCertificate;
    private readonly Button confirmCertificate;
    private readonly Button continueWithoutDokany;
    private readonly Button confirmDokany;
    /// <summary>
    /// The single status line for every step; the Progress callback in Run writes
    /// CandidateRemoval's updates into it.
    /// </summary>
    private readonly TextBlock status = Text("Opération en attente.", Font.BodySize, "TextSecondary");
    /// <summary>
    /// The primary button: Run shows it again on an incomplete outcome and hides it on completion,
    /// and UpdateResultActions relabels it for a retry or a restart.
    /// </summary>
    private readonly Button remove = new() { Content = "Désinstaller", Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// IsCancel lets Escape close the window too; the Closing handler cancels that close while an
    /// operation is running.
    /// </summary>
    private readonly Button close = new() { Content = "Fermer", IsCancel = true };
    /// <summary>
    /// Visible only while settings removal is pending; it reruns the removal with
    /// preserveRemainingSettings set.
    /// </summary>
    private readonly Button keepRemaining = new() {
        Content = "Conserver les réglages restants", Visibility = Visibility.Collapsed
    };
    private readonly ProgressBar progress = new();
    /// <summary>
    /// True for the whole of Run and RestartWindows. It blocks re-entry from any button and cancels
    /// window closing.
    /// </summary>
    private bool working;
    /// <summary>
    /// Makes RunPrimaryAction call RestartWindows instead of Run, and switches the button labels in
    /// UpdateResultActions.
    /// </summary>
    private bool restartRequired;
    /// <summary>
    /// Tells a restart needed after a finished removal apart from one needed mid-removal; only the
    /// wording of the restart messages depends on it.
    /// </summary>
    private bool removalFinalized;
    private Func<Task>? requestWindowsRestart = WindowsRestart.Request;
    /// <summary>
    /// Stays completed unless the recovery capture in the constructor throws an IOException. When
    /// it is faulted, Run returns at once, so the window can only show the failure.
    /// </summary>
    private readonly Task preparationTask = Task.CompletedTask;
    private readonly DiagnosticSession? diagnostics;

    /// <summary>
    /// Starts at 1, becomes 0 only on a complete outcome, and becomes 1223 when ShowFailure sees a
    /// cancelled authorization.
    /// </summary>
    public int ExitCode { get; private set; } = 1;

    public RemovalWindow(PayloadManifest manifest, string container,
        TrustedRelease[] history, InstallationBrokerPackage? broker, MaintenanceMsiIdentity? msiIdentity,
        MaintenanceMsiController? msiProtection, bool externalUi, bool resumeRemoval,
        RemovalRecoveryAuthority? recoveryAuthority = null)
    {
        this.manifest = manifest;
        this.container = container;
        this.history = history;
        this.broker = broker;
        this.msiIdentity = msiIdentity;
        this.msiProtection = msiProtection;
        this.externalUi = externalUi;
        this.resumeRemoval = resumeRemoval;
        // A recovery token is captured only for an MSI identity without a controller. An
        // IOException is stored in preparationTask instead of escaping, so the window still opens
        // and reports it.
        if (msiIdentity != null && msiProtection == null)
        {
            try { recoveryToken = CandidateRemoval.CaptureRecovery(manifest, history, msiIdentity); }
            catch (IOException ex) { preparationTask = Task.FromException(ex); }
        }
        // The maintenance recovery context needs a token, so it exists only when the capture above
        // returned one and the build's recovery authority was handed in. It pins every file of
        // this setup's runtime copy until the window closes.
        if (msiIdentity != null && msiProtection == null && recoveryToken != null && recoveryAuthority != null)
        {
            knownRecovery = MaintenanceRecoveryContext.Open(recoveryAuthority, manifest, history, AppContext.BaseDirectory);
        }
        Title = "Désinstaller Frérèche";
        Width = 600;
        Padding = new Thickness(32, 28, 32, 24);

        continueWithoutDokany = new Button
        {
            Content = "Conserver Dokany temporairement", Visibility = Visibility.Collapsed
        };
        confirmDokany = new Button
        {
            Content = "Accepter le redémarrage Windows",
            Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed
        };
        continueWithoutCertificate = new Button
        {
            Content = "Conserver le certificat temporairement", Visibility = Visibility.Collapsed
        };
        confirmCertificate = new Button
        {
            Content = "Retirer le certificat",
            Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed
        };
        // The styles come first. Both irreversible confirmations take the error colour through
        // Danger.
        SetupSurface.Primary(remove);
        Danger(confirmDokany);
        Danger(confirmCertificate);
        foreach (var option in new[] { removeSettings, removeDokany, removeCertificate })
        {
            option.Margin = new Thickness(0, 0, 0, 12);
        }
        // All seven action buttons share one right-aligned WrapPanel, and their Visibility decides
        // which appear. The recovery buttons start collapsed.
        Content = SetupSurface.Compose(this, "Désinstaller Frérèche", new TextBlock
        {
            Text = "Voici ce qui sera supprimé du poste. Vos documents, réglages et ouvrages ajoutés restent en place sauf si vous cochez une option ci-dessous."
        }, new StackPanel { Children = { removeSettings, removeDokany, removeCertificate } },
            new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { continueWithoutDokany, remove, keepRemaining, close, confirmDokany, continueWithoutCertificate, confirmCertificate }
            }, status, progress);
        // The progress bar starts idle; only Run turns it on.
        SetupSurface.Busy(progress, false);

        // The primary button goes through RunPrimaryAction, so the same button restarts Windows
        // once a restart is required.
        remove.Click += async (_, _) => await RunPrimaryAction();
        close.Click += (_, _) => Close();
        keepRemaining.Click += async (_, _) => await Run(preserveRemainingSettings: true);
        // Each recovery button reruns the removal with one explicit choice while the other choices
        // keep their Retry defaults.
        continueWithoutDokany.Click += async (_, _) => await Run(dokanyRecovery: DokanyRecoveryChoice.ContinueWithoutRemoval);
        confirmDokany.Click += async (_, _) => await Run(dokanyRecovery: DokanyRecoveryChoice.ConfirmNewRequest);
        continueWithoutCertificate.Click += async (_, _) => await Run(certificateRecovery: CertificateRecoveryChoice.ContinueWithoutRemoval);
        confirmCertificate.Click += async (_, _) => await Run(certificateRecovery: CertificateRecoveryChoice.ConfirmNewRequest);
        Closing += (_, e) => { if (working) { e.Cancel = true;
            status.Text = "Windows termine l’opération en cours. Attendez son résultat avant de fermer cette fenêtre."; } };
        // The diagnostics session is disposed in Closed, and SetupDiagnosticClose ties it to this
        // window.
        diagnostics = DiagnosticEvents.Start(AppearancePreference.DefaultConfiguration, manifest.Version, "uninstaller",
            manifest.Version);
        SetupDiagnosticClose.Attach(this, diagnostics);
        // Nulling the protections after disposal turns the later ?.Dispose calls in Run into
        // no-ops.
        Closed += (_, _) =>
        {
            diagnostics?.Dispose();
            msiProtection?.Dispose();
            msiProtection = null;
            temporaryProtection?.Dispose();
            temporaryProtection = null;
        };
        // A failed preparation is shown at once; an interrupted removal shows the choices it keeps.
        if (preparationTask.Exception?.InnerException is { } failure)
        {
            ShowFailure(failure);
        }
        else if (CandidateRemoval.PendingPreferences(manifest, history, msiIdentity) is { } pending)
        {
            ShowPendingRemoval(pending);
        }
    }

    /// <summary>
    /// The sizes of the option texts: a title, and its explanation below it.
    /// </summary>
    private static class Font
    {
        internal const double BodySize = 14, TitleSize = 15, SmallSize = 12;
    }

    /// <summary>
    /// The brush is a resource key, and SetResourceReference makes the foreground follow that
    /// resource if it changes. Wrapping lets long explanations fit the fixed window width.
    /// </summary>
    private static TextBlock Text(string text, double size, string brush)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>
    /// A confirmation that cannot be undone: the primary look, on the error colour.
    /// </summary>
    private static void Danger(Button button)
    {
        SetupSurface.Primary(button);
        button.SetResourceReference(BackgroundProperty, "ErrorInk");
    }

    /// <summary>
    /// Run builds its options from the checkboxes, so this copies the remembered options into them
    /// and disables them, keeping the resumed removal on the same choices. Later checks overwrite
    /// the status text: certificate wins over Dokany, and Dokany over settings. With settings and
    /// certificate both pending, for example, the certificate message shows while the keep button
    /// stays visible.
    /// </summary>
    private void ShowPendingRemoval(RemovalPreferences pending)
    {
        restartRequired = false;
        removalFinalized = false;
        removeSettings.IsChecked = pending.Options.RemoveSettings;
        removeSettings.IsEnabled = false;
        removeDokany.IsChecked = pending.Options.RemoveDokany;
        removeDokany.IsEnabled = false;
        removeCertificate.IsChecked = pending.Options.RemoveCertificate;
        removeCertificate.IsEnabled = false;
        remainingSettingsKept = pending.RemainingSettingsKept;
        remove.Content = "Reprendre la désinstallation";
        close.Content = "Fermer";
        SetDokanyRecovery(pending);
        SetCertificateRecovery(pending);
        if (pending.SettingsPending)
        {
            keepRemaining.Visibility = Visibility.Visible;
            status.Text = SettingsRecoveryText;
        }
        if (pending.DokanyPending)
        {
            status.Text = pending.DokanyStatus == DokanyRemovalStatus.RestartRequired
                ? "Lors de la tentative précédente, Windows a demandé un redémarrage pour terminer le retrait de Dokany. Si vous avez déjà redémarré cet ordinateur, cliquez sur « Reprendre la désinstallation » : Windows vérifiera son état et poursuivra avec vos choix mémorisés. Sinon, fermez cette fenêtre et redémarrez d’abord Windows."
                : CandidateRemoval.DokanyMessage(pending.DokanyStatus);
        }
        if (pending.CertificatePending)
        {
            status.Text = CandidateRemoval.CertificateMessage(pending.CertificateStatus, false);
        }
    }

    /// <summary>
    /// Run clears restartRequired at its start, so the primary button goes back to retrying only
    /// after a new attempt begins.
    /// </summary>
    private Task RunPrimaryAction() => restartRequired ? RestartWindows() : Run();

    /// <summary>
    /// removalFinalized stays false because the removal itself is still pending. recoveryRegistered
    /// only chooses between an automatic reopening and a manual restart from the installed
    /// applications.
    /// </summary>
    private void ShowRestartRequired(bool recoveryRegistered)
    {
        restartRequired = true;
        removalFinalized = false;
        status.Text = "Windows demande un redémarrage pour terminer le retrait de Dokany. La désinstallation reprendra ensuite avec vos choix mémorisés.\n\n" +
            "Enregistrez vos documents avant de cliquer sur « Redémarrer maintenant ». Vous pouvez aussi choisir « Plus tard ».\n\n" +
            (recoveryRegistered
                ? "À la prochaine ouverture de cette session, la fenêtre de reprise s’ouvrira automatiquement. Vous n’aurez pas à relancer une nouvelle désinstallation."
                : "Après le redémarrage, retrouvez Frérèche dans les applications installées de Windows et choisissez Désinstaller pour reprendre.");
        SetupSurface.Result(this, status, false, "Redémarrage nécessaire");
        UpdateResultActions();
    }

    /// <summary>
    /// Wraps the status text that Run has just built, so it must come after that text is written.
    /// It hides every recovery button and shows the primary button again, which Run collapsed on
    /// completion, so it can act as "Redémarrer maintenant".
    /// </summary>
    private void ShowCompletedRestartRequired()
    {
        removalFinalized = true;
        restartRequired = true;
        status.Text = "Enregistrez vos documents avant de redémarrer Windows. Vous pouvez aussi choisir « Plus tard ».\n\n" +
            status.Text +
            "\n\nLe redémarrage terminera le retrait du pilote Dokany. Vous n’aurez aucune désinstallation à relancer ni nouvelle autorisation à donner après ce redémarrage.";
        keepRemaining.Visibility = continueWithoutDokany.Visibility = confirmDokany.Visibility =
            continueWithoutCertificate.Visibility = confirmCertificate.Visibility = Visibility.Collapsed;
        remove.Visibility = Visibility.Visible;
        SetupSurface.Result(this, status, true, "Dernière étape : redémarrer");
        UpdateResultActions();
    }

    /// <summary>
    /// Labels depend only on restartRequired: "Redémarrer maintenant"/"Plus tard" or
    /// "Réessayer"/"Fermer".
    /// </summary>
    private void UpdateResultActions()
    {
        remove.Content = restartRequired ? "Redémarrer maintenant" : "Réessayer";
        close.Content = restartRequired ? "Plus tard" : "Fermer";
    }

    /// <summary>
    /// requestWindowsRestart asks Windows for the restart (WindowsRestart.Request). On failure the
    /// restart state is left in place, so the user can try again or choose "Plus tard".
    /// </summary>
    private async Task RestartWindows()
    {
        // A click while another operation runs, or when no restart is needed, does nothing.
        if (working || !restartRequired)
        {
            return;
        }
        working = true;
        remove.IsEnabled = close.IsEnabled = continueWithoutDokany.IsEnabled = false;
        try
        {
            // Success only means Windows accepted the request. The window stays open, and
            // restartRequired stays set so the request can be repeated.
            await requestWindowsRestart!();
            status.Text = "Le redémarrage a été demandé à Windows. Si une application le bloque, enregistrez vos documents. Si vous annulez le redémarrage dans Windows, vous pourrez le demander à nouveau ici ou choisir « Plus tard ». " +
                (removalFinalized
                    ? "Aucune nouvelle désinstallation ne sera nécessaire après le redémarrage."
                    : "Vos choix de désinstallation restent mémorisés.");
        }
        catch (Exception ex)
        {
            status.Text = "Windows n’a pas pu lancer le redémarrage : " + ex.Message +
                "\n\n" +
                (removalFinalized
                    ? "Le retrait de Frérèche est terminé ; seul le redémarrage du pilote reste nécessaire. "
                    : "Vos choix de désinstallation sont conservés. ") +
                "Vous pouvez réessayer de redémarrer ici ou choisir « Plus tard » et utiliser le menu Démarrer de Windows.";
        }
        finally
        {
            working = false;
            remove.IsEnabled = close.IsEnabled = continueWithoutDokany.IsEnabled = true;
        }
    }

    /// <summary>
    /// A null pending value keeps the fields already recorded and only hides the buttons. Accepting
    /// the restart with a new request is offered only after RestartRequired, the one pending status
    /// that DokanyRetirementPlan.NeedsConfirmation accepts; after the others the primary button runs
    /// the same request again (the machine helper takes it as the confirmation that DokanyMessage
    /// asks for), or the driver is kept.
    /// </summary>
    private void SetDokanyRecovery(RemovalPreferences? pending)
    {
        dokanyContinuedWithoutRemoval = pending?.DokanyContinuedWithoutRemoval ??
            dokanyContinuedWithoutRemoval;
        dokanyStatus = pending?.DokanyStatus ?? dokanyStatus;
        continueWithoutDokany.Visibility = pending?.DokanyPending == true
            ? Visibility.Visible : Visibility.Collapsed;
        confirmDokany.Visibility = pending?.DokanyPending == true &&
            pending.DokanyStatus is DokanyRemovalStatus.RestartRequired
                ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unlike Dokany, the certificate confirmation is offered after ConfirmationRequired and also
    /// after Failed.
    /// </summary>
    private void SetCertificateRecovery(RemovalPreferences? pending)
    {
        certificateContinuedWithoutRemoval = pending?.CertificateContinuedWithoutRemoval ??
            certificateContinuedWithoutRemoval;
        certificateStatus = pending?.CertificateStatus ?? certificateStatus;
        continueWithoutCertificate.Visibility = pending?.CertificatePending == true
            ? Visibility.Visible : Visibility.Collapsed;
        confirmCertificate.Visibility = pending?.CertificatePending == true &&
            pending.CertificateStatus is CertificateRemovalStatus.ConfirmationRequired or CertificateRemovalStatus.Failed
                ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Prefers the recovery context handed in at construction over the temporary protection, and
    /// throws an IOException when neither exists. The recovery source is passed only if its file
    /// still exists, otherwise null.
    /// </summary>
    private Task FinalizeExternalRemoval(IProgress<string> updates)
    {
        var descriptor = knownRecovery?.Descriptor ?? temporaryProtection?.Descriptor ??
            throw new IOException("Le contexte de maintenance manque.");
        var source = knownRecovery?.RecoverySource ?? temporaryProtection!.RecoverySource;
        return CandidateRemoval.FinalizeMsiRemoval(manifest, descriptor, history,
            File.Exists(source) ? source : null, updates, recoveryToken);
    }

    /// <summary>
    /// Each parameter carries one recovery decision from a button; a plain click passes false and
    /// Retry for all of them.
    /// </summary>
    private async Task Run(
        bool preserveRemainingSettings = false,
        DokanyRecoveryChoice dokanyRecovery = DokanyRecoveryChoice.Retry,
        CertificateRecoveryChoice certificateRecovery = CertificateRecoveryChoice.Retry)
    {
        // Nothing runs while preparation failed or another operation is in progress.
        if (!preparationTask.IsCompletedSuccessfully || working) { return; }
        // Restart state is cleared for this attempt; finalRestartRequired is set inside the
        // background task once the removal completes.
        restartRequired = false;
        removalFinalized = false;
        var finalRestartRequired = false;
        // The option snapshot is taken before the checkboxes are disabled and stays fixed for this
        // attempt.
        var options = new RemovalOptions(removeSettings.IsChecked == true,
            removeDokany.IsChecked == true, removeCertificate.IsChecked == true);
        removeSettings.IsEnabled = removeDokany.IsEnabled = removeCertificate.IsEnabled = false;
        continueWithoutDokany.IsEnabled = confirmDokany.IsEnabled = continueWithoutCertificate.IsEnabled =
            confirmCertificate.IsEnabled = false;
        working = true;
        keepRemaining.IsEnabled = remove.IsEnabled = close.IsEnabled = false;
        SetupSurface.Busy(progress, true);
        var diagnosticStarted = Stopwatch.GetTimestamp();
        DiagnosticEvents.Record("uninstall", "started");
        status.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        status.Text = "Préparation de la désinstallation…";
        SetupSurface.Heading(this, "Désinstallation en cours");
        try
        {
            // The per-user application folder; the running copy's executable is looked up under
            // versions and the manifest version.
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia");
            var application = InstallationLayout.Application(manifest, Path.Combine(local, "versions", manifest.Version));
            status.Text = "Fermeture de Frérèche et de ses connexions…";
            // With a recovery token, the shutdown request is handed to PrepareRecoveryApplication
            // as a callback instead of being awaited directly.
            if (recoveryToken != null)
            {
                await CandidateRemoval.PrepareRecoveryApplication(manifest, history, msiIdentity,
                    recoveryToken, () => DesktopActivation.RequestRemovalShutdown(
                        Path.Combine(ProfileUsage.DefaultDirectory, "settings.json"),
                        Path.Combine(application, "Sysatia.exe")));
            }
            else
            {
                await DesktopActivation.RequestRemovalShutdown(
                    Path.Combine(ProfileUsage.DefaultDirectory, "settings.json"),
                    Path.Combine(application, "Sysatia.exe"));
            }
            // Progress<T> is created here on the UI thread, so its callback runs there even though
            // the reports come from the background task below.
            var updates = new Progress<string>(text => status.Text = text);
            // Everything inside runs off the UI thread, yet it still assigns this window's fields.
            // The outcome returns to the UI code that follows.
            var outcome = await Task.Run(async () =>
            {
                // Guards against the tracked removal being replaced between attempts. Either id
                // differing aborts before anything new is removed.
                if (recoveryToken != null)
                {
                    var currentRecovery = CandidateRemoval.CaptureRecovery(manifest, history, msiIdentity);
                    if (currentRecovery == null ||
                        currentRecovery.JournalId != recoveryToken.JournalId ||
                        currentRecovery.InstallationId != recoveryToken.InstallationId)
                    {
                        throw new IOException("Cette désinstallation a changé. Fermez cette fenêtre ; aucun nouveau retrait n’a été lancé.");
                    }
                    applicationRemoved = currentRecovery.ApplicationRemoved;
                }
                if (externalUi)
                {
                    if (knownRecovery == null && temporaryProtection == null)
                    {
                        // && binds tighter than ||, so the recovery form is chosen when resuming,
                        // or when the application is already removed and the manifest is not
                        // laboratory-only.
                        temporaryProtection = resumeRemoval || applicationRemoved && !manifest.LaboratoryOnly
                            ? MaintenanceMsiExternalUi.ProtectRecovery(manifest, msiIdentity!,
                                AppContext.BaseDirectory, container)
                            : MaintenanceMsiExternalUi.Protect(manifest, msiIdentity!, local,
                                AppContext.BaseDirectory, container);
                    }
                    // The application is already gone, so only finalizing remains. The outcome is
                    // built from the stored preferences and marked complete with no warnings.
                    if (applicationRemoved)
                    {
                        var pending = CandidateRemoval.PendingPreferences(
                            manifest, history, msiIdentity) ??
                            throw new IOException("Le suivi de désinstallation a changé. Fermez cette fenêtre puis vérifiez son résultat.");
                        finalRestartRequired = CandidateRemoval.NeedsDokanyRestart(
                            manifest, history, msiIdentity);
                        await FinalizeExternalRemoval(updates);
                        return new RemovalOutcome(true, [], false, pending.RemainingSettingsKept,
                            false, pending.DokanyStatus, pending.DokanyContinuedWithoutRemoval, false,
                            pending.CertificateStatus, pending.CertificateContinuedWithoutRemoval);
                    }
                    if (knownRecovery != null)
                    {
                        await knownRecovery.PrepareInstalledMaintenance(recoveryToken!);
                    }
                    else
                    {
                        await temporaryProtection!.PrepareInstalledMaintenance(recoveryToken!,
                            history);
                    }
                }
                // Without an MSI identity the maintenance container is verified. With one, a
                // controller is created if missing, rooted at the per-version maintenance folder
                // in external-UI mode and at the running directory otherwise.
                if (msiIdentity == null)
                {
                    await MaintenanceRegistration.VerifyContainer(manifest, container);
                }
                else
                {
                    msiProtection ??= MaintenanceMsiController.Protect(
                        manifest, msiIdentity, local,
                        externalUi
                            ? Path.Combine(local, "maintenance", manifest.Version)
                            : AppContext.BaseDirectory);
                }
                // The boolean after preserveRemainingSettings is true in external-UI mode or
                // without MSI. The callback is supplied only in external-UI, non-laboratory mode
                // without a known recovery context; it captures a token if none exists yet and
                // then prepares recovery on the temporary protection.
                var result = await CandidateRemoval.Remove(manifest,
                    Path.Combine(AppContext.BaseDirectory, "Sysatia.Machine.exe"),
                    updates, history, msiIdentity, options, preserveRemainingSettings,
                    externalUi || msiIdentity == null,
                    dokanyRecovery, certificateRecovery,
                    broker,
                    externalUi && !manifest.LaboratoryOnly && knownRecovery == null ? async () =>
                    {
                        recoveryToken ??= CandidateRemoval.CaptureRecovery(manifest, history, msiIdentity) ??
                            throw new IOException("Le suivi de reprise manque.");
                        await temporaryProtection!.PrepareRecovery();
                    } : null,
                    recoveryToken);
                // Re-captured so the finally block and a later attempt compare against the journal
                // state left by this removal.
                recoveryToken = CandidateRemoval.CaptureRecovery(manifest, history, msiIdentity);
                remainingSettingsKept = result.RemainingSettingsKept;
                dokanyContinuedWithoutRemoval = result.DokanyContinuedWithoutRemoval;
                dokanyStatus = result.DokanyStatus;
                certificateContinuedWithoutRemoval = result.CertificateContinuedWithoutRemoval;
                certificateStatus = result.CertificateStatus;
                // A complete result closes the maintenance registration: directly when no
                // controller exists, otherwise by requiring the controller to record the
                // application as removed.
                if (result.Complete)
                {
                    finalRestartRequired = CandidateRemoval.NeedsDokanyRestart(
                        manifest, history, msiIdentity);
                    if (msiProtection == null)
                    {
                        await MaintenanceRegistration.FinishRemoval(manifest, container, history);
                    }
                    else
                    {
                        msiProtection.RequireApplicationRemoved(history);
                    }
                }
                // Marks the application removed before finalizing, so a failed finalization leads
                // the next attempt straight back to FinalizeExternalRemoval. The controller is
                // released first.
                if (result.Complete && externalUi)
                {
                    applicationRemoved = true;
                    msiProtection?.Dispose();
                    msiProtection = null;
                    await FinalizeExternalRemoval(updates);
                }
                return result;
            });
            ExitCode = outcome.Complete ? 0 : 1;
            DiagnosticEvents.Record("uninstall", outcome.Complete ? "ok" : "incomplete",
                Stopwatch.GetElapsedTime(diagnosticStarted));
            if (outcome.Complete) { DiagnosticEvents.StopAsync(TimeSpan.FromSeconds(3)); }
            // Remaining settings kept wins over removed settings, which wins over nothing removed.
            var keep = outcome.RemainingSettingsKept
                ? "Vos documents et les réglages restants sont conservés. Les réglages déjà supprimés n’ont pas été restaurés."
                : options.RemoveSettings ? "Vos documents sont conservés. Les réglages sélectionnés ont été supprimés."
                : "Vos documents et vos réglages sont conservés.";
            // A complete outcome names the finished removal, or, for MSI without external UI, asks
            // the user to close the window so Windows can finish. An incomplete one shows the
            // first pending item in the order Dokany, certificate, settings.
            status.Text = outcome.Complete
                ? msiIdentity == null || externalUi
                    ? "Frérèche est désinstallé. " + keep
                    : "Les accès de Frérèche ont été retirés. " + keep +
                        " Fermez cette fenêtre pour permettre à Windows de terminer le retrait des fichiers de maintenance."
                : outcome.DokanyPending ? CandidateRemoval.DokanyMessage(outcome.DokanyStatus)
                : outcome.CertificatePending ? CandidateRemoval.CertificateMessage(outcome.CertificateStatus, false)
                : outcome.SettingsPending ? SettingsRecoveryText
                : "Frérèche est désactivé, mais certains éléments restent à retirer. Fermez les applications concernées, puis réessayez.";
            // Dokany and certificate notes are added only for a complete removal where that option
            // was chosen.
            if (outcome.Complete && options.RemoveDokany)
            {
                status.Text += "\n\n" + (outcome.DokanyContinuedWithoutRemoval
                    ? "Le retrait de Dokany n’a pas été poursuivi. Une opération déjà effectuée n’a pas été annulée."
                    : outcome.DokanyRestartRequested
                        ? "Le retrait de Dokany a été accepté par Windows."
                        : "Dokany est désinstallé ou était déjà absent.");
            }
            if (outcome.Complete && options.RemoveCertificate)
            {
                status.Text += "\n\n" + CandidateRemoval.CertificateMessage(
                    outcome.CertificateStatus, outcome.CertificateContinuedWithoutRemoval);
            }
            // Warnings are left out while Dokany or certificate is pending, so the recovery
            // message is not buried.
            if (outcome.Warnings.Length > 0 && !outcome.DokanyPending && !outcome.CertificatePending)
            {
                status.Text += "\n\n" + string.Join("\n", outcome.Warnings);
            }
            SetupSurface.Result(this, status, outcome.Complete,
                outcome.Complete ? msiIdentity == null || externalUi ? "Désinstallation terminée" : "Dernière étape Windows" : "Nettoyage à terminer");
            // Only a Dokany restart request turns the primary button into a restart; other pending
            // states keep it as a retry.
            if (outcome.DokanyPending && outcome.DokanyStatus == DokanyRemovalStatus.RestartRequired)
            {
                ShowRestartRequired(temporaryProtection?.RecoveryRegistered == true);
            }
            remove.Visibility = outcome.Complete ? Visibility.Collapsed : Visibility.Visible;
            // Must come after the result text is built, because ShowCompletedRestartRequired wraps
            // that text.
            if (outcome.Complete && finalRestartRequired)
            {
                ShowCompletedRestartRequired();
            }
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
            DiagnosticEvents.RecordFailure("uninstall", ex, Stopwatch.GetElapsedTime(diagnosticStarted));
            // Native error 1223 is treated as the user cancelling the Windows authorization. In
            // external-UI mode without a known recovery context, the scheduled recovery for the
            // captured token is then cancelled. A failure to cancel is appended to the message,
            // not rethrown.
            if (ex is Win32Exception win && win.NativeErrorCode == 1223 &&
                externalUi && knownRecovery == null && recoveryToken != null)
            {
                try
                {
                    await Task.Run(() => CandidateRemoval.CancelScheduledRecovery(
                        manifest, history, msiIdentity, recoveryToken));
                }
                catch (Exception cleanupException)
                {
                    status.Text += "\n\nLa copie de reprise est conservée : " +
                        cleanupException.Message;
                }
            }
        }
        finally
        {
            // In external-UI mode the controller is released after every attempt, so the next Run
            // recreates it through ??=.
            if (externalUi) { msiProtection?.Dispose(); msiProtection = null; }
            try
            {
                // applicationRemoved is refreshed only when the journal still matches this
                // window's token; a foreign journal leaves the flag unchanged.
                var observedRecovery = CandidateRemoval.CaptureRecovery(
                    manifest, history, msiIdentity);
                if (observedRecovery != null &&
                    observedRecovery.JournalId == recoveryToken?.JournalId &&
                    observedRecovery.InstallationId == recoveryToken.InstallationId)
                {
                    applicationRemoved = observedRecovery.ApplicationRemoved;
                }
                // The recovery buttons are rebuilt from the stored preferences, not from the
                // outcome, so they also reflect a failed attempt.
                var pending = CandidateRemoval.PendingPreferences(manifest, history, msiIdentity);
                remainingSettingsKept = pending?.RemainingSettingsKept ?? remainingSettingsKept;
                SetDokanyRecovery(pending);
                SetCertificateRecovery(pending);
                keepRemaining.Visibility = pending?.SettingsPending == true ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                // If the preferences cannot be read, all recovery buttons are hidden and only
                // retry and close remain.
                keepRemaining.Visibility = continueWithoutDokany.Visibility =
                    confirmDokany.Visibility = continueWithoutCertificate.Visibility =
                        confirmCertificate.Visibility = Visibility.Collapsed;
            }
            // Re-enabling comes after the visibility choices, so the hidden buttons stay hidden
            // and only the visible ones become clickable.
            confirmDokany.IsEnabled = continueWithoutDokany.IsEnabled =
                confirmCertificate.IsEnabled = continueWithoutCertificate.IsEnabled = true;
            working = false;
            keepRemaining.IsEnabled = true;
            UpdateResultActions();
            remove.IsEnabled = close.IsEnabled = true;
            SetupSurface.Busy(progress, false);
        }
    }

    /// <summary>
    /// Only a cancelled authorization gets its own message and exit code 1223; any other error
    /// shows its own message and leaves exit code 1.
    /// </summary>
    private void ShowFailure(Exception error)
    {
        var cancelled = error is Win32Exception win && win.NativeErrorCode == 1223;
        status.Text = cancelled
            ? "L’autorisation Windows a été annulée. La désinstallation n’est pas terminée. Cliquez sur « Réessayer » pour la poursuivre, puis acceptez la demande Windows si vous souhaitez continuer."
            : error.Message;
        SetupSurface.Result(this, status, false, "Désinstallation interrompue");
        ExitCode = cancelled ? 1223 : 1;
    }
}
