/*
 * Draws a still picture of the application's main window for one tour step: a 210-pixel navigation
 * column and a content column showing one of three pages. The step picks the page, and on the
 * computer page it also picks which row is framed in the accent. Every piece comes from
 * TourVisuals, so colours follow the theme's resource keys. Buttons are only framed text and
 * nothing reacts to input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sysatia.Desktop;

/// <summary>
/// Tour picture of Frérèche's own window for the first six steps: the associated computers with
/// the row of the step's state framed (steps 0 to 3), then « Mes partages » (4) and « Partagés
/// avec moi » (5), filled with fictitious examples.
/// </summary>
internal sealed class TourApplicationIllustration : Grid
{
  /// <summary>
  /// Order matters: a page's index here is the value the step maps to, and also its position in the
  /// navigation list.
  /// </summary>
  private static readonly string[] Pages = ["Ordinateurs associés", "Mes partages", "Partagés avec moi"];

  internal TourApplicationIllustration(int step)
  {
    Margin = new Thickness(18);
    // For example, step 2 gives page 0, step 4 gives page 1, and step 5 or any higher step gives
    // page 2; a negative step also gives page 0.
    var page = step switch { < 4 => 0, 4 => 1, _ => 2 };
    var layout = new Grid();
    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
    layout.ColumnDefinitions.Add(new ColumnDefinition());
    layout.Children.Add(Navigation(page));
    var content = new StackPanel { Margin = new Thickness(16) };
    content.Children.Add(TourVisuals.Text(Pages[page], 20, true));
    // The discard arm covers page 2, the only value left after the switch above.
    content.Children.Add(page switch
    {
      0 => Computers(step),
      1 => OwnShares(),
      _ => ReceivedShares(),
    });
    Grid.SetColumn(content, 1);
    layout.Children.Add(content);
    // The whole layout is wrapped in a drawn window with a title bar and shadow.
    Children.Add(TourVisuals.Window("Frérèche", layout));
  }

  private static FrameworkElement Navigation(int page)
  {
    var navigation = new StackPanel { Margin = new Thickness(16) };
    navigation.Children.Add(TourVisuals.Text("Frérèche", 20, true));
    var local = TourVisuals.Text("Bureau de Claire", 12, false, "Muted");
    local.Margin = new Thickness(0, 4, 0, 20);
    navigation.Children.Add(local);
    // Two labels are appended after the pages. Their indices 3 and 4 never equal page, which is at
    // most 2, so they are never highlighted.
    foreach (var (label, index) in Pages.Append("Réglages").Append("Aide et visite").Select((label, index) => (label, index)))
    {
      var item = TourVisuals.Frame(TourVisuals.Text(label, 13, index == page), "Surface", index == page ? "Accent" : "Line", 4);
      item.Padding = new Thickness(10, 6, 10, 6);
      // Index 2, the last page entry, gets an 18-pixel gap that sets the page entries apart from
      // Réglages and Aide.
      item.Margin = new Thickness(0, 0, 0, index == Pages.Length - 1 ? 18 : 6);
      navigation.Children.Add(item);
    }
    var quit = TourVisuals.Button("Quitter Frérèche");
    quit.Margin = new Thickness(0, 40, 0, 0);
    navigation.Children.Add(quit);
    return navigation;
  }

  /// <summary>The computer list, one example per state; the row that the step explains is framed in the accent.</summary>
  private static FrameworkElement Computers(int step)
  {
    var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
    var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
    actions.Children.Add(TourVisuals.Button("Associer un ordinateur…"));
    actions.Children.Add(TourVisuals.Button("Actualiser"));
    list.Children.Add(actions);
    (Brush Dot, string Name, string State, string[] Buttons)[] computers =
    [
      (Brushes.SeaGreen, "Portable de Marc", "Disponible · 2 dossiers autorisés", ["⋯", "Ouvrir"]),
      (Brushes.Gray, "PC du salon", "Injoignable · Frérèche réessaie automatiquement", []),
      (Brushes.SteelBlue, "Bureau de Paul · compte Paul", "Détecté sur le réseau · à associer", ["Associer"]),
      (Brushes.IndianRed, "Portable de Léa", "Un enregistrement a échoué : gardez une copie locale de votre travail", ["⋯", "Ouvrir"]),
    ];
    // There are four rows, so only steps 0 to 3 frame a row; page 0 is shown only for steps below
    // 4.
    for (var index = 0; index < computers.Length; index++)
    {
      var (dot, name, state, buttons) = computers[index];
      var row = new DockPanel();
      var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      // The "⋯" button is drawn plain; every other label is drawn as a primary button.
      foreach (var button in buttons) right.Children.Add(TourVisuals.Button(button, button != "⋯"));
      // The buttons dock right and the dot docks left by default. The text is the last child, so
      // it fills the space between them.
      DockPanel.SetDock(right, Dock.Right);
      row.Children.Add(right);
      row.Children.Add(TourVisuals.Dot(dot));
      var text = new StackPanel();
      text.Children.Add(TourVisuals.Text(name, 14, true));
      text.Children.Add(TourVisuals.Text(state, 12, false, "Muted"));
      row.Children.Add(text);
      var frame = TourVisuals.Frame(row, "Surface", index == step ? "Accent" : "Line", 6);
      frame.Padding = new Thickness(12, 8, 12, 8);
      frame.Margin = new Thickness(0, 0, 0, 8);
      // The framed row also gets a 2-pixel border instead of Frame's 1 pixel, making it stand out
      // more.
      if (index == step) frame.BorderThickness = new Thickness(2);
      list.Children.Add(frame);
    }
    return list;
  }

  private static FrameworkElement OwnShares()
  {
    var page = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
    page.Children.Add(SearchBox("Rechercher dans les noms des dossiers partagés par ce PC"));
    // The star widths 2, 3 and 3 split the width proportionally. Each Row gives one cell per
    // header.
    page.Children.Add(TourVisuals.Table(
      ["Dossier", "Emplacement", "Accès"], [2, 3, 3],
      [
        Row("Photos de famille", @"C:\Users\Claire\Images\Famille", "Portable de Marc : Lecture"),
        Row("Comptabilité", @"D:\Comptes", "Bureau de Paul : Modification"),
        Row("Recettes", @"C:\Users\Claire\Documents\Recettes", "Aucun accès accordé"),
      ]));
    // The first label is drawn as the primary button and the rest as plain buttons.
    page.Children.Add(Actions("Partager un dossier", "Propriétés", "Arrêter le partage", "Détails"));
    return page;
  }

  private static FrameworkElement ReceivedShares()
  {
    var page = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
    var filter = TourVisuals.Frame(TourVisuals.Text("Tous les ordinateurs  ▾", 12, false), "Surface", "Line", 4);
    filter.Padding = new Thickness(10, 6, 10, 6);
    filter.Margin = new Thickness(0, 0, 8, 0);
    var search = new DockPanel();
    // The filter docks left and the search box, added last, fills the remaining width.
    DockPanel.SetDock(filter, Dock.Left);
    search.Children.Add(filter);
    search.Children.Add(SearchBox("Rechercher dans les noms des dossiers autorisés des autres PC"));
    page.Children.Add(search);
    page.Children.Add(TourVisuals.Table(
      ["Dossier", "Ordinateur", "Droit", "Nouveautés"], [2, 2, 1, 2],
      [
        Row("Vacances 2024", "Portable de Marc", "Lecture", "3 nouveauté(s) à consulter"),
        Row("Devis", "Bureau de Paul", "Modification", "Aucune nouveauté"),
        Row("Musique", "PC du salon", "Non vérifié", "Nouveautés à revérifier"),
      ]));
    page.Children.Add(Actions("Ouvrir", "Détails", "Marquer comme vu"));
    return page;
  }

  private static FrameworkElement SearchBox(string hint)
  {
    var box = TourVisuals.Frame(TourVisuals.Text("🔍  " + hint, 12, false, "Muted"), "Canvas", "Line", 4);
    box.Padding = new Thickness(10, 6, 10, 6);
    box.Margin = new Thickness(0, 0, 0, 12);
    return box;
  }

  /// <summary>
  /// Each TextBlock is cast to FrameworkElement, so the array fits one row of Table's jagged
  /// parameter.
  /// </summary>
  private static FrameworkElement[] Row(params string[] cells) =>
    cells.Select(cell => (FrameworkElement)TourVisuals.Text(cell, 13, false)).ToArray();

  /// <summary>
  /// Each button carries an 8-pixel right margin from TourVisuals.Button, which spaces them in the
  /// horizontal panel.
  /// </summary>
  private static FrameworkElement Actions(string primary, params string[] others)
  {
    var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
    actions.Children.Add(TourVisuals.Button(primary, true));
    foreach (var label in others) actions.Children.Add(TourVisuals.Button(label));
    return actions;
  }
}
