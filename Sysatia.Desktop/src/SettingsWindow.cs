/*
 * Builds the settings dialog in code: theme choice, session startup, an updates button and
 * diagnostics, with each change saved as soon as the user makes it. Theme changes go through the
 * caller's changeTheme callback and startup through StartupRegistration. A failure in either puts
 * the control back and shows the error in the shared message line. The updates button only raises
 * UpdatesRequested. Its availability dot is set from outside through SetUpdateAvailable and
 * redrawn when Windows high-contrast mode changes.
 */
using System.ComponentModel;
using System.IO;
using Sysatia.Installation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Sysatia.Desktop;

internal sealed class SettingsWindow : Window
{
    private readonly Button updates = new() { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 18) };
    private readonly Ellipse updateDot = UpdateAvailabilityIndicator.Create();

    internal event Action? UpdatesRequested;

    /// <summary>
    /// Last value passed to SetUpdateAvailable, kept so the indicator can be redrawn with the same
    /// state.
    /// </summary>
    private bool updateAvailable;
    internal void SetUpdateAvailable(bool available)
    {
        updateAvailable = available;
        UpdateAvailabilityIndicator.Apply(
            updates, updateDot, "Mises à jour…", available);
    }

    private void SystemAppearanceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only high-contrast switches matter here. The redraw is posted to the window's dispatcher
        // so it runs on the UI thread, whatever thread raised the static event.
        if (e.PropertyName != nameof(SystemParameters.HighContrast)) return;
        _ = Dispatcher.InvokeAsync(() => SetUpdateAvailable(updateAvailable));
    }

    internal SettingsWindow(string configuration, bool dark, Action<bool> changeTheme, string? versionLabel = null)
    {
        Title = "Réglages — Frérèche";
        Width = 660; Height = 720; MinWidth = 530; MinHeight = 490;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExperienceTheme.Apply(this, dark);
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "À votre façon", FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,6) });
        var version = new TextBlock { Text = versionLabel ?? DesktopRelease.CurrentLabel,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18) };
        // A resource reference rather than a fixed brush, so the text follows whatever "Muted"
        // resolves to when the resources change.
        version.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        panel.Children.Add(version);
        var choices = new ComboBox { ItemsSource = new[] { "Clair", "Sombre" }, SelectedIndex = dark ? 1 : 0, Width = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 22) };
        panel.Children.Add(new Label { Content = "_Thème", Target = choices, Padding = new Thickness(0) });
        panel.Children.Add(choices);
        var startup = new CheckBox { Content = "Démarrer Frérèche avec ma session Windows", Margin = new Thickness(0, 0, 0, 16) };
        panel.Children.Add(startup);
        var message = new TextBlock { Text = "Les choix sont appliqués immédiatement. Les animations suivent le réglage de Windows.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,0,0,20) };
        message.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        panel.Children.Add(message);
        // Resolved before any handler runs; if the process path is unknown, the constructor throws
        // and no window is built.
        string executable = Environment.ProcessPath ?? throw new IOException("Emplacement de Frérèche introuvable.");
        Loaded += (_, _) =>
        {
            // Startup state is read once the window loads. If reading fails, the box is disabled
            // so it cannot write over a state that was never known.
            try { startup.IsChecked = StartupRegistration.IsEnabled(configuration, executable); }
            catch (Exception error) { startup.IsEnabled = false; message.Text = $"Le réglage de démarrage n'a pas pu être lu : {error.Message}"; }
        };
        startup.Click += (_, _) =>
        {
            try { StartupRegistration.SetEnabled(configuration, executable, startup.IsChecked == true); message.Text = "Réglage de démarrage enregistré pour ce compte Windows."; }
            catch (Exception error) { startup.IsChecked = !(startup.IsChecked == true); message.Text = $"Le réglage n'a pas été enregistré : {error.Message}"; }
        };
        // Set while the catch restores the index, so the SelectionChanged event this raises
        // returns at once instead of calling changeTheme again.
        bool updating = false;
        choices.SelectionChanged += (_, _) =>
        {
            if (updating) return;
            bool next = choices.SelectedIndex == 1;
            // dark changes only after changeTheme succeeds. For example, starting from Clair,
            // picking Sombre with a throwing callback leaves dark false, and the box goes back to
            // index 0.
            try { changeTheme(next); dark = next; ExperienceTheme.Apply(this, dark); message.Text = "Thème enregistré pour ce compte Windows."; }
            catch (Exception error) { updating = true; choices.SelectedIndex = dark ? 1 : 0; updating = false; message.Text = $"Le thème n'a pas été enregistré : {error.Message}"; }
        };
        var updateContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        updateContent.Children.Add(new TextBlock { Text = "Mises à jour…", VerticalAlignment = VerticalAlignment.Center });
        updateContent.Children.Add(updateDot);
        updates.Content = updateContent;
        // Starts with no update shown until the owner reports one.
        SetUpdateAvailable(false);
        updates.Click += (_, _) => UpdatesRequested?.Invoke();
        panel.Children.Add(updates);
        panel.Children.Add(DiagnosticsSettings.Create(configuration));
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var close = new Button { Content = "Fermer", IsCancel = true }; close.Click += (_, _) => Close();
        actions.Children.Add(close); panel.Children.Add(actions);
        panel.Children.Remove(actions);
        var root = new DockPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        actions.Margin = new Thickness(28, 8, 28, 20);
        root.Children.Add(actions);
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        scroll.SetResourceReference(Control.ForegroundProperty, "Ink");
        root.Children.Add(scroll);
        Content = root; WindowLayout.Attach(this);
        // The static event is joined on load and left on close, because a subscription to it would
        // otherwise keep this window referenced.
        Loaded += (_, _) => SystemParameters.StaticPropertyChanged += SystemAppearanceChanged;
        Closed += (_, _) => SystemParameters.StaticPropertyChanged -= SystemAppearanceChanged;
    }
}
