using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sysatia.Desktop;

/// <summary>
/// The pieces the tour's pictures are drawn with; every colour is a theme brush taken by its
/// resource key, so the pictures follow the light and dark appearances.
/// </summary>
internal static class TourVisuals
{
  /// <summary>A wrapped text in the window's ink, or in the brush named by foreground.</summary>
  internal static TextBlock Text(string text, double size, bool bold, string? foreground = null)
  {
    var block = new TextBlock
    {
      Text = text,
      FontSize = size,
      FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
      TextWrapping = TextWrapping.Wrap,
    };
    if (foreground is not null) block.SetResourceReference(TextBlock.ForegroundProperty, foreground);
    return block;
  }

  /// <summary>A one-pixel border around child, with the given corner radius.</summary>
  internal static Border Frame(UIElement child, string background, string border, double radius)
  {
    var frame = new Border
    {
      Child = child,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(radius),
    };
    frame.SetResourceReference(Border.BackgroundProperty, background);
    frame.SetResourceReference(Border.BorderBrushProperty, border);
    return frame;
  }

  /// <summary>
  /// A list in the manner of a details view: the headers over a rule, then one line per row, the
  /// columns sharing the width in the proportions given.
  /// </summary>
  internal static FrameworkElement Table(string[] headers, double[] widths, FrameworkElement[][] rows)
  {
    var table = new Grid { Margin = new Thickness(12, 0, 12, 0) };
    foreach (var width in widths)
      table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
    for (var row = 0; row <= rows.Length; row++)
      table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    for (var column = 0; column < headers.Length; column++)
    {
      var header = Text(headers[column], 12, true, "Muted");
      header.Margin = new Thickness(0, 0, 8, 6);
      Place(table, header, 0, column);
    }
    var rule = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 6) };
    rule.SetResourceReference(Border.BorderBrushProperty, "Line");
    Grid.SetColumnSpan(rule, headers.Length);
    table.Children.Add(rule);
    for (var row = 0; row < rows.Length; row++)
    {
      for (var column = 0; column < rows[row].Length; column++)
      {
        var cell = rows[row][column];
        cell.Margin = new Thickness(0, 0, 8, 6);
        cell.VerticalAlignment = VerticalAlignment.Center;
        Place(table, cell, row + 1, column);
      }
    }
    return table;
  }

  /// <summary>A window as Windows draws it: a title bar with its caption buttons over the content.</summary>
  internal static FrameworkElement Window(string title, UIElement content)
  {
    var bar = new DockPanel { Margin = new Thickness(12, 8, 12, 8) };
    var buttons = Text("—     ☐     ✕", 12, false, "Muted");
    DockPanel.SetDock(buttons, Dock.Right);
    bar.Children.Add(buttons);
    bar.Children.Add(Text(title, 12, false, "Muted"));
    var body = new DockPanel();
    DockPanel.SetDock(bar, Dock.Top);
    body.Children.Add(bar);
    body.Children.Add(content);
    var window = Frame(body, "Surface", "Line", 8);
    window.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.2, Color = Colors.Black };
    return window;
  }

  /// <summary>A coloured status dot, as the computer list shows beside each computer.</summary>
  internal static FrameworkElement Dot(Brush fill) =>
    new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = fill, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };

  /// <summary>A drawn button: a framed label, the primary one framed and written in the accent.</summary>
  internal static FrameworkElement Button(string label, bool primary = false)
  {
    var text = Text(label, 12, primary, primary ? "Accent" : null);
    var button = Frame(text, "Surface", primary ? "Accent" : "Line", 4);
    button.Padding = new Thickness(10, 4, 10, 4);
    button.Margin = new Thickness(0, 0, 8, 0);
    button.HorizontalAlignment = HorizontalAlignment.Left;
    return button;
  }

  private static void Place(Grid table, UIElement element, int row, int column)
  {
    Grid.SetRow(element, row);
    Grid.SetColumn(element, column);
    table.Children.Add(element);
  }
}
