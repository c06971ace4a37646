/*
 * Runs the updates dialog: it checks for a newer signed release, shows its notes and status, and
 * downloads and verifies the installer once the user confirms. Every long action goes through
 * Execute, which allows one operation at a time, owns its cancellation source and restores the
 * buttons afterwards. CheckAsync and DisplayRelease keep release as the offer on screen, and
 * DownloadAndSelect turns it into ready, then hands it to SelectedDownload and ends the dialog.
 * The Closed handler sets closed, cancels any running operation and disposes the pending download
 * and the client.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Sysatia.Installation.Updates;

namespace Sysatia.Desktop;

internal sealed class UpdatesWindow : Window
{
    private readonly UpdatePreferenceStore store;
    private readonly UpdateWindowServices services;
    private readonly Button check;
    private readonly Button update;
    private readonly Button cancel;
    private readonly TextBlock status;
    private readonly UpdateReleaseNotes notes;
    private readonly ProgressBar progress;
    /// <summary>
    /// Non-null while Execute runs, and serves as the busy flag that rejects a second action and as
    /// the target of the cancel button and of closing.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// The offer on screen, cleared when a check starts or when a download fails verification.
    /// </summary>
    private VerifiedUpdate? release;
    /// <summary>
    /// A downloaded file this window still owns and must dispose, moved to SelectedDownload on
    /// success.
    /// </summary>
    private VerifiedDownload? ready;
    internal VerifiedDownload? SelectedDownload { get; private set; }
    /// <summary>
    /// Set by Closed so continuations that resume after closing leave the controls alone.
    /// </summary>
    private bool closed;

    /// <summary>
    /// available shows an offer found earlier straight away, and confirmed starts its download on
    /// load without asking again, provided the offer is still applicable.
    /// </summary>
    internal UpdatesWindow(
        string configuration,
        bool dark,
        VerifiedUpdate? available = null,
        bool confirmed = false,
        UpdateWindowServices? services = null)
    {
        this.check = new Button { Content = "Rechercher une mise à jour" };
        this.update = new Button { Content = "Mettre à jour", IsEnabled = false };
        this.cancel = new Button { Content = "Annuler le téléchargement", Visibility = Visibility.Collapsed };
        this.status = new TextBlock { Text = string.Empty, TextWrapping = TextWrapping.Wrap };
        this.notes = new UpdateReleaseNotes { Margin = new Thickness(28, 0, 28, 8) };
        this.progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 9, Visibility = Visibility.Collapsed };
        // Without injected services, the default confirmation lambda reads release at call time,
        // so the dialog shows the notes of whichever offer is then displayed.
        this.services = services ?? new UpdateWindowServices(
            new UpdateDownloadClient(),
            () => DesktopRelease.ReadVersion(AppContext.BaseDirectory),
            UpdateTrust.CreateVerifier,
            version => new UpdateConfirmationWindow(dark, version, this.release?.Notes)
            {
                Owner = this,
            }.ShowDialog() == true);
        this.store = new UpdatePreferenceStore(configuration);
        this.Title = "Mises à jour — Frérèche";
        this.Width = 620;
        this.Height = 540;
        this.MinWidth = 540;
        this.MinHeight = 460;
        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UpdateTheme.Apply(this, dark);
        StackPanel content = new() { Margin = new Thickness(28, 28, 28, 12) };
        content.Children.Add(new TextBlock { Text = "Mises à jour", FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        content.Children.Add(new TextBlock { Text = DesktopRelease.CurrentLabel, Margin = new Thickness(0, 0, 0, 18) });
        content.Children.Add(new TextBlock { Text = "Recherche à chaque démarrage, puis toutes les trois heures.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        status.Margin = new Thickness(0, 10, 0, 10);
        content.Children.Add(status);
        // Polite lets screen readers announce each status change without interrupting.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        UpdateTheme.ApplyProgress(progress);
        progress.Margin = new Thickness(0, 0, 0, 12);
        StackPanel actions = new() { Margin = new Thickness(28, 8, 28, 20) };
        actions.Children.Add(progress);
        WrapPanel buttons = new();
        buttons.Children.Add(check);
        buttons.Children.Add(update);
        buttons.Children.Add(cancel);
        actions.Children.Add(buttons);
        Button close = new() { Content = "Fermer", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        actions.Children.Add(close);
        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(content);
        Grid.SetRow(notes, 1);
        root.Children.Add(notes);
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);
        Content = root;
        WindowLayout.Attach(this);
        if (available is not null)
        {
            DisplayRelease(available);
        }
        // The confirmed download waits for Loaded, so it starts only once the window is shown;
        // DisplayRelease above has already set release.
        Loaded += async (_, _) =>
        {
            if (confirmed && Applicable(release))
            {
                await DownloadAndSelect();
            }
        };
        check.Click += async (_, _) => await Execute(CheckAsync);
        update.Click += async (_, _) =>
        {
            if (Applicable(release))
            {
                Diagnostics.DiagnosticEvents.Record("update-offer", "started");
                // release is non-null here because Applicable just returned true for it.
                bool accepted = this.services.Confirm(release!.Version);
                Diagnostics.DiagnosticEvents.Record("update-offer", accepted ? "ok" : "cancelled");
                if (accepted)
                {
                    await DownloadAndSelect();
                }
            }
        };
        // Only requests cancellation, and Execute's catch and finally update the status and
        // buttons.
        cancel.Click += (_, _) => operation?.Cancel();
        Closed += (_, _) =>
        {
            closed = true;
            operation?.Cancel();
            ready?.Dispose();
            // The client is disposed even when it came through injected services.
            this.services.Client.Dispose();
        };
    }

    /// <summary>
    /// Clears the previous offer and any unused download first, so a failed check leaves nothing to
    /// act on.
    /// </summary>
    private async Task CheckAsync(CancellationToken token)
    {
        ready?.Dispose();
        ready = null;
        release = null;
        notes.SetNotes(string.Empty, null);
        status.Text = "Recherche d'une mise à jour…";
        VerifiedUpdate value;
        // An injected Check replaces the whole network path; otherwise the attempt time is stored
        // before the request, the highest sequence seen so far is sent, and the returned offer is
        // recorded.
        if (services.Check is not null)
        {
            value = await services.Check(token);
        }
        else
        {
            string current = services.ReadVersion() ?? throw new InvalidDataException("La version installée n'a pas pu être identifiée.");
            store.Attempted(DateTimeOffset.UtcNow);
            value = await services.Client.Check(services.CreateVerifier(), current, store.Read().HighestSequence, token);
            store.Observe(value);
        }
        DisplayRelease(value);
    }

    /// <summary>
    /// Status takes the first matching case in order: expired, not newer, current version
    /// unsupported, available. For example, a newer but expired offer shows the expiry text, and
    /// Applicable keeps the button disabled.
    /// </summary>
    private void DisplayRelease(VerifiedUpdate available)
    {
        release = available;
        notes.SetNotes(available.Version, available.IsNewer ? available.Notes : null);
        update.IsEnabled = Applicable(available);
        status.Text = available.ExpiresUtc <= DateTimeOffset.UtcNow
            ? "Cette offre a expiré. Relancez la recherche."
            : !available.IsNewer
                ? "Vous utilisez la dernière version proposée."
                : !available.SupportsCurrentVersion
                    ? "Une version plus récente existe, mais ce parcours ne prend pas en charge votre version actuelle. Votre installation est conservée."
                    : $"Version {available.Version} disponible.";
    }

    private Task DownloadAndSelect()
    {
        return Execute(async token =>
        {
            // Captured locally because a verification failure sets the field to null while this
            // closure still needs the offer.
            VerifiedUpdate? selected = release;
            if (!Applicable(selected))
            {
                return;
            }
            ready?.Dispose();
            ready = null;
            progress.Visibility = Visibility.Visible;
            progress.Value = 0;
            status.Text = "Téléchargement et vérification de la mise à jour…";
            long started = Stopwatch.GetTimestamp();
            // Diagnostic metadata is best effort, so a failure reading the version is swallowed
            // and never stops the download.
            try
            {
                Diagnostics.DiagnosticEvents.UpdateMetadata(services.ReadVersion() ?? "unknown", selected!.Version);
            }
            catch
            {
            }
            Diagnostics.DiagnosticEvents.Record("update-download", "started");
            try
            {
                ready = await services.Client.Download(
                    selected!,
                    store.DownloadDirectory,
                    new Progress<long>(bytes =>
                    {
                        if (!closed)
                        {
                            // Received bytes are scaled to 0–100 against the offer's length: 3 000
                            // 000 of 12 000 000 bytes gives 25.
                            progress.Value = 100.0 * bytes / selected!.Length;
                        }
                    }),
                    token);
                Diagnostics.DiagnosticEvents.Record(
                    "update-download",
                    "ok",
                    Stopwatch.GetElapsedTime(started),
                    selected!.Length);
                Diagnostics.DiagnosticEvents.Record("update-verify", "ok");
            }
            catch (Exception error)
            {
                Diagnostics.DiagnosticEvents.RecordFailure(
                    "update-download",
                    error,
                    Stopwatch.GetElapsedTime(started));
                // InvalidDataException means verification failed, so the offer is dropped and
                // Execute's finally then leaves the update button disabled.
                if (error is InvalidDataException)
                {
                    this.services.Invalidated?.Invoke();
                    release = null;
                    Diagnostics.DiagnosticEvents.Record("update-verify", "failed", error: "signature");
                }
                // Rethrown so Execute shows the message and restores the buttons.
                throw;
            }
            finally
            {
                // Resets the metadata whatever the outcome.
                Diagnostics.DiagnosticEvents.UpdateMetadata("unknown", "unknown");
            }
            // A cancel that arrives after the download finished still abandons it, and ready is
            // disposed by the next check, download or close.
            token.ThrowIfCancellationRequested();
            // If the window closed during the await, nothing is handed over, because Closed and
            // Execute's finally release ready.
            if (closed)
            {
                return;
            }
            SelectedDownload = ready;
            // Clearing ready hands ownership to SelectedDownload, so later calls and Closed no
            // longer dispose it.
            ready = null;
            if (services.Complete is not null)
            {
                services.Complete();
            }
            else
            {
                // Setting DialogResult closes a window shown with ShowDialog and returns true to
                // its caller.
                DialogResult = true;
            }
        });
    }

    /// <summary>
    /// Ignores the call while another operation runs, disables both actions and shows cancel during
    /// the work, then turns the outcome into a status message.
    /// </summary>
    private async Task Execute(Func<CancellationToken, Task> work)
    {
        if (operation is not null)
        {
            return;
        }
        using CancellationTokenSource cancellation = new();
        try
        {
            operation = cancellation;
            check.IsEnabled = update.IsEnabled = false;
            cancel.Visibility = Visibility.Visible;
            await work(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            if (!closed)
            {
                // A request on this source means the user or closing cancelled. Any other
                // OperationCanceledException, such as an HttpClient timeout, is reported as a slow
                // server.
                status.Text = cancellation.IsCancellationRequested
                    ? "Opération annulée. Votre installation est conservée."
                    : "Le serveur met trop de temps à répondre. Réessayez plus tard.";
            }
        }
        catch (Exception error)
        {
            if (!closed)
            {
                status.Text = SafeMessage(error);
            }
        }
        finally
        {
            // Cleared before the using block disposes the source, so the cancel button and Closed
            // see null rather than a disposed source.
            operation = null;
            if (closed)
            {
                // Closed may have run before ready was assigned, so a download that finished after
                // closing is released here.
                ready?.Dispose();
                ready = null;
            }
            else
            {
                check.IsEnabled = true;
                // Recomputed rather than restored, so an offer that expired or was dropped during
                // the operation leaves the button off.
                update.IsEnabled = Applicable(release);
                cancel.Visibility = Visibility.Collapsed;
                progress.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Checked at call time, so the same offer stops qualifying once its expiry passes.
    /// </summary>
    private static bool Applicable(VerifiedUpdate? candidate) =>
        candidate is { IsNewer: true, SupportsCurrentVersion: true } && candidate.ExpiresUtc > DateTimeOffset.UtcNow;

    /// <summary>
    /// Only an access-denied message is shown as is. Verification failures and every other error
    /// get fixed texts, so no exception detail reaches the window.
    /// </summary>
    internal static string SafeMessage(Exception error) => error switch
    {
        UpdateAccessDeniedException denied => denied.Message,
        InvalidDataException => "La mise à jour n'a pas pu être vérifiée. Aucun installateur ne sera lancé.",
        _ => "La mise à jour n'a pas pu être préparée. Vérifiez votre connexion et réessayez. Votre installation est conservée.",
    };
}
