/*
 * Turns a selected row into readable French text and shows it in a read-only dialog. Describe
 * picks the layout from the row's runtime type, and RowDetailsWindow takes the resulting string
 * together with the dark-theme flag.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Sysatia.Desktop;

internal static class RowDetails
{
    /// <summary>
    /// Matches on the row's concrete type, so OwnRow, ReceivedRow and SearchRow each get their own
    /// labels with blank lines between entries. Any other object, including null, falls to the
    /// discard arm and yields null.
    /// </summary>
    internal static string Describe(object row) =>
        row switch
        {
            OwnRow own => $"Dossier : {own.Name}\n\nEmplacement sur ce PC :\n{own.Root}\n\nAccès accordés :\n{own.Grants}",
            ReceivedRow received => $"Dossier : {received.Name}\n\nOrdinateur : {received.ComputerName}\n\nDroit : {received.Right}\n\nOuverture :\n{received.State}",
            SearchRow result => $"Nom : {result.Name}\n\nOrdinateur : {result.OwnerName}\n\nDossier partagé : {result.Folder}\n\nEmplacement dans le dossier :\n{result.RelativePath}",
            _ => null,
        };
}

internal sealed class RowDetailsWindow : Window
{
    internal RowDetailsWindow(string text, bool dark)
    {
        Title = "Détails de la sélection · Frérèche";
        Width = 720; Height = 510; MinWidth = 420; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var grid = new Grid { Margin = new Thickness(24) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A default row takes all remaining height, so the text box grows with the window while
        // the title and the button keep their natural size.
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = "Détails de la sélection", FontSize = 22,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,16) });
        var details = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(12),
        };
        AutomationProperties.SetName(details, "Détails de la sélection, lecture seule");
        Grid.SetRow(details, 1);
        grid.Children.Add(details);
        // IsCancel lets Escape trigger this button, which then closes the window.
        var close = new Button { Content = "Fermer", IsCancel = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,16,0,0) };
        close.Click += (_, _) => Close();
        Grid.SetRow(close, 2);
        grid.Children.Add(close);
        Content = grid;
        WindowLayout.Attach(this);
        ExperienceTheme.Apply(this, dark);
        Loaded += (_, _) => details.Focus();
    }
}
