/*
 * Builds a tour picture of a mock File Explorer window, shown before and after the user consults a
 * file, under a title that spans both columns. AddScene fills one column each, and Item renders
 * rows with the real NoveltyIcon. Only the file's badge differs between the two scenes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sysatia.Desktop;

internal sealed class NoveltyTourIllustration : Grid
{
  internal NoveltyTourIllustration()
  {
    Margin = new Thickness(18);
    ColumnDefinitions.Add(new ColumnDefinition());
    ColumnDefinitions.Add(new ColumnDefinition());
    RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    // Row 0 sizes to the title and row 1 takes the rest for the two scenes.
    RowDefinitions.Add(new RowDefinition());

    TextBlock title = TourVisuals.Text(
      "Dans l’Explorateur de fichiers", 22, true);
    title.Margin = new Thickness(0, 0, 0, 16);
    Grid.SetColumnSpan(title, 2);
    Children.Add(title);

    AddScene("Avant consultation", true, 0);
    AddScene("Après consultation", false, 1);
  }

  private void AddScene(string title, bool fileIsNew, int column)
  {
    var panel = new StackPanel
    {
      Margin = new Thickness(column == 0 ? 0 : 8, 0, column == 0 ? 8 : 0, 0)
    };
    TextBlock text = TourVisuals.Text(title, 16, true);
    text.Margin = new Thickness(0, 0, 0, 10);
    panel.Children.Add(text);

    var explorer = new StackPanel();
    TextBlock toolbar = TourVisuals.Text("Nouveau    Couper    Copier    …", 12, false);
    toolbar.Margin = new Thickness(12);
    explorer.Children.Add(toolbar);
    // The current folder keeps its badge in both scenes.
    Border path = TourVisuals.Frame(Item("Photos de vacances", true, true), "Surface", "Line", 0);
    path.Padding = new Thickness(10, 8, 10, 0);
    path.Margin = new Thickness(10, 0, 10, 10);
    explorer.Children.Add(path);
    explorer.Children.Add(TourVisuals.Table(
      ["Nom", "Type"], [2, 1],
      [
        [Item("Plage.jpg", false, fileIsNew), TourVisuals.Text("Image JPEG", 12, false)],
        [Item("Montagne", true, true), TourVisuals.Text("Dossier", 12, false)]
      ]));
    TextBlock status = TourVisuals.Text("2 éléments", 12, false, "Muted");
    status.Margin = new Thickness(12);
    explorer.Children.Add(status);
    panel.Children.Add(TourVisuals.Window("Explorateur de fichiers", explorer));

    // The caption switches with fileIsNew so it matches the badges above it.
    TextBlock explanation = TourVisuals.Text(
      fileIsNew
        ? "Plage.jpg et le sous-dossier Montagne portent le N."
        : "Plage.jpg a été vu. Montagne reste à visiter : son N et celui du dossier parent restent présents.",
      13, false, "Muted");
    explanation.Margin = new Thickness(0, 12, 0, 0);
    panel.Children.Add(explanation);
    Grid.SetColumn(panel, column);
    Grid.SetRow(panel, 1);
    Children.Add(panel);
  }

  private static FrameworkElement Item(string name, bool directory, bool hasNew)
  {
    // With the DockPanel's default last-child fill, the name takes the space to the right of the
    // icon.
    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
    row.Children.Add(new NoveltyIcon
    {
      IsDirectory = directory,
      HasNew = hasNew,
      Margin = new Thickness(0, 0, 8, 0)
    });
    TextBlock text = TourVisuals.Text(name, 14, false);
    text.VerticalAlignment = VerticalAlignment.Center;
    row.Children.Add(text);
    return row;
  }
}
