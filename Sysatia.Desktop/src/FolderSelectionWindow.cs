/*
 * Offers the Desktop folders returned by DesktopFolders.Read, with each item's full path kept in
 * its Tag, and names the locations that could not be read. Choose takes the selected item's path
 * and ChooseOther takes the path from the picker. Both assign SelectedPath before setting
 * DialogResult, which closes the window, so Annuler leaves SelectedPath null.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Sysatia.Desktop;

/// <summary>
/// Chooses the folder of a new share: one of the folders on the Desktop (DesktopFolders), or any
/// other through Windows' folder picker. DialogResult is true once SelectedPath is set.
/// </summary>
internal sealed class FolderSelectionWindow : Window
{
    private readonly ListBox folders = new() { MinHeight = 160 };

    internal string? SelectedPath { get; private set; }

    internal FolderSelectionWindow()
    {
        Title = "Partager un dossier — Frérèche";
        Width = 580; Height = 520; MinWidth = 420; MinHeight = 380; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The rows, in order: title, hint, the list (which takes the spare height), unreadable
        // locations and buttons.
        var root = new Grid { Margin = new(28) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new TextBlock { Text = "Quel dossier partager ?", FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) });
        // Read once, when the window is built; a folder added to the Desktop while the window is
        // open does not appear.
        var read = DesktopFolders.Read();
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12),
            Text = (read.Folders.Length == 0 ? "Aucun dossier sur le Bureau." : "Les dossiers de votre Bureau :") + " Pour un autre emplacement, choisissez « Autre dossier… »." };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        Grid.SetRow(hint, 1);
        root.Children.Add(hint);
        foreach (var folder in read.Folders)
            folders.Items.Add(new ListBoxItem { Content = $"{folder.Name} · {folder.Location}", Tag = folder.Path, ToolTip = folder.Path, Padding = new(8, 6, 8, 6) });
        // A double click chooses whichever item is selected; with nothing selected it does nothing
        // and stays unhandled.
        folders.MouseDoubleClick += (_, e) => { if (folders.SelectedItem is ListBoxItem) { Choose(); e.Handled = true; } };
        Grid.SetRow(folders, 2);
        root.Children.Add(folders);
        var unavailable = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0),
            Text = read.UnavailableLocations.Length == 0 ? "" : "Illisible : " + string.Join(", ", read.UnavailableLocations) + ".",
            Visibility = read.UnavailableLocations.Length == 0 ? Visibility.Collapsed : Visibility.Visible };
        unavailable.SetResourceReference(TextBlock.ForegroundProperty, "ErrorInk");
        Grid.SetRow(unavailable, 3);
        root.Children.Add(unavailable);
        var actions = new DockPanel { Margin = new(0, 20, 0, 0) };
        var other = new Button { Content = "Autre dossier…" };
        other.Click += (_, _) => ChooseOther();
        // Disabled until an item is selected, so Enter, which presses this default button, does
        // nothing while the selection is empty.
        var choose = new Button { Content = "Partager ce dossier", IsDefault = true, IsEnabled = false, Margin = new(0) };
        choose.SetResourceReference(StyleProperty, "Primary");
        choose.Click += (_, _) => Choose();
        folders.SelectionChanged += (_, _) => choose.IsEnabled = folders.SelectedItem is ListBoxItem;
        var cancel = new Button { Content = "Annuler", IsCancel = true };
        DockPanel.SetDock(other, Dock.Left);
        actions.Children.Add(other);
        actions.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, choose } });
        Grid.SetRow(actions, 4);
        root.Children.Add(actions);
        Content = root;
        WindowLayout.Attach(this);
        // With no Desktop folder the list is empty, so focus goes to the picker button instead.
        Loaded += (_, _) => { if (read.Folders.Length == 0) other.Focus(); else folders.Focus(); };
    }

    private void Choose()
    {
        // Guards against a cleared selection or an item without a string Tag; in that case nothing
        // changes and the window stays open.
        if (folders.SelectedItem is not ListBoxItem { Tag: string path }) return;
        SelectedPath = path;
        DialogResult = true;
    }

    private void ChooseOther()
    {
        var picker = new OpenFolderDialog { Title = "Choisir le dossier à partager" };
        // A cancelled picker keeps this window open for another choice.
        if (picker.ShowDialog(this) != true) return;
        SelectedPath = picker.FolderName;
        DialogResult = true;
    }
}
