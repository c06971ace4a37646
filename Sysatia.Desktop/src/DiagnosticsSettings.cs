/*
 * Builds the diagnostic choice panel from an optional configuration string, with 12-unit margins
 * above and below.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation;
using Sysatia.Presentation;

namespace Sysatia.Desktop;

internal static class DiagnosticsSettings
{
    internal static FrameworkElement Create(string? configuration) =>
        new DiagnosticChoicePanel(configuration)
        {
            Margin = new Thickness(0, 12, 0, 12)
        };
}
