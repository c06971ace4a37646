/*
 * Runs device pairing in one of two modes, chosen by whether a peer is given. With no peer, this
 * PC hosts: it shows an invitation code, registers Confirm as the runtime's confirmation callback,
 * and waits for the invitation to complete. With a peer, the user types that PC's code and
 * JoinClick runs runtime.Join on a worker thread. Both paths end in Display, which records Outcome
 * and locks the controls, then in CloseOnSuccess. Closing cancels the shared stop token, but while
 * a join or a commit is still running it keeps the window open and reports the cancellation
 * instead.
 */
using System.Threading;
using System.Windows;
using Sysatia.Core;

namespace Sysatia.Desktop;

public partial class PairingWindow : Window
{
    private readonly DesktopRuntime runtime;
    private readonly DiscoveredComputer? peer;
    /// <summary>
    /// Passed to Join and cancelled whenever the window tries to close, so an in-flight join can be
    /// abandoned.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private PairingInvitation? invitation;
    /// <summary>
    /// Replaced on each Confirm call and completed by the Accept, Reject or closing handlers,
    /// whichever comes first.
    /// </summary>
    private TaskCompletionSource<bool>? confirmation;
    /// <summary>
    /// True only while Join runs; it blocks a second click and turns a close attempt into a
    /// cancellation request.
    /// </summary>
    private bool joining;
    internal PairingOutcome? Outcome { get; private set; }

    internal PairingWindow(DesktopRuntime runtime, DiscoveredComputer? peer = null)
    {
        InitializeComponent();
        this.runtime = runtime;
        this.peer = peer;
        WindowLayout.Attach(this);
        if (peer is null)
        {
            Code.IsReadOnly = true;
            JoinButton.Visibility = Visibility.Collapsed;
            Instruction.Text = $"Ce code appartient à « {runtime.Store.Read().Name} ». Sur l'autre PC, ouvrez Ordinateurs, cliquez sur Associer à côté de ce nom, puis saisissez ces 8 chiffres :";
            // The runtime calls this when a candidate enters the right code; it is reset to null
            // on Closed so a closed window is never asked.
            runtime.ConfirmPairing = Confirm;
            invitation = runtime.Pairing.Invite();
            Code.Text = invitation.Code;
            Loaded += async (_, _) => { var outcome = await invitation.Completion; Display(outcome); CloseOnSuccess(); };
            // The cast truncates and Math.Max clamps at zero, so 42.7 s left shows 42 and a past
            // expiry shows 0.
            timer.Tick += (_, _) => Expiry.Text = invitation.IsCommitting ? "Enregistrement en cours…" : $"Code temporaire · {Math.Max(0, (int)(invitation.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds)} s restantes";
            timer.Start();
        }
        else
        {
            Instruction.Text = $"Sur « {peer.Name} », cliquez sur « Associer un ordinateur… ». Saisissez ici ses 8 chiffres :";
            Expiry.Text = "Le propriétaire confirmera ensuite votre demande sur son PC.";
            Loaded += (_, _) => Code.Focus();
        }
        Closing += (_, e) =>
        {
            // Closing now could lose a pairing that is being saved, so the close is refused and
            // the window stays open to report the result.
            if (joining || (invitation?.IsCommitting ?? false))
            {
                e.Cancel = true;
                stop.Cancel();
                invitation?.Dispose();
                Information.Text = "Annulation demandée. Vérification de l'enregistrement en cours…";
            }
            else
            {
                stop.Cancel();
                // An invitation is disposed only if pairing did not complete.
                if (Outcome?.Complete != true)
                    invitation?.Dispose();
                // Answers any pending confirmation with false so Confirm's await ends as a
                // refusal.
                confirmation?.TrySetResult(false);
            }
        };
        Closed += (_, _) => { timer.Stop(); if (peer is null) runtime.ConfirmPairing = null; };
    }

    private async Task<bool> Confirm(KnownComputer candidate, CancellationToken cancellation)
    {
        // Continuations run asynchronously so TrySetResult from a button click does not resume the
        // runtime inline inside the click handler.
        confirmation = new(TaskCreationOptions.RunContinuationsAsynchronously);
        CandidateName.Text = $"« {candidate.Name} » a saisi le bon code. Autoriser l'association avec ce PC ?";
        CandidatePanel.Visibility = Visibility.Visible;
        // The runtime's token can end the wait early; finally hides the panel on accept, reject or
        // cancellation alike.
        try { return await confirmation.Task.WaitAsync(cancellation); }
        finally { CandidatePanel.Visibility = Visibility.Collapsed; }
    }
    private void Display(PairingOutcome outcome)
    {
        Outcome = outcome; timer.Stop(); Code.Clear(); Code.IsEnabled = false; CandidatePanel.Visibility = Visibility.Collapsed;
        Expiry.Text = ""; Information.Text = outcome.Message; JoinButton.IsEnabled = false; CloseButton.Content = "Fermer";
    }
    private void CloseOnSuccess()
    {
        // Closes only after a completed outcome with nothing still running and the window shown.
        if (Outcome?.Complete == true && !joining && invitation?.IsCommitting != true && IsVisible) Close();
    }

    private async void JoinClick(object sender, RoutedEventArgs e)
    {
        if (joining || peer is null) return;
        string value = Code.Text.Trim();
        // Trimming lets " 12345678 " pass, while "1234 5678" or seven digits fail.
        if (value.Length != 8 || !value.All(char.IsAsciiDigit))
        {
            Information.Text = "Saisissez les 8 chiffres affichés sur l'autre PC.";
            return;
        }
        joining = true; Code.IsEnabled = false; JoinButton.IsEnabled = false;
        Information.Text = "Vérification du code… Confirmez ensuite la demande sur l'autre PC.";
        // Task.Run keeps Join off the UI thread; the await resumes on it so Display can touch
        // controls.
        try { Display(await Task.Run(() => runtime.Join(peer, value, stop.Token))); }
        catch (Exception error)
        {
            // Only the exception type name is logged.
            Console.Error.WriteLine($"{DateTime.UtcNow:O} pairing-ui; reason={error.GetType().Name}");
            Information.Text = "L'association n'a pas pu être confirmée. Vérifiez le code et l'accord sur l'autre PC. Si celui-ci indique une association enregistrée, elle n'accorde aucun nouveau droit aux dossiers.";
            Code.Clear();
            // Retry is offered only if no close has been requested.
            Code.IsEnabled = !stop.IsCancellationRequested;
            JoinButton.IsEnabled = !stop.IsCancellationRequested;
        }
        finally { joining = false; CloseButton.Content = "Fermer"; CloseOnSuccess(); }
    }
    private void AcceptClick(object sender, RoutedEventArgs e) => confirmation?.TrySetResult(true);
    private void RejectClick(object sender, RoutedEventArgs e) => confirmation?.TrySetResult(false);
    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
