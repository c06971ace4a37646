/*
 * Builds the styling for the update screens: a replacement progress bar template made of a rounded
 * track with an indicator on top, and a window-wide text style. Colours come through resource
 * references to keys such as Line, Accent and Ink, so they resolve against the window's resources
 * at runtime.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Sysatia.Desktop;

internal static class UpdateTheme
{
    internal static void ApplyProgress(ProgressBar progress)
    {
        FrameworkElementFactory track = new(typeof(Grid))
        {
            Name = "PART_Track",
        };
        FrameworkElementFactory trackBorder = new(typeof(Border));
        trackBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        trackBorder.SetResourceReference(Border.BackgroundProperty, "Line");
        track.AppendChild(trackBorder);
        FrameworkElementFactory indicator = new(typeof(Border))
        {
            Name = "PART_Indicator",
        };
        // ProgressBar's template logic sizes the element named PART_Indicator as a fraction of
        // PART_Track's width, and left alignment makes the fill grow from the left edge.
        indicator.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        indicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        indicator.SetResourceReference(Border.BackgroundProperty, "Accent");
        track.AppendChild(indicator);
        progress.Template = new ControlTemplate(typeof(ProgressBar)) { VisualTree = track };
        AutomationProperties.SetName(progress, "Téléchargement de la mise à jour");
    }

    internal static void Apply(Window window, bool dark)
    {
        ExperienceTheme.Apply(window, dark);
        Style textStyle = new(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Ink")));
        // Keyed by type, so this becomes the implicit style for every TextBlock in the window that
        // sets no style of its own.
        window.Resources[typeof(TextBlock)] = textStyle;
    }
}
