using System.Windows;

namespace Sysatia.Desktop;

/// <summary>
/// Keeps a finished window within the screen's work area: on a small or magnified screen its size
/// and minimum size shrink to fit, and its content is laid out on whole pixels.
/// </summary>
internal static class WindowLayout
{
    internal static void Attach(Window window)
    {
        window.UseLayoutRounding = true;
        var area = SystemParameters.WorkArea;
        window.MinWidth = Math.Min(window.MinWidth, area.Width);
        window.MinHeight = Math.Min(window.MinHeight, area.Height);
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, area.Width);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, area.Height);
    }
}
