/*
 * Builds the diagnostic choice panel for a configuration, with 12 units of space below it.
 */
using System.Windows;

namespace Sysatia.Setup;

internal static class SetupDiagnosticsNotice
{
    internal static FrameworkElement Create(string configuration)
    {
        return new Sysatia.Presentation.DiagnosticChoicePanel(configuration)
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
    }
}
