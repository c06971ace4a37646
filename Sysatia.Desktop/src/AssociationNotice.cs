/*
 * A banner that starts collapsed: Present fills in its text and shows it, and Dismiss hides it.
 * The close button and a single DispatcherTimer both call Dismiss, so either way it ends in the
 * same empty, collapsed state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Sysatia.Desktop;

/// <summary>
/// The notice of a successful association above the main window's lists: it stays a while, or
/// until closed, and is read out by screen readers when it appears.
/// </summary>
public sealed class AssociationNotice : ContentControl
{
    private readonly TextBlock text = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(20) };

    public AssociationNotice()
    {
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        var close = new Button { Content = "Fermer", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        close.Click += (_, _) => Dismiss();
        DockPanel.SetDock(close, Dock.Right);
        // The close button is added first and docked right, so the text, as the DockPanel's last
        // child, fills the rest of the row.
        var frame = new Border { Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = new DockPanel { Children = { close, text } } };
        frame.SetResourceReference(Border.BackgroundProperty, "Surface");
        frame.SetResourceReference(Border.BorderBrushProperty, "Accent");
        Content = frame;
        timer.Tick += (_, _) => Dismiss();
    }

    internal void Present(string message)
    {
        text.Text = message;
        Visibility = Visibility.Visible;
        // Stopping before starting restarts the count. A second message shown 15 seconds after the
        // first still gets its full 20 seconds.
        timer.Stop();
        timer.Start();
    }

    internal void Dismiss()
    {
        timer.Stop();
        Visibility = Visibility.Collapsed;
        text.Text = "";
    }
}
