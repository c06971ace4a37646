/*
 * Displays release notes as a bordered, scrollable bullet list under a heading naming the version.
 * The constructor builds a heading row above a scroll viewer that holds the item stack, and the
 * panel starts collapsed. SetNotes replaces every item, resets the scroll position and shows the
 * panel only when at least one line remains.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Sysatia.Desktop;

sealed class UpdateReleaseNotes : Border
{
    private readonly ScrollViewer scroll;
    private readonly TextBlock heading = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };
    private readonly StackPanel items = new();

    internal UpdateReleaseNotes()
    {
        Padding = new(16);
        CornerRadius = new(10);
        BorderThickness = new(1);
        // Longer notes scroll inside the viewer instead of growing the panel past this height.
        MaxHeight = 240;
        Visibility = Visibility.Collapsed;
        SetResourceReference(BackgroundProperty, "Surface");
        SetResourceReference(BorderBrushProperty, "Line");
        scroll = new()
        {
            Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = true
        };
        Grid grid = new();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(heading);
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        Child = grid;
    }

    internal void SetNotes(string version, string? text)
    {
        items.Children.Clear();
        scroll.ScrollToTop();
        heading.Text = "Nouveautés de la version " + version;
        AutomationProperties.SetName(scroll, heading.Text);
        // Entries are trimmed and empty ones dropped, which also removes a trailing carriage
        // return. Example: "- Plus rapide\r\n\r\n•  Stable" yields "Plus rapide" and "Stable".
        foreach (string rawLine in (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A leading "• " or "- " marker is dropped because every row draws its own bullet.
            string line = rawLine.StartsWith("• ", StringComparison.Ordinal) || rawLine.StartsWith("- ", StringComparison.Ordinal)
                ? rawLine[2..].TrimStart() : rawLine;
            if (string.IsNullOrWhiteSpace(line))
                continue;
            Grid row = new() { Margin = new(0, 0, 8, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock bullet = new() { Text = "•", Margin = new(0, 0, 10, 0) };
            TextBlock entry = new() { Text = line, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(entry, 1);
            row.Children.Add(bullet);
            row.Children.Add(entry);
            items.Children.Add(row);
        }
        // Null, empty or blank text leaves no rows, so the panel collapses.
        Visibility = items.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
