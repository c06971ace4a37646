/*
 * Runs the setup window's flow. A fresh install goes through two preparation pages: options first,
 * then diagnostics and agreements. A resume or update run is prepared automatically and may start
 * the installation without asking anything. Once the window has rendered, AfterInformationRendered
 * starts diagnostics and then calls PrepareResume or PrepareUpdate; each awaits preparationTask
 * before touching the page and can end in Run. Shared flags gate every step: working blocks page
 * switches and closing, windowClosed stops async work after each await, and the started flags keep
 * each preparation to a single run. The remaining members are small wrappers over installation
 * calls and handlers for the buttons and window events.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sysatia.Diagnostics;
using Sysatia.Installation;
using Sysatia.Presentation;

namespace Sysatia.Setup;

/// <summary>
/// Keeps the window open while Windows authorises and replaces files.
/// </summary>
sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Set to 1 when a resume, update or cleanup fails and to 0 after a finished removal; nothing
    /// else shown assigns it.
    /// </summary>
    public int ExitCode { get; private set; }
    readonly TextBlock status;
    readonly CheckBox consent;
    readonly CheckBox conditionsConsent;
    readonly Button decline, install;
    readonly ProgressBar progressBar;
    readonly TextBlock step;
    readonly StackPanel preparation, optionsPage;
    readonly Grid preparationPages;
    readonly Button nextPage, previousPage, readConditions;
    /// <summary>
    /// Moved into the preparation panel when PrepareUpdate rebuilds that panel for an update.
    /// </summary>
    FrameworkElement diagnosticsChoice;
    /// <summary>
    /// True while the options page (step 1) is shown, and false on the diagnostics and agreements
    /// page (step 2).
    /// </summary>
    bool choosingOptions;
    readonly CheckBox desktopShortcut;
    readonly CheckBox startWithWindows;
    readonly TextBlock dokanyUpgradeNotice;
    /// <summary>
    /// The first pending Dokany request seen; PresentDokanyUpgrade throws if a different request
    /// shows up later.
    /// </summary>
    string? dokanyUpgradeRequest;
    bool dokanyUpgradeRequired;
    readonly PayloadManifest manifest;
    readonly PayloadManifest? previous;
    readonly MaintenancePackage? maintenance;
    readonly MaintenanceMsiDescriptor? msiMaintenance;
    readonly TrustedRelease[] history;
    readonly InstallationBrokerPackage? broker;
    readonly InstallationUpgradeCatalogue? upgrades;
    /// <summary>
    /// While working is true, closing is cancelled and ShowPreparationPage does nothing.
    /// </summary>
    bool working, failed;
    /// <summary>
    /// While this is non-null, page switching is blocked and both PrepareResume and PrepareUpdate
    /// fail with an IOException.
    /// </summary>
    string? removalToFinish;
    bool removalFinished;
    string? installedApplication;
    string? installationMessage;
    Action<bool> saveAppearance;
    /// <summary>
    /// Awaited before any resume or update work, so its exception surfaces in their catch blocks;
    /// FinishRemoval does nothing until it has completed successfully.
    /// </summary>
    readonly Task preparationTask;
    readonly bool updateMode;
    bool updatePrepared;
    bool updatePreparationStarted;
    bool acceptedTerms;
    bool acceptedCertificate;
    /// <summary>
    /// Set on close; async methods check it after each await so they stop updating a closed window
    /// and swallow later errors.
    /// </summary>
    bool windowClosed;
    InstalledUpdateSource? updateSource;
    readonly InstallerOperations operations;
    bool previousAvailable;
    readonly InstallationResumeChoice? resume;
    bool resumeStarted;
    /// <summary>
    /// While false, OnDecline first cancels the automatic restart through operations before
    /// closing.
    /// </summary>
    bool restartReady;
    DiagnosticSession? diagnostics;
    Action startDiagnostics;
    /// <summary>
    /// Makes AfterInformationRendered act only on the first rendering event.
    /// </summary>
    bool informationRendered;

    public InstallerWindow()
        : this(null, false, null, null, true)
    {
    }

    /// <summary>
    /// Same defaults as the parameterless constructor, but carrying the preparation task to await.
    /// </summary>
    internal InstallerWindow(Task pendingPreparation)
        : this(pendingPreparation, false, null, null, true)
    {
    }

    /// <summary>
    /// options true shows the options page with Next as the default button; false shows diagnostics
    /// and agreements with Previous and Install, and Install as the default. Update, resume and
    /// pending-removal runs never use these pages, which is why they return early.
    /// </summary>
    void ShowPreparationPage(bool options)
    {
        if (working || windowClosed || updateMode || resume is not null || removalToFinish is not null)
            return;
        choosingOptions = options;
        optionsPage.Visibility = options ? Visibility.Visible : Visibility.Collapsed;
        preparation.Visibility = options ? Visibility.Collapsed : Visibility.Visible;
        previousPage.Visibility = options ? Visibility.Collapsed : Visibility.Visible;
        nextPage.Visibility = options ? Visibility.Visible : Visibility.Collapsed;
        install.Visibility = options ? Visibility.Collapsed : Visibility.Visible;
        nextPage.IsDefault = options;
        install.IsDefault = !options;
        SetupSurface.Heading(this, options
            ? "Choisissez vos options"
            : "Diagnostics et accords");
        // For example, the options page reads "Étape 1 sur 2 · Version " followed by the manifest
        // version.
        step.Text = $"Étape {(options ? 1 : 2)} sur 2 · Version {manifest.Version}";
        SetupSurface.ScrollToTop(this);
        (options ? nextPage : previousPage).Focus();
    }

    /// <summary>
    /// Le texte de confirmation doit être peint au moins une fois avant le
    /// lancement (potentiellement modal) du contrôleur.
    /// </summary>
    async void AfterInformationRendered(object? sender, System.EventArgs args)
    {
        if (informationRendered || windowClosed)
            return;
        informationRendered = true;
        // Diagnostics start before either preparation path, so resume and update runs are recorded
        // as well.
        startDiagnostics();
        // A resume takes precedence over update mode; PrepareResume then handles updateMode on its
        // own.
        if (resume is not null)
            await PrepareResume();
        else if (updateMode)
            await PrepareUpdate();
    }

    async Task PrepareResume()
    {
        if (resumeStarted || resume is null)
            return;
        resumeStarted = true;
        try
        {
            // A failed preparation throws here and is reported as an interrupted resume.
            await preparationTask;
            if (windowClosed)
                return;
            if (removalToFinish is not null)
                throw new IOException("Un retrait doit être terminé avant de reprendre cette installation.");
            // Only an update resume needs the installed update source; a plain resume skips
            // straight to consent.
            if (updateMode)
            {
                await operations.PrepareSource();
                if (windowClosed)
                    return;
            }
            // A resume treats terms and certificate as already accepted and the update as
            // prepared, so Run goes ahead without showing any page.
            acceptedTerms = true;
            acceptedCertificate = true;
            updatePrepared = true;
            install.IsEnabled = true;
            await Run();
        }
        catch (Exception error)
        {
            // After the window has closed, errors are dropped rather than written to controls that
            // are gone.
            if (windowClosed)
                return;
            failed = true;
            ExitCode = 1;
            status.Text = error.Message;
            // The action button becomes a close button and is re-enabled, so the user can leave
            // after the failure.
            install.Content = "Fermer";
            install.IsEnabled = true;
            SetupSurface.Result(this, status, false, "Reprise interrompue");
        }
    }

    async Task PrepareUpdate()
    {
        if (updatePreparationStarted)
            return;
        updatePreparationStarted = true;
        try
        {
            await preparationTask;
            if (windowClosed)
                return;
            if (removalToFinish is not null)
                throw new IOException("Un retrait interrompu doit être terminé avant cette mise à jour.");
            await operations.PrepareSource();
            if (windowClosed)
                return;
            (bool accepted, bool certificate) = operations.ReadConsent();
            acceptedTerms = accepted;
            acceptedCertificate = certificate && operations.HasCertificate();
            // Rebuilds the panel: diagnostics choice, a note on what is kept, the conditions
            // button, then only the consent boxes for what is still unaccepted.
            preparation.Children.Clear();
            preparation.Children.Add(diagnosticsChoice);
            preparation.Children.Add(new TextBlock
            {
                Text = "Vos réglages, associations, partages et droits seront conservés. " +
                       "Windows demandera l'autorisation administrateur nécessaire.",
                TextWrapping = TextWrapping.Wrap
            });
            preparation.Children.Add(readConditions);
            if (!acceptedTerms)
            {
                preparation.Children.Add(new TextBlock
                {
                    Text = "Les conditions ont changé ou leur acceptation n'est pas enregistrée pour cette " +
                           "installation. Consultez-les avant de poursuivre.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 0)
                });
                preparation.Children.Add(conditionsConsent);
            }
            if (!acceptedCertificate)
                preparation.Children.Add(consent);
            // Can throw on a conflicting Dokany request, which ends in the catch below as an
            // interrupted update.
            PresentDokanyUpgrade();
            // The page is hidden only when there is nothing to ask: terms and certificate are
            // accepted and no Dokany upgrade is needed. The page grid follows the same visibility.
            preparation.Visibility = acceptedTerms && acceptedCertificate && !dokanyUpgradeRequired
                ? Visibility.Collapsed
                : Visibility.Visible;
            preparationPages.Visibility = preparation.Visibility;
            SetupSurface.Apply(this,
                Sysatia.Installation.AppearancePreference.Read(
                    Sysatia.Installation.AppearancePreference.DefaultConfiguration));
            updatePrepared = true;
            install.IsEnabled = true;
            status.Text = "";
            SetupSurface.Heading(this, "Mettre à jour Frérèche");
            // With nothing to ask, the update starts at once; otherwise it waits for the user's
            // click, which goes through OnAction.
            if (acceptedTerms && acceptedCertificate && !dokanyUpgradeRequired)
                await Run();
        }
        catch (Exception error)
        {
            if (windowClosed)
                return;
            failed = true;
            ExitCode = 1;
            install.Content = "Fermer";
            install.IsEnabled = true;
            status.Text = error.Message;
            SetupSurface.Heading(this, "Mise à jour interrompue");
        }
    }

    /// <summary>
    /// Passes false, while the button handler OnAction passes true, so RunAfterChoice can tell an
    /// automatic start from a click.
    /// </summary>
    Task Run() => RunAfterChoice(false);

    /// <summary>
    /// Example: a first call that gets request "A" stores it; a later call that gets "B" throws; a
    /// later call that gets null keeps "A", so the upgrade stays required.
    /// </summary>
    void PresentDokanyUpgrade() {
        string? request = operations.PendingDokanyUpgrade();
        if (request is not null) {
            if (dokanyUpgradeRequest is not null && dokanyUpgradeRequest != request)
                throw new IOException("Une autre reprise Dokany est enregistrée pour ce " +
                    "compte ; terminez-la avant cette installation.");
            dokanyUpgradeRequest = request;
        }
        dokanyUpgradeRequired = dokanyUpgradeRequest is not null || operations.NeedsDokanyUpgrade();
        if (!dokanyUpgradeRequired)
        {
            // Remove does nothing if the notice is absent, and the Contains check below stops
            // repeated calls from adding it twice.
            preparation.Children.Remove(dokanyUpgradeNotice);
            return;
        }
        if (!preparation.Children.Contains(dokanyUpgradeNotice))
            preparation.Children.Add(dokanyUpgradeNotice);
    }

    /// <summary>
    /// Runs on the thread pool with payload.zip from the setup directory. Helper paths come from
    /// the broker when it has one and otherwise fall back to bundled executables. The previous
    /// helper, uninstaller and maintenance MSI paths are passed only when their matching descriptor
    /// exists.
    /// </summary>
    Task<InstallOutcome> InstallCandidate(InstallationOptions options, IProgress<string> updates) =>
        Task.Run(async () =>
        {
            // await using keeps the archive open until Install finishes, then disposes it.
            await using FileStream archive = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "payload.zip"));
            return await CandidateInstall.Install(
                manifest,
                archive,
                broker?.ResolveHelper(manifest) ?? Path.Combine(AppContext.BaseDirectory, "Sysatia.Machine.exe"),
                true,
                updates,
                previous,
                previous is null
                    ? null
                    : broker?.ResolveHelper(previous) ?? Path.Combine(AppContext.BaseDirectory, "Sysatia.Previous.Machine.exe"),
                maintenance,
                maintenance is null ? null : Path.Combine(AppContext.BaseDirectory, "Sysatia.Uninstall.exe"),
                msiMaintenance,
                msiMaintenance is null ? null : Path.Combine(AppContext.BaseDirectory, "Sysatia.Maintenance.msi"),
                history,
                options,
                broker,
                upgrades);
        });

    async Task VerifyAndOpenInstalled(string application)
    {
        // Outside update mode the application is started without this check.
        if (updateMode)
        {
            // Check the registration and payload that an updated build left
            // behind before relaunching its executable.
            var packageIdentity = await WindowsPackage.Inspect() ?? throw new IOException(
                "L'installation terminée n'est pas retrouvée dans Windows.");
            // For example, version 2.1 resolves to the user's
            // LocalApplicationData\Programs\Sysatia\versions\2.1.
            string versionDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                   "Programs", "Sysatia", "versions", manifest.Version);
            await InstalledPayload.Verify(manifest, versionDirectory, packageIdentity);
            string expectedApplication = Path.Combine(InstallationLayout.Application(manifest, versionDirectory),
                                                      "Sysatia.exe");
            // The path to relaunch must be the Sysatia.exe inside the verified version directory.
            // Case is ignored, as on Windows paths.
            if (!string.Equals(application, expectedApplication, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Le programme à relancer ne correspond pas à cette installation.");
        }
        StartApplication(application);
    }

    static void StartApplication(string application)
    {
        // Shell execution lets Windows launch the program. A null from Process.Start becomes an
        // IOException, and the using releases only this Process handle.
        var start = new ProcessStartInfo(application) { UseShellExecute = true };
        using Process process = Process.Start(start) ?? throw new IOException("Frérèche n'a pas pu redémarrer.");
    }

    async Task OpenPreviousApplication()
    {
        working = true;
        // Both buttons stay disabled until the attempt ends, so they can't start it twice.
        install.IsEnabled = decline.IsEnabled = false;
        bool started = false;
        try
        {
            await operations.OpenPrevious();
            started = true;
        }
        catch (Exception error)
        {
            status.Text = "La version précédente n'a pas pu être ouverte. " + error.Message;
        }
        finally
        {
            working = false;
            install.IsEnabled = decline.IsEnabled = true;
        }
        // Close is called after the finally block because OnWindowClosing cancels any close while
        // working is still true.
        if (started) Close();
    }

    async Task OpenInstalledApplication()
    {
        // Nothing has been installed to open yet, so the click does nothing.
        if (installedApplication is null)
            return;
        bool started = false;
        working = true;
        install.IsEnabled = false;
        try
        {
            await operations.OpenInstalled(installedApplication);
            started = true;
        }
        catch (Exception error)
        {
            status.Text = "L'installation est terminée, mais Frérèche n'a pas pu être ouvert. " +
                          error.Message;
        }
        finally
        {
            working = false;
            install.IsEnabled = true;
        }
        // The window closes only after a successful start; after a failure it stays open with the
        // message.
        if (started) Close();
    }

    void PersistInstalledAppearance()
    {
        // Skipped for updates and when nothing was installed; the current light or dark choice is
        // saved for the installed application.
        if (installedApplication is null || updateMode)
            return;
        try
        {
            saveAppearance(SetupSurface.IsDark(this));
            status.Text = installationMessage;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            status.Text = installationMessage +
                          "\n\nLe thème choisi n’a pas pu être enregistré. Vous pourrez le choisir dans Réglages. " +
                          error.Message;
        }
    }

    /// <summary>Resume a retryable MSI-owned removal.</summary>
    async Task FinishRemoval()
    {
        // Returns silently while preparation is still running, or if it faulted or was cancelled.
        if (!preparationTask.IsCompletedSuccessfully)
            return;
        working = true;
        install.IsEnabled = decline.IsEnabled = false;
        SetupSurface.Busy(progressBar, true);
        // A resource reference makes the text colour follow the "Ink" resource of the current
        // theme.
        status.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        status.Text = "Reprise du nettoyage…";
        SetupSurface.Heading(this, "Nettoyage en cours");
        try
        {
            // Created on the UI thread, so progress callbacks come back there to update the status
            // text.
            var updates = new Progress<string>(text => status.Text = text);
            await Task.Run(() => CandidateRemoval.FinalizeMsiRemoval(
                manifest, msiMaintenance, history,
                msiMaintenance is null ? null : Path.Combine(AppContext.BaseDirectory, "Sysatia.Maintenance.msi"),
                updates, null));
            // On success removalFinished is set and the button becomes "Fermer"; on failure the
            // exit code is 1 and the button offers "Réessayer".
            removalFinished = true;
            ExitCode = 0;
            Title = "Frérèche — désinstallation terminée";
            step.Text = "Désinstallation terminée";
            status.Text = "Frérèche est désinstallé. Vos documents sont conservés. Le choix de conservation des " +
                          "réglages effectué lors du retrait a été respecté. Vous pouvez fermer cette fenêtre.";
            SetupSurface.Result(this, status, true, "Désinstallation terminée");
            install.Content = "Fermer";
        }
        catch (Exception error)
        {
            ExitCode = 1;
            status.Text = error.Message;
            SetupSurface.Result(this, status, false, "Nettoyage à terminer");
            install.Content = "Réessayer";
        }
        finally
        {
            working = false;
            install.IsEnabled = decline.IsEnabled = true;
            SetupSurface.Busy(progressBar, false);
        }
    }

    void BeginDiagnostics()
    {
        // The session is attached to the window here and disposed in OnWindowClosed.
        diagnostics = DiagnosticEvents.Start(Sysatia.Installation.AppearancePreference.DefaultConfiguration,
                                             manifest.Version, "installer", "unknown", manifest.Version);
        SetupDiagnosticClose.Attach(this, diagnostics);
    }

    async Task OpenUpdateSource()
    {
        // The ! only silences the null warning; it does not check that upgrades exists.
        updateSource = await InstalledUpdateSource.Open(manifest, upgrades!);
    }

    (bool, bool) ReadStoredConsent() =>
        new InstallationConsentStore(Sysatia.Installation.AppearancePreference.DefaultConfiguration)
            .Read(manifest.PackageFamilyName, DistributionTerms.Digest(), manifest.CertificateSHA256 ?? "");

    bool HasInstalledCertificate() => InstalledUpdateSource.CertificatePresent(manifest);

    void RememberConsent()
    {
        // Consent is stored only when the manifest carries a certificate hash.
        if (manifest.CertificateSHA256 is not null)
            new InstallationConsentStore(Sysatia.Installation.AppearancePreference.DefaultConfiguration)
                .Remember(manifest.PackageFamilyName, DistributionTerms.Digest(), manifest.CertificateSHA256);
    }

    async Task<bool> HasPreviousVersion()
    {
        // Having no source, or a source at this same version, counts as no previous version.
        // Otherwise Verify must succeed, or its exception propagates.
        if (updateSource is null || updateSource.Manifest.Version == manifest.Version)
            return false;
        await updateSource.Verify();
        return true;
    }

    async Task OpenPreviousVersion()
    {
        // The same rule as HasPreviousVersion, but missing means an exception here instead of
        // false.
        if (updateSource is null || updateSource.Manifest.Version == manifest.Version)
            throw new IOException("La version précédente n'est pas disponible.");
        await updateSource.Verify();
        StartApplication(updateSource.Application);
    }

    /// <summary>
    /// Preparation runs on the thread pool together with the current terms digest.
    /// </summary>
    Task PrepareResumption(InstallationOptions options, bool update) =>
        Task.Run(() => InstallationResume.Prepare(manifest, options, update, DistributionTerms.Digest()));

    void CompleteResumption() => InstallationResume.Complete(manifest);

    static void SaveAppearance(bool dark) =>
        Sysatia.Installation.AppearancePreference.Save(
            Sysatia.Installation.AppearancePreference.DefaultConfiguration, dark);

    void OnReadConditions(object sender, RoutedEventArgs args)
    {
        var conditions = new ConditionsWindow { Owner = this };
        // The window counts as dark if any merged dictionary's source ends in "/Dark.xaml";
        // dictionaries without a source count as light.
        bool dark = Resources.MergedDictionaries.Any(dictionary =>
            dictionary.Source?.OriginalString.EndsWith("/Dark.xaml") ?? false);
        SetupSurface.Apply(conditions, dark);
        // Modal, so the installer waits until the conditions window is closed.
        conditions.ShowDialog();
    }

    /// <summary>
    /// Next goes to step 2 (false), and Previous in the handler below returns to step 1 (true).
    /// </summary>
    void OnNextPage(object sender, RoutedEventArgs args) => ShowPreparationPage(false);

    void OnPreviousPage(object sender, RoutedEventArgs args) => ShowPreparationPage(true);

    void OnDecline(object sender, RoutedEventArgs args)
    {
        // If the automatic restart can't be cancelled, the window stays open with the error
        // instead of closing.
        if (!restartReady)
        {
            try
            {
                operations.CompleteRestart();
            }
            catch (Exception error)
            {
                status.Text = "La reprise automatique n’a pas pu être annulée. " + error.Message;
                return;
            }
        }
        Close();
    }

    /// <summary>
    /// Event handlers must be async void; exceptions from RunAfterChoice are not caught here.
    /// </summary>
    async void OnAction(object sender, RoutedEventArgs args)
    {
        await RunAfterChoice(true);
    }

    void OnWindowClosing(object? sender, CancelEventArgs args)
    {
        if (working)
        {
            // Cancelling keeps the window open until the running operation has a result.
            args.Cancel = true;
            status.Text = "Windows termine l’opération en cours. Cette fenêtre restera ouverte jusqu’au résultat.";
        }
    }

    void OnWindowClosed(object? sender, EventArgs args)
    {
        windowClosed = true;
        // Disposes the diagnostic session only if BeginDiagnostics has created one.
        diagnostics?.Dispose();
    }

    void ShowStatus(string text)
    {
        status.Text = text;
    }
}
