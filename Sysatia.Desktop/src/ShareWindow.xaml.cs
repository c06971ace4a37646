/*
 * Edits one LocalShare's name and per-computer Read and Modify rights, then saves an updated
 * HostConfiguration through the ConfigurationStore. The constructor builds one row per computer
 * and stores it in the choices dictionary, keyed by fingerprint. Filtering and SelectedPermissions
 * both read that dictionary, and collapsed rows keep their check state, so the rights of computers
 * hidden by the search are still saved. The saving flag blocks a second save and also cancels
 * closing. SaveClick captures the folder identity and writes to the store off the UI thread, and
 * asks for confirmation when a registered share's folder identity differs from the stored one.
 */
using Sysatia.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Sysatia.Desktop;

public partial class ShareWindow : Window
{
    readonly ConfigurationStore store;
    readonly HostConfiguration snapshot;
    readonly LocalShare share;
    /// <summary>
    /// True while SaveClick runs; it blocks a second save and makes the Closing handler cancel.
    /// </summary>
    bool saving;
    /// <summary>
    /// When supplied, receives every open or close request for the sharing help instead of the
    /// window's own tooltip.
    /// </summary>
    readonly Action<bool>? helpPresenter;
    /// <summary>
    /// RefreshRightsHelp prefers the hovered checkbox over the focused one.
    /// </summary>
    CheckBox? hoveredRight, focusedRight;
    bool helpOpen, helpHovered;
    /// <summary>
    /// Keyed by computer fingerprint, so Add throws if two computers share a fingerprint.
    /// </summary>
    readonly Dictionary<string, Choice> choices = [];
    internal ShareWindow(ConfigurationStore store, HostConfiguration snapshot, LocalShare share, Action<bool>? helpPresenter = null)
    {
        InitializeComponent();
        this.store = store;
        this.snapshot = snapshot;
        this.share = share;
        this.helpPresenter = helpPresenter;
        WindowLayout.Attach(this);
        FolderPath.Text = share.Root;
        ShareName.Text = share.Name;
        var root = System.IO.Path.GetFullPath(share.Root).TrimEnd('\\');
        // Shows the warning when another share's root contains this root or lies inside it.
        // Appending a backslash stops a plain prefix from matching: C:\Data\Sub matches C:\Data\,
        // but C:\Data2 does not.
        OverlapWarning.Visibility = snapshot.Shares.Any(other => other.Id != share.Id && (root.StartsWith(System.IO.Path.GetFullPath(other.Root).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase) || System.IO.Path.GetFullPath(other.Root).TrimEnd('\\').StartsWith(root + '\\', StringComparison.OrdinalIgnoreCase))) ? Visibility.Visible : Visibility.Collapsed;
        ComputerLabels labels = new ComputerLabels(snapshot.Computers);
        foreach (var computer in snapshot.Computers)
        {
            var computerName = labels.ForRecipient(computer);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var read = MakeRight("Lecture", false, computerName);
            var modify = MakeRight("Modification", true, computerName);
            // A computer with no entry in Permissions starts with both boxes clear. Any stored
            // right checks Read, and only Modify also checks Modify.
            var selected = share.Permissions.TryGetValue(computer.Fingerprint, out var right);
            read.IsChecked = selected;
            modify.IsChecked = selected && right == ShareRight.Modify;
            // These handlers are attached after the initial state is set. Checking Modify forces
            // Read on, and clearing Read clears Modify, so Modify never stays checked without
            // Read.
            modify.Checked += (_, _) => read.IsChecked = true;
            read.Unchecked += (_, _) => modify.IsChecked = false;
            var rights = new StackPanel { Orientation = Orientation.Horizontal };
            rights.Children.Add(read);
            rights.Children.Add(modify);
            DockPanel.SetDock(rights, Dock.Right);
            row.Children.Add(rights);
            row.Children.Add(new TextBlock { Text = computerName, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            choices.Add(computer.Fingerprint, new(computerName, row, read, modify));
            GrantsPanel.Children.Add(row);
        }
        if (snapshot.Computers.Length == 0)
            GrantsPanel.Children.Add(new TextBlock { Text = "Aucun PC associé. Le dossier restera privé tant qu'aucun accès n'est accordé.", TextWrapping = TextWrapping.Wrap });
        // Runs once so the summary line shows counts before the user types.
        FilterComputers();

        Closing += (_, e) => { if (saving) e.Cancel = true; };
        // Closes the help when the window loses activation or closes, so a tooltip or presenter is
        // not left open.
        Deactivated += (_, _) => ShowSharingHelp(false);
        Closed += (_, _) => ShowSharingHelp(false);
    }

    void RefreshRightsHelp()
    {
        // Falls back to an empty string when no right is hovered or focused.
        RightsHelp.Text = (hoveredRight ?? focusedRight) is { } checkbox ? AutomationProperties.GetHelpText(checkbox) : "";
    }

    void SharingHelpClick(object sender, RoutedEventArgs e) => ShowSharingHelp(!helpOpen);
    void SharingHelpEnter(object sender, MouseEventArgs e) { helpHovered = true; ShowSharingHelp(true); }
    void SharingHelpLeave(object sender, MouseEventArgs e) { helpHovered = false; ShowSharingHelp(false); }
    /// <summary>
    /// Skips this while the mouse is over the button, because MouseEnter has already opened the
    /// help.
    /// </summary>
    void SharingHelpFocus(object sender, KeyboardFocusChangedEventArgs e) { if (!helpHovered) ShowSharingHelp(true); }
    void SharingHelpBlur(object sender, KeyboardFocusChangedEventArgs e) => ShowSharingHelp(false);
    void SharingHelpKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ShowSharingHelp(false);
            e.Handled = true;
        }
    }

