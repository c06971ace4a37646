/*
 * A modal confirmation for one of the two ComputerAction values. The action chooses the title, the
 * headline, the two texts and the confirm button's label, and the window shows them around the
 * computer's name. DialogResult becomes true only through the confirm button; Annuler sets it
 * false.
 */
using System;

namespace Sysatia.Desktop;

// Inside the namespace, so the alias does not clash with the global Windows namespace.
using Windows = System.Windows;
using Controls = System.Windows.Controls;

internal sealed class ComputerActionConfirmationWindow : Windows.Window
{
    internal ComputerActionConfirmationWindow(string name, ComputerAction action, bool dark)
    {
        // A value outside the two known cases throws before any property is set, so each new
        // ComputerAction needs its own tuple here.
        var (title, headline, safetyText, consequenceText, buttonText) = action switch
        {
            ComputerAction.ForgetAssociation => (
                "Dissocier un ordinateur — Frérèche",
                "Dissocier cet ordinateur ?",
                "Enregistrez et fermez d'abord les documents ouverts sur ce PC.",
                "Ses dossiers distants seront fermés et ses droits sur vos dossiers retirés. Les fichiers restent conservés. Pour partager de nouveau, il faudra associer les PC et choisir de nouveaux droits.",
                "Dissocier"),
            ComputerAction.CloseDrive => (
                "Fermer le lecteur de cet ordinateur — Frérèche",
                "Fermer ce lecteur ?",
                "Enregistrez et fermez d'abord les documents de tous ses dossiers.",
                "Cela retire leur accès local commun. Les partages et les fichiers restent conservés.",
                "Fermer le lecteur"),
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
        Title = title;
        Width = 560;
        // The forget texts are longer, so that window starts 30 pixels taller. MinHeight stays 330
        // for both, and the ScrollViewer absorbs any overflow.
        Height = action == ComputerAction.ForgetAssociation ? 360 : 330;
        MinWidth = 420;
        MinHeight = 330;
        WindowStartupLocation = Windows.WindowStartupLocation.CenterOwner;
        ExperienceTheme.Apply(this, dark);

        // Row 0 takes the remaining height for the scrolling texts; row 1 sizes itself to the
        // buttons.
        var root = new Controls.Grid { Margin = new Windows.Thickness(28) };
        root.RowDefinitions.Add(new Controls.RowDefinition());
        root.RowDefinitions.Add(new Controls.RowDefinition { Height = Windows.GridLength.Auto });

        var stack = new Controls.StackPanel();
        stack.Children.Add(new Controls.TextBlock
        {
            Text = headline,
            FontSize = 25,
            FontWeight = Windows.FontWeights.SemiBold,
            TextWrapping = Windows.TextWrapping.Wrap,
            Margin = new Windows.Thickness(0, 0, 0, 16)
        });

        var identity = new Controls.TextBlock
        {
            Text = name,
            FontSize = 16,
            FontWeight = Windows.FontWeights.SemiBold,
            TextWrapping = Windows.TextWrapping.Wrap
        };
        var safety = new Controls.Border
        {
            Child = identity,
            Padding = new Windows.Thickness(14),
            CornerRadius = new Windows.CornerRadius(8),
            Margin = new Windows.Thickness(0, 0, 0, 16)
        };
        // A resource reference rather than a brush, so the name's panel follows a later theme swap
        // by ExperienceTheme.Apply.
        safety.SetResourceReference(Controls.Control.BackgroundProperty, "Surface");
        stack.Children.Add(safety);
        stack.Children.Add(new Controls.TextBlock
        {
            Text = safetyText,
            TextWrapping = Windows.TextWrapping.Wrap,
            Margin = new Windows.Thickness(0, 0, 0, 12)
        });

        var consequence = new Controls.TextBlock { Text = consequenceText, TextWrapping = Windows.TextWrapping.Wrap };
        consequence.SetResourceReference(Controls.TextBlock.ForegroundProperty, "Muted");
        stack.Children.Add(consequence);

        // Horizontal scrolling is disabled so the wrapping texts break at the window's width
        // instead of growing sideways.
        root.Children.Add(new Controls.ScrollViewer
        {
            Content = stack,
            Margin = new Windows.Thickness(0, 0, 0, 22),
            VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Disabled
        });

        var buttons = new Controls.WrapPanel { HorizontalAlignment = Windows.HorizontalAlignment.Right };
        // Annuler is both the cancel and the default button, so Escape and Enter both decline;
        // only a click on the confirm button agrees.
        var cancel = new Controls.Button { Content = "Annuler", IsCancel = true, IsDefault = true };
        cancel.Click += (_, _) => DialogResult = false;
        var confirm = new Controls.Button { Content = buttonText, Margin = new Windows.Thickness(0) };
        confirm.SetResourceReference(Windows.FrameworkElement.StyleProperty, "Primary");
        confirm.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        Controls.Grid.SetRow(buttons, 1);
        root.Children.Add(buttons);
        Content = root;
        WindowLayout.Attach(this);
        // Focus also starts on Annuler, so a key pressed just as the window opens cannot confirm
        // the action.
        Loaded += (_, _) => cancel.Focus();
    }
}
