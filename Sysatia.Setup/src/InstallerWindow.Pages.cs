using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sysatia.Installation;

namespace Sysatia.Setup;

/// <summary>
/// The wizard's pages and its one action: options, then diagnostics and agreements, then the
/// installation; or the update, the resumed installation, or the end of an interrupted removal.
/// </summary>
sealed partial class InstallerWindow
{
    /// <summary>
    /// The Dokany that this build ships; its corresponding sources are named in Desktop's notices
    /// (NoticesWindow). An older driver is upgraded only with the user's consent, because Windows
    /// may ask for a restart.
    /// </summary>
    static readonly Version ShippedDokany = new(2, 3, 1, 1000);

    internal InstallerWindow(Task? pendingPreparation, bool update, InstallationResumeChoice? resume,
        InstallerOperations? operations, bool diagnosticsEnabled)
    {
        SetupRelease release = SetupRelease.Read(removal: false);
        manifest = release.Manifest;
        previous = release.Previous;
        maintenance = release.Current.Maintenance;
        msiMaintenance = release.Current.MsiMaintenance;
        history = release.History;
        broker = release.Broker;
        upgrades = release.Upgrades;
        // A null preparation counts as already done, so neither AwaitPreparation nor
        // RunAfterChoice waits on anything.
        preparationTask = pendingPreparation ?? Task.CompletedTask;
        updateMode = update;
        this.resume = resume;
        // Without injected operations, every operation is bound to this window's own methods.
        this.operations = operations ?? new InstallerOperations(OpenUpdateSource, ReadStoredConsent,
            HasInstalledCertificate, () => InstallationOptions.Read(manifest, previous, upgrades)?.DokanyUpgradeRequest,
            NeedsDokanyUpgrade, OpenPreviousVersion, VerifyAndOpenInstalled, CompleteResumption);
        // With diagnostics disabled the start action does nothing, so callers need no check.
        startDiagnostics = diagnosticsEnabled ? BeginDiagnostics : () => { };
        saveAppearance = SaveAppearance;
        // A pending removal takes precedence over update and resume in the branches below.
        removalToFinish = CandidateRemoval.PendingMsiFinalization(manifest, msiMaintenance, history);

        Title = "Installer Frérèche";
        Width = 760;
        Height = 700;
        MinWidth = 560;
        MinHeight = 480;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        step = new TextBlock { Text = "Version " + manifest.Version };
        progressBar = new ProgressBar();
        diagnosticsChoice = SetupDiagnosticsNotice.Create(AppearancePreference.DefaultConfiguration);
        readConditions = new Button
        {
            Content = "Lire les conditions", HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 12, 0, 8)
        };
        conditionsConsent = new CheckBox
        {
            Content = Wrapped("J’ai lu les conditions de Frérèche et je les accepte."), Margin = new Thickness(0, 4, 0, 4)
        };
        consent = new CheckBox
        {
            Content = Wrapped(manifest.LaboratoryOnly
                ? "J’accepte d’installer cette version de laboratoire de Frérèche."
                : "J’accepte que Windows fasse confiance au certificat Frérèche sur cet ordinateur."),
            Margin = new Thickness(0, 4, 0, 4)
        };
        dokanyUpgradeNotice = new TextBlock
        {
            Text = "Une version plus ancienne du pilote Dokany est installée. Frérèche la mettra à niveau ; " +
                   "si Windows demande un redémarrage, l’installation reprendra après celui-ci.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        };
        preparation = new StackPanel
        {
            Children = { diagnosticsChoice, readConditions, conditionsConsent, consent }
        };
        // Stored options are read here only for a fresh install. An update reads them in
        // RunAfterChoice, and a resume carries its own.
        InstallationOptions? known = updateMode || resume is not null || removalToFinish is not null
            ? null : InstallationOptions.Read(manifest, previous, upgrades);
        // With no stored options, both boxes start checked.
        desktopShortcut = new CheckBox
        {
            Content = Wrapped("Placer un raccourci Frérèche sur le Bureau"),
            IsChecked = known?.DesktopShortcut ?? true, Margin = new Thickness(0, 0, 0, 10)
        };
        startWithWindows = new CheckBox
        {
            Content = Wrapped("Ouvrir Frérèche à l’ouverture de la session Windows"),
            IsChecked = known?.StartWithWindows ?? true
        };
        optionsPage = new StackPanel { Children = { desktopShortcut, startWithWindows } };
        preparationPages = new Grid { Children = { optionsPage, preparation } };

        decline = new Button { Content = "Annuler", IsCancel = true };
        previousPage = new Button { Content = "Précédent" };
        nextPage = new Button { Content = "Suivant" };
        install = new Button { Content = updateMode ? "Mettre à jour" : "Installer" };
        SetupSurface.Primary(nextPage);
        SetupSurface.Primary(install);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The four buttons share one minimum width, padding and spacing.
        foreach (Button action in new[] { decline, previousPage, nextPage, install })
        {
            action.MinWidth = 112;
            action.Padding = new Thickness(16, 8, 16, 8);
            action.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(action);
        }

        readConditions.Click += OnReadConditions;
        nextPage.Click += OnNextPage;
        previousPage.Click += OnPreviousPage;
        install.Click += OnAction;
        // After a failed update the same button offers the version that is still installed.
        decline.Click += async (sender, args) =>
        {
            if (previousAvailable && failed) await OpenPreviousApplication();
            else OnDecline(sender, args);
        };
        ContentRendered += AfterInformationRendered;
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;

        Content = SetupSurface.Compose(this, "Installer Frérèche", step, preparationPages, actions, status, progressBar);
        SetupSurface.Busy(progressBar, false);
        // The options page is shown only for a fresh install.
        if (removalToFinish is not null || updateMode || resume is not null)
            optionsPage.Visibility = Visibility.Collapsed;
        if (removalToFinish is not null)
        {
            preparationPages.Visibility = Visibility.Collapsed;
            previousPage.Visibility = nextPage.Visibility = Visibility.Collapsed;
            install.Content = "Terminer le nettoyage";
            decline.Content = "Fermer";
            status.Text = $"Le retrait de Frérèche {removalToFinish} n’est pas terminé. Terminez-le avant d’installer cette version. " +
                          "Vos documents sont conservés.";
            SetupSurface.Heading(this, "Nettoyage à terminer");
        }
        else if (updateMode || resume is not null)
        {
            // PrepareUpdate or PrepareResume builds what is left to accept once the window shows.
            preparationPages.Visibility = Visibility.Collapsed;
            previousPage.Visibility = nextPage.Visibility = Visibility.Collapsed;
            install.IsEnabled = false;
            status.Text = resume is null ? "Préparation de la mise à jour…" : "Reprise de l’installation interrompue…";
            SetupSurface.Heading(this, resume is null ? "Mettre à jour Frérèche" : "Reprendre l’installation");
        }
        else
        {
            PresentDokanyUpgrade();
            ShowPreparationPage(true);
            SetupSurface.AwaitPreparation(this, preparationTask, status, progressBar, nextPage, install);
        }
    }

