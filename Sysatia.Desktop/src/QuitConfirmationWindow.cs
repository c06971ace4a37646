/*
 * Builds in code a modal dialog that asks whether to quit. The quit button sets DialogResult to
 * true and the stay button sets it to false, so the caller reads the choice from ShowDialog. The
 * stay button is both the cancel and the default button, so Escape and Enter both keep the
 * application running, and it takes focus on load so an accidental keypress never quits.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sysatia.Desktop;

internal sealed class QuitConfirmationWindow : Window
{
    internal QuitConfirmationWindow(bool dark)
    {
        Title = "Quitter Frérèche";
        Width = 540; Height = 330; MinWidth = 420; MinHeight = 300; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExperienceTheme.Apply(this, dark);
        var panel = new StackPanel { Margin = new(28) };
        panel.Children.Add(new TextBlock { Text = "Quitter Frérèche ?", FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 16) });
        panel.Children.Add(new TextBlock { Text = "Vos dossiers ne seront plus accessibles aux autres PC. Les dossiers auxquels vous accédez sur les autres ordinateurs seront déconnectés.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        var advice = new TextBlock { Text = "Enregistrez et fermez vos fichiers ouverts avant de quitter.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 24) };
        // A resource reference, unlike a copied value, follows the "Muted" brush whenever the
        // theme's resources change.
        advice.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        panel.Children.Add(advice);
        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = new System.Windows.Controls.Button { Content = "Rester dans Frérèche", IsCancel = true, IsDefault = true };
        // Setting DialogResult closes a window shown with ShowDialog.
        cancel.Click += (_, _) => DialogResult = false;
        var quit = new System.Windows.Controls.Button { Content = "Quitter Frérèche", Margin = new(0) };
        // Only the quit button takes the "Primary" style, looked up by resource reference like the
        // muted text.
        quit.SetResourceReference(FrameworkElement.StyleProperty, "Primary");
        quit.Click += (_, _) => DialogResult = true;
        actions.Children.Add(cancel);
        actions.Children.Add(quit);
        panel.Children.Add(actions);
        Content = panel;
        WindowLayout.Attach(this);
        Loaded += (_, _) => cancel.Focus();
    }
}
