/*
 * Builds, in code, a confirmation dialog for ending a folder share: a title, the share's name in a
 * card, two lines of explanation and two buttons, all inside a scroll viewer. Only the stop
 * button's handler sets DialogResult to true. The cancel button is both IsCancel and IsDefault, so
 * Escape and Enter both close the dialog with false. The theme is applied before the content is
 * built. WindowLayout.Attach runs after every size is set, so it can clamp them to the work area.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sysatia.Desktop;

/// <summary>
/// Confirms that a shared folder stops being shared: DialogResult is true only when the stop button
/// is pressed; Enter and Escape keep the share.
/// </summary>
internal sealed class StopShareWindow : Window
{
    internal StopShareWindow(string name, bool dark)
    {
        Title = "Arrêter le partage — Frérèche";
        // These are the sizes wanted on a normal screen; WindowLayout.Attach lowers them, and the
        // minimums, when the work area is smaller.
        Width = 540; Height = 340; MinWidth = 420; MinHeight = 300; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExperienceTheme.Apply(this, dark);
        var panel = new StackPanel { Margin = new(28) };
        panel.Children.Add(new TextBlock { Text = "Arrêter ce partage ?", FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 16) });
        var card = new Border { Padding = new(14), CornerRadius = new(8), Margin = new(0, 0, 0, 16),
            Child = new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap } };
        // A resource reference, not a fixed brush, so the card follows the "Surface" brush of the
        // theme that is applied.
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        panel.Children.Add(card);
        panel.Children.Add(new TextBlock { Text = "Les ordinateurs autorisés n'auront plus accès à ce dossier ; leurs documents ouverts depuis ce dossier ne pourront plus être enregistrés.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        var kept = new TextBlock { Text = "Les fichiers restent sur ce PC. Pour partager de nouveau, il faudra choisir de nouveaux droits.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 24) };
        kept.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        panel.Children.Add(kept);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Enter triggers the default button, so making cancel the default means pressing Enter
        // keeps the share rather than stopping it.
        var cancel = new Button { Content = "Annuler", IsCancel = true, IsDefault = true };
        // Setting DialogResult on a window shown with ShowDialog also closes it.
        cancel.Click += (_, _) => DialogResult = false;
        var stop = new Button { Content = "Arrêter le partage", Margin = new(0) };
        stop.SetResourceReference(StyleProperty, "Primary");
        stop.Click += (_, _) => DialogResult = true;
        actions.Children.Add(cancel);
        actions.Children.Add(stop);
        panel.Children.Add(actions);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Must come after Width, Height, MinWidth and MinHeight are assigned, because Attach reads
        // those values to clamp them.
        WindowLayout.Attach(this);
        // Focus is given once the window has loaded, so the keyboard starts on the button that
        // keeps the share.
        Loaded += (_, _) => cancel.Focus();
    }
}