    static TextBlock Wrapped(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };

    static bool NeedsDokanyUpgrade()
    {
        // A missing driver file counts as needing no upgrade. Only an older installed file does.
        string driver = Path.Combine(Environment.SystemDirectory, "drivers", "dokan2.sys");
        if (!File.Exists(driver))
            return false;
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(driver);
        return new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart) <
               ShippedDokany;
    }

    /// <summary>
    /// The main button: after a result it opens the installed program or closes; otherwise it
    /// finishes an interrupted removal or installs. <paramref name="chosen"/> is true when the user
    /// clicked, so the agreements given on this page are stored for later updates.
    /// </summary>
    async Task RunAfterChoice(bool chosen)
    {
        // working is set before the first await, so a second click during installation returns
        // here.
        if (working || windowClosed)
            return;
        // The finished states are checked first because the same button changes meaning once there
        // is a result.
        if (installedApplication is not null)
        {
            await OpenInstalledApplication();
            return;
        }
        if (failed || removalFinished)
        {
            Close();
            return;
        }
        if (removalToFinish is not null)
        {
            await FinishRemoval();
            return;
        }
        // && binds tighter than ||, so this returns when an update is not yet prepared, or when
        // preparation is unfinished or faulted.
        if (updateMode && !updatePrepared || !preparationTask.IsCompletedSuccessfully)
            return;
        // Agreements stored earlier stand in for the checkboxes, so an update need not ask again.
        if (!acceptedTerms && conditionsConsent.IsChecked != true)
        {
            status.Text = "Lisez et acceptez les conditions de Frérèche pour continuer.";
            return;
        }
        if (!acceptedCertificate && consent.IsChecked != true)
        {
            status.Text = manifest.LaboratoryOnly
                ? "L'accord pour le laboratoire est nécessaire."
                : "L'accord pour le certificat de confiance Frérèche est nécessaire.";
            return;
        }
        // Options come from the resume first. An update uses the stored options, or both null when
        // none are stored; otherwise the checkboxes decide.
        InstallationOptions options = resume?.Options ?? (updateMode
            ? InstallationOptions.Read(manifest, previous, upgrades) ?? new(null, null)
            : new(desktopShortcut.IsChecked, startWithWindows.IsChecked));
        if (resume is null && dokanyUpgradeRequired)
            options = options with { DokanyUpgradeRequest = dokanyUpgradeRequest ??= Guid.NewGuid().ToString("N") };
        working = true;
        // Everything is disabled before the first await. The finally block re-enables only install
        // and decline, and leaves the page buttons off.
        install.IsEnabled = decline.IsEnabled = nextPage.IsEnabled = previousPage.IsEnabled = false;
        preparationPages.IsEnabled = false;
        SetupSurface.Busy(progressBar, true);
        status.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        status.Text = "Windows va demander l’autorisation nécessaire…";
        SetupSurface.Heading(this, updateMode ? "Mise à jour en cours" : "Installation en cours");
        try
        {
            // Consent is stored only after a real click, never on an automatic run.
            if (chosen)
                RememberConsent();
            InstallOutcome outcome = await InstallCandidate(options, new Progress<string>(ShowStatus));
            installedApplication = outcome.Application;
            installationMessage = (updateMode ? "Frérèche est à jour." : "Frérèche est installé.") +
                                  (outcome.Warning is { } warning ? "\n\n" + warning : "");
            status.Text = installationMessage;
            PersistInstalledAppearance();
            ExitCode = 0;
            Title = "Frérèche — " + (updateMode ? "mise à jour terminée" : "installation terminée");
            SetupSurface.Result(this, status, true, updateMode ? "Mise à jour terminée" : "Installation terminée");
            install.Content = "Ouvrir Frérèche";
            decline.Content = "Fermer";
        }
        catch (Exception error)
        {
            string? resumption = null;
            // A required restart still ends as a failure here, but it prepares the resumption. If
            // that preparation fails, restartReady stays false and the reason is appended.
            if (error is InstallationRestartRequiredException)
            {
                // The Run entry resumes this installation at the next sign-in after the restart.
                try
                {
                    await PrepareResumption(options, updateMode);
                    restartReady = true;
                    resumption = "L’installation reprendra automatiquement à la prochaine ouverture de session.";
                }
                catch (Exception resumeError)
                {
                    resumption = "La reprise automatique n’a pas pu être préparée. " + resumeError.Message;
                }
            }
            failed = true;
            ExitCode = SetupSurface.InstallationFailure(this, status, install, decline, error);
            if (resumption is not null)
                status.Text += "\n\n" + resumption;
            // The previous version is offered only after a failed update that is not waiting for a
            // restart. IO and access errors while checking mean no offer; other exceptions leave
            // this handler.
            if (updateMode && !restartReady)
            {
                try
                {
                    previousAvailable = await HasPreviousVersion();
                }
                catch (Exception previousError) when (previousError is IOException or UnauthorizedAccessException)
                {
                    previousAvailable = false;
                }
                if (previousAvailable)
                {
                    decline.Content = "Ouvrir la version précédente";
                    decline.Visibility = Visibility.Visible;
                }
            }
        }
        finally
        {
            working = false;
            SetupSurface.Busy(progressBar, false);
            // Only install and decline come back, which are the two actions that mean something
            // after a result.
            install.IsEnabled = decline.IsEnabled = true;
        }
    }
}