    void ShowSharingHelp(bool open)
    {
        helpOpen = open;
        if (helpPresenter is not null)
        {
            helpPresenter(open);
            return;
        }
        // The cast expects the SharingHelp ToolTip property, set in XAML, to be a ToolTip object;
        // any other value makes it throw.
        var tip = (ToolTip)SharingHelp.ToolTip;
        tip.PlacementTarget = SharingHelp;
        tip.IsOpen = open;
    }

    /// <summary>
    /// Builds one right checkbox with an icon that follows its check state. The automation name
    /// joins the label and the computer name, for example "Lecture pour" followed by that name.
    /// </summary>
    CheckBox MakeRight(string text, bool modification, string computer)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new Path { Width = 20, Height = 20, Stretch = Stretch.Uniform, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), IsHitTestVisible = false };
        icon.SetResourceReference(Shape.StrokeProperty, "Muted");
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = text });
        var checkbox = new CheckBox { Content = content, Margin = new Thickness(12, 6, 0, 6), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(checkbox, text + " pour " + computer);
        AutomationProperties.SetHelpText(checkbox, modification ? "Modification : lire, créer, écrire, renommer et supprimer." : "Lecture : consulter et copier.");
        checkbox.Checked += (_, _) => Update();
        checkbox.Unchecked += (_, _) => Update();
        // Draws the unchecked icon now. When the constructor later sets IsChecked to true, the
        // Checked handler redraws it.
        Update();
        checkbox.MouseEnter += (_, _) => { hoveredRight = checkbox; RefreshRightsHelp(); };
        // Clears the reference only if this checkbox is still the recorded one, because another
        // checkbox may have been entered since.
        checkbox.MouseLeave += (_, _) => { if (ReferenceEquals(hoveredRight, checkbox)) hoveredRight = null; RefreshRightsHelp(); };
        checkbox.GotKeyboardFocus += (_, _) => { focusedRight = checkbox; RefreshRightsHelp(); };
        checkbox.LostKeyboardFocus += (_, _) => { if (ReferenceEquals(focusedRight, checkbox)) focusedRight = null; RefreshRightsHelp(); };
        // When filtering collapses a row, drops references to its checkboxes so the help text
        // never describes a right that is not visible.
        checkbox.IsVisibleChanged += (_, _) =>
        {
            if (!checkbox.IsVisible)
            {
                if (ReferenceEquals(hoveredRight, checkbox)) hoveredRight = null;
                if (ReferenceEquals(focusedRight, checkbox)) focusedRight = null;
                RefreshRightsHelp();
            }
        };
        return checkbox;
        void Update()
        {
            var on = checkbox.IsChecked == true;
            // The path depends on both the kind of right and the check state, and the stroke
            // switches to the Accent resource when checked.
            var data = modification
                ? on ? "M 3,15 L 3,21 L 9,21 L 21,9 L 15,3 Z M 12,6 L 18,12 M 3,15 L 9,21 M 13,22 L 22,22" : "M 3,15 L 3,21 L 9,21 L 21,9 L 15,3 Z M 12,6 L 18,12 M 3,3 L 22,22"
                : on ? "M 1,12 Q 12,0 23,12 Q 12,24 1,12 Z M 16,12 A 4,4 0 1 1 8,12 A 4,4 0 1 1 16,12" : "M 1,8 Q 12,20 23,8 M 4,11 L 1,15 M 9,14 L 8,19 M 15,14 L 16,19 M 20,11 L 23,15";
            icon.Data = Geometry.Parse(data);
            icon.SetResourceReference(Shape.StrokeProperty, on ? "Accent" : "Muted");
        }
    }

    void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // Skips filtering while SearchSummary is still null.
        if (SearchSummary is not null) FilterComputers();
    }

    void FilterComputers()
    {
        var query = ComputerSearch.Text.Trim();
        var visible = 0;
        foreach (var choice in choices.Values)
        {
            // An empty query matches every name, so clearing the search shows all rows.
            var match = choice.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase);
            choice.Row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            if (match) visible++;
        }
        // With 5 computers and 2 matches, this reads "2 ordinateur(s) sur 5 …". The no-match text
        // appears only when at least one computer exists.
        SearchSummary.Text = visible == 0 && choices.Count > 0 ? "Aucun ordinateur ne correspond. Les droits des autres PC restent conservés." : $"{visible} ordinateur(s) sur {choices.Count} · Pour retirer le droit de ce partage, décochez Lecture et Modification.";
    }

    /// <summary>
    /// Reads every choice, visible or not. A computer is included only if Read is checked, and it
    /// maps to Modify when Modify is also checked. Computers with no entry end up with no right on
    /// the share.
    /// </summary>
    internal Dictionary<string, ShareRight> SelectedPermissions() => choices.Where(c => c.Value.Read.IsChecked == true).ToDictionary(c => c.Key, c => c.Value.Modify.IsChecked == true ? ShareRight.Modify : ShareRight.Read);

    sealed record Choice(string Name, FrameworkElement Row, CheckBox Read, CheckBox Modify);

    async void SaveClick(object sender, RoutedEventArgs e)
    {
        if (saving) return;
        saving = true;
        SaveButton.IsEnabled = false;
        ErrorText.Text = "Enregistrement…";
        ShareName.IsEnabled = false;
        GrantsPanel.IsEnabled = false;
        ComputerSearch.IsEnabled = false;
        try
        {
            var permissions = SelectedPermissions();
            // registered is false for a share not yet in the snapshot. Such a share skips identity
            // capture and confirmation and keeps its existing RootIdentity.
            var registered = snapshot.Shares.Any(s => s.Id == share.Id);
            string? identity = registered ? await Task.Run(() => ShareRootIdentity.Capture(share.Root)) : null;
            // Any answer but Yes returns without writing, and the finally block re-enables the
            // form.
            if (registered && identity != share.RootIdentity && MessageBox.Show(this,
                "Le dossier à ce chemin a changé ou n'a pas encore été confirmé. Enregistrer appliquera les droits affichés au dossier actuellement présent. Vérifiez son contenu avant de reprendre le partage.\n\nConfirmer ce dossier et reprendre le partage ?",
                "Confirmer le dossier partagé", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                ErrorText.Text = "Partage suspendu ; aucun nouveau dossier n'a été confirmé.";
                return;
            }
            var updated = share with { Name = ShareName.Text.Trim(), Permissions = permissions, RootIdentity = registered ? identity : share.RootIdentity };
            // Replaces the share with the matching Id in place, or appends it when it is new.
            var shares = registered ? snapshot.Shares.Select(s => s.Id == share.Id ? updated : s).ToArray() : [.. snapshot.Shares, updated];
            // Passes the Revision of the snapshot the dialog was opened with. Any exception from
            // Save is logged and shown in ErrorText.
            await Task.Run(() => store.Save(snapshot with { Shares = shares }, snapshot.Revision));
            // Must be cleared before DialogResult is set, because setting DialogResult closes the
            // window and the Closing handler would otherwise cancel it.
            saving = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error(DiagnosticEvent.ShareSave, ex);
            ErrorText.Text = "Non enregistré : " + ex.Message;
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the controls are always
            // re-enabled.
            saving = false;
            SaveButton.IsEnabled = true;
            ShareName.IsEnabled = true;
            GrantsPanel.IsEnabled = true;
            ComputerSearch.IsEnabled = true;
        }
    }
}
