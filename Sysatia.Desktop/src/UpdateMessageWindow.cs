/*
 * Shows one update message in a small themed window; its Fermer button is both default and cancel,
 * so a click, Enter or Escape closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sysatia.Desktop;

sealed class UpdateMessageWindow : Window
{
    internal UpdateMessageWindow(bool dark, string message)
    {
        Title = "Mise à jour — Frérèche";
        Width = 520;
        Height = 250;
        MinWidth = 420;
        MinHeight = 230;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UpdateTheme.Apply(this, dark);
        StackPanel panel = new() { Margin = new(28) };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 20) });
        Button close = new() { Content = "Fermer", IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
        WindowLayout.Attach(this);
    }
}
