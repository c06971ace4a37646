/*
 * Builds and refreshes a small dot that marks a button when an update is available. Create returns
 * a collapsed ellipse that takes no focus or clicks; Apply then shows or hides it, colours it, and
 * rewrites the button's accessible name, help text and tooltip so screen readers and hover text
 * match the dot.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Sysatia.Desktop;

static class UpdateAvailabilityIndicator
{
    internal static Ellipse Create() => new()
    {
        Width = 9, Height = 9, Margin = new(9, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
        Focusable = false, IsHitTestVisible = false
    };

    internal static void Apply(Button button, Ellipse dot, string label, bool available,
        bool? highContrast = null)
    {
        dot.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        // A null highContrast falls back to the current system setting, while an explicit value
        // forces either branch, for example to restyle immediately after a theme change.
        if (highContrast ?? SystemParameters.HighContrast)
        {
            dot.SetResourceReference(Shape.FillProperty, SystemColors.WindowTextBrushKey);
            dot.SetResourceReference(Shape.StrokeProperty, SystemColors.WindowBrushKey);
            dot.StrokeThickness = 1;
        }
        else
        {
            dot.SetResourceReference(Shape.FillProperty, "Accent");
            dot.Stroke = null;
            dot.StrokeThickness = 0;
        }
        AutomationProperties.SetName(
            button, available ? label + ", mise à jour disponible" : label);
        AutomationProperties.SetHelpText(button,
            available ? "Une mise à jour vérifiée est disponible." : "");
        // Without an update, only the button labelled Réglages keeps a descriptive tooltip; every
        // other button has its tooltip cleared to null.
        button.ToolTip = available ? "Mise à jour disponible — ouvrez Mises à jour pour la consulter."
            : label == "Réglages" ? "Thème, démarrage, diagnostics et mises à jour" : null;
    }
}
