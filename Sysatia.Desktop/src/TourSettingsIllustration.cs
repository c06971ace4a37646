/*
 * Draws two drawn windows side by side in two equal columns. The settings window is on the left,
 * with the updates button marked by a dot. The offer of a new version is on the right, shifted
 * down so it looks as if it opened beside the settings. Every control is framed text from
 * TourVisuals; nothing reacts to input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sysatia.Desktop;

/// <summary>
/// Tour picture of keeping Frérèche up to date: the settings window with its « Mises à jour… »
/// button marked, and beside it the offer of a new version with « Mettre à jour » and « Plus tard ».
/// </summary>
internal sealed class TourSettingsIllustration : Grid
{
  internal TourSettingsIllustration()
  {
    Margin = new Thickness(18);
    // Two star columns split the width equally between the two windows.
    ColumnDefinitions.Add(new ColumnDefinition());
    ColumnDefinitions.Add(new ColumnDefinition());

    var settings = new StackPanel { Margin = new Thickness(20) };
    settings.Children.Add(TourVisuals.Text("À votre façon", 22, true));
    var version = TourVisuals.Text("Version 1.4.0.0", 12, false, "Muted");
    version.Margin = new Thickness(0, 4, 0, 16);
    settings.Children.Add(version);
    settings.Children.Add(TourVisuals.Text("Thème", 12, false));
    var theme = TourVisuals.Frame(TourVisuals.Text("Clair  ▾", 12, false), "Surface", "Line", 4);
    theme.Padding = new Thickness(10, 4, 10, 4);
    theme.Margin = new Thickness(0, 4, 0, 16);
    theme.HorizontalAlignment = HorizontalAlignment.Left;
    settings.Children.Add(theme);
    var startup = TourVisuals.Text("☑  Démarrer Frérèche avec ma session Windows", 12, false);
    startup.Margin = new Thickness(0, 0, 0, 16);
    settings.Children.Add(startup);
    var updates = new StackPanel { Orientation = Orientation.Horizontal };
    updates.Children.Add(TourVisuals.Button("Mises à jour…", true));
    // The dot uses a fixed brush rather than a theme key, so it stays the same colour in both
    // appearances; the note below explains what it means.
    updates.Children.Add(TourVisuals.Dot(Brushes.OrangeRed));
    settings.Children.Add(updates);
    var note = TourVisuals.Text("Le point signale une nouvelle version.", 12, false, "Muted");
    note.Margin = new Thickness(0, 8, 0, 0);
    settings.Children.Add(note);
    var left = TourVisuals.Window("Réglages — Frérèche", settings);
    // This 12-pixel right margin and the right window's 12-pixel left margin leave a 24-pixel gap
    // between the windows.
    left.Margin = new Thickness(0, 0, 12, 0);
    Children.Add(left);

    var offer = new StackPanel { Margin = new Thickness(20) };
    offer.Children.Add(TourVisuals.Text("Passer à la version 1.5.0.0 ?", 20, true));
    var advice = TourVisuals.Text("Enregistrez et fermez les fichiers ouverts depuis les lecteurs Frérèche, sur cet ordinateur et sur les autres PC qui utilisent vos dossiers.", 12, false);
    advice.Margin = new Thickness(0, 12, 0, 8);
    offer.Children.Add(advice);
    offer.Children.Add(TourVisuals.Text("Vos réglages et vos partages seront conservés.", 12, false, "Muted"));
    var choices = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
    choices.Children.Add(TourVisuals.Button("Plus tard"));
    // Only the last choice is primary, so it is the one framed and written in the accent.
    choices.Children.Add(TourVisuals.Button("Mettre à jour", true));
    offer.Children.Add(choices);
    var right = TourVisuals.Window("Mise à jour disponible — Frérèche", offer);
    // The 60-pixel top margin lowers the offer window. Top alignment keeps it at its natural
    // height instead of stretching to the full row.
    right.Margin = new Thickness(12, 60, 0, 0);
    right.VerticalAlignment = VerticalAlignment.Top;
    Grid.SetColumn(right, 1);
    Children.Add(right);
  }
}
