/*
 * Draws the notification area of the taskbar. The upper row holds the hidden-icons flyout, aligned
 * to the bottom right. The lower row holds the taskbar, with the tray docked right and the start
 * text filling the rest. The icon labelled "F" is marked with bold accent text and a 2-pixel
 * accent border, while the other icons use the line colour.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sysatia.Desktop;

/// <summary>
/// Tour picture of the Windows taskbar: the « Afficher les icônes cachées » arrow opened on the
/// hidden icons, the Frérèche icon framed among them, and the clock.
/// </summary>
internal sealed class TrayTourIllustration : Grid
{
  internal TrayTourIllustration()
  {
    Margin = new Thickness(18);
    // The star row takes whatever height the auto-sized taskbar row leaves, and the flyout sits at
    // its bottom.
    RowDefinitions.Add(new RowDefinition());
    RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    var hidden = new StackPanel { Margin = new Thickness(14) };
    hidden.Children.Add(TourVisuals.Text("Icônes cachées", 12, false, "Muted"));
    var icons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
    foreach (var icon in new[] { "☁", "🔊", "F", "🛡" })
    {
      // The test icon == "F" alone picks the bold text, the accent text brush and the accent
      // border.
      var frame = TourVisuals.Frame(TourVisuals.Text(icon, 16, icon == "F", icon == "F" ? "Accent" : null), "Surface", icon == "F" ? "Accent" : "Line", 4);
      frame.Width = frame.Height = 40;
      frame.Margin = new Thickness(0, 0, 8, 0);
      // Frame's Child is typed as UIElement, so the pattern match recovers the TextBlock to centre
      // its glyph in the 40-pixel square.
      if (frame.Child is TextBlock text) { text.HorizontalAlignment = HorizontalAlignment.Center; text.VerticalAlignment = VerticalAlignment.Center; }
      if (icon == "F") frame.BorderThickness = new Thickness(2);
      icons.Children.Add(frame);
    }
    hidden.Children.Add(icons);
    var hint = TourVisuals.Text("Double-cliquez sur l’icône Frérèche pour rouvrir sa fenêtre.", 12, false);
    hint.Margin = new Thickness(0, 12, 0, 0);
    hidden.Children.Add(hint);
    var flyout = TourVisuals.Frame(hidden, "Surface", "Line", 8);
    flyout.Width = 280;
    flyout.HorizontalAlignment = HorizontalAlignment.Right;
    flyout.VerticalAlignment = VerticalAlignment.Bottom;
    // The 120-pixel right margin moves the flyout in from the right edge, and the 8-pixel bottom
    // margin keeps it off the taskbar.
    flyout.Margin = new Thickness(0, 0, 120, 8);
    Children.Add(flyout);

    var bar = new DockPanel { Margin = new Thickness(12, 8, 12, 8) };
    var tray = new StackPanel { Orientation = Orientation.Horizontal };
    var arrow = TourVisuals.Frame(TourVisuals.Text("˄", 14, true), "Surface", "Accent", 4);
    arrow.Padding = new Thickness(8, 2, 8, 2);
    arrow.ToolTip = "Afficher les icônes cachées";
    tray.Children.Add(arrow);
    // The clock is fixed two-line text, right-aligned like a taskbar clock.
    var clock = TourVisuals.Text("14:32\n12/05/2025", 11, false);
    clock.Margin = new Thickness(16, 0, 0, 0);
    clock.TextAlignment = TextAlignment.Right;
    tray.Children.Add(clock);
    // Docked right before the start text is added, so the start text becomes the last child and
    // fills the rest of the bar.
    DockPanel.SetDock(tray, Dock.Right);
    bar.Children.Add(tray);
    var start = TourVisuals.Text("⊞   Démarrer      Rechercher", 13, false);
    start.VerticalAlignment = VerticalAlignment.Center;
    bar.Children.Add(start);
    // A radius of 0 gives the taskbar square corners, unlike the rounded frames elsewhere.
    var taskbar = TourVisuals.Frame(bar, "Surface", "Line", 0);
    Grid.SetRow(taskbar, 1);
    Children.Add(taskbar);
  }
}
