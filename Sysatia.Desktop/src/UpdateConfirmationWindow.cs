/*
 * Asks the user to confirm updating to a given version. The window stacks a title, optional
 * release notes, two explanatory paragraphs and a button row in a four-row grid. Plus tard sets
 * DialogResult to false and Mettre à jour sets it to true; in WPF, setting DialogResult closes a
 * window opened with ShowDialog and becomes its return value.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Sysatia.Desktop;

sealed class UpdateConfirmationWindow : Window
{
    internal UpdateConfirmationWindow(bool dark, string version, string? notes = null)
    {
        bool hasNotes = !string.IsNullOrWhiteSpace(notes);
        Title = "Mise à jour disponible — Frérèche";
        Width = 570;
        // Extra height and minimum height make room for the notes panel, which limits itself to
        // 240 pixels.
        Height = hasNotes ? 620 : 400;
        MinWidth = 470;
        MinHeight = hasNotes ? 600 : 370;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UpdateTheme.Apply(this, dark);
        TextBlock title = new()
        {
            Text = "Passer à la version " + version + " ?", FontSize = 23, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 16)
        };
        UpdateReleaseNotes notesPanel = new() { Margin = new(0, 0, 0, 16) };
        // SetNotes leaves the panel collapsed when the notes hold no usable line, so the star row
        // stays empty.
        notesPanel.SetNotes(version, notes);
        StackPanel body = new();
        body.Children.Add(new TextBlock
        {
            Text = "Enregistrez et fermez les fichiers ouverts depuis les lecteurs Frérèche, sur cet ordinateur et sur les autres PC qui utilisent vos dossiers.",
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12)
        });
        body.Children.Add(new TextBlock
        {
            Text = "Frérèche téléchargera et vérifiera la nouvelle version, puis quittera normalement pour l'installer. Les accès seront interrompus pendant l'installation. Windows vous demandera les autorisations nécessaires. Vos réglages et vos partages seront conservés.",
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 20)
        });
        WrapPanel actions = new() { HorizontalAlignment = HorizontalAlignment.Right };
        // Being both default and cancel, this button takes Enter and Escape, so declining needs no
        // click while updating requires one.
        Button later = new() { Content = "Plus tard", IsCancel = true, IsDefault = true };
        later.Click += (_, _) => { DialogResult = false; };
        Button apply = new() { Content = "Mettre à jour" };
        apply.SetResourceReference(StyleProperty, "Primary");
        apply.Click += (_, _) => { DialogResult = true; };
        actions.Children.Add(later);
        actions.Children.Add(apply);
        Grid grid = new() { Margin = new(28) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star-sized row gives the notes panel whatever height the other rows leave.
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(title);
        Grid.SetRow(notesPanel, 1);
        grid.Children.Add(notesPanel);
        Grid.SetRow(body, 2);
        grid.Children.Add(body);
        actions.Margin = new(0, 14, 0, 0);
        Grid.SetRow(actions, 3);
        grid.Children.Add(actions);
        Content = grid;
        WindowLayout.Attach(this);
    }
}
