using System.Windows;
using System.Windows.Controls;

namespace Sysatia.Desktop;

/// <summary>
/// The shared styles (Styles/Experience.xaml) and one theme, Styles/Light.xaml or Styles/Dark.xaml,
/// on a window; the installer merges the same dictionaries.
/// </summary>
internal static class ExperienceTheme
{
    internal static void Apply(Window window, bool dark)
    {
        var dictionaries = window.Resources.MergedDictionaries;
        // The styles are added once; the theme is swapped, so exactly one of Light and Dark stays.
        if (!dictionaries.Any(d => Named(d, "Experience")))
            dictionaries.Add(new ResourceDictionary { Source = Styles("Experience") });
        foreach (var theme in dictionaries.Where(d => Named(d, "Light") || Named(d, "Dark")).ToArray())
            dictionaries.Remove(theme);
        dictionaries.Add(new ResourceDictionary { Source = Styles(dark ? "Dark" : "Light") });
        // References, not brushes, so the window follows each later swap.
        window.SetResourceReference(Control.BackgroundProperty, "Canvas");
        window.SetResourceReference(Control.ForegroundProperty, "Ink");
    }

    private static Uri Styles(string name) => new($"/Sysatia;component/Styles/{name}.xaml", UriKind.Relative);

    private static bool Named(ResourceDictionary dictionary, string name) =>
        dictionary.Source?.OriginalString.EndsWith($"/{name}.xaml", StringComparison.Ordinal) == true;
}
