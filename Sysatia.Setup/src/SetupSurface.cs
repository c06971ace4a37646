/*
 * Builds and restyles the installer window chrome. Compose wraps caller-supplied body, actions,
 * status and progress controls in a three-row grid: a header with the title, mark and theme
 * toggle, a scrolling body, and a footer with the message, progress strip and actions. It records
 * those pieces per window in a weak table, and ScrollToTop, Heading and Result look the window up
 * there, leaving the layout alone when Compose never ran for it. Apply swaps a light or dark
 * resource dictionary, Busy and Activity drive the progress strip, and InstallationFailure and
 * AwaitPreparation turn errors and a background task into on-screen state. WindowsRestart launches
 * the system shutdown tool to reboot at once.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Sysatia.Installation;

namespace Sysatia.Setup;

internal static class SetupSurface
{
    /// <summary>
    /// Keyed weakly by window, so a closed, unreferenced window is not kept alive by this table.
    /// Only Compose fills it, and Add throws if Compose runs twice for the same window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, LayoutState> layouts = new();

    internal static void ScrollToTop(Window window)
    {
        if (layouts.TryGetValue(window, out var layout))
            layout.Body.ScrollToTop();
    }

    /// <summary>
    /// Judges the theme only by a merged dictionary whose source ends in /Dark.xaml, so a window
    /// without one counts as light.
    /// </summary>
    internal static bool IsDark(Window window) => window.Resources.MergedDictionaries.Any(
        d => d.Source?.OriginalString.EndsWith("/Dark.xaml") == true);

    internal static void Apply(Window window, bool dark = false)
    {
        // Sets the icon only when none is set; Compose later overwrites it with the header mark's
        // image.
        window.Icon ??= BitmapFrame.Create(new Uri("pack://application:,,,/Sysatia.Install;component/Assets/sysatia-mark.png"));
        var dictionaries = window.Resources.MergedDictionaries;
        // The base style dictionary is added only to a window with no merged dictionaries, so
        // repeated calls keep what is there and change only the theme dictionary.
        if (dictionaries.Count == 0) dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Sysatia.Install;component/Styles/Experience.xaml", UriKind.Relative)
        });
        // ToArray snapshots the matches, because removing items while enumerating the live
        // collection would throw. Removing both variants leaves at most one theme dictionary
        // merged.
        foreach (var theme in dictionaries.Where(d =>
                     d.Source?.OriginalString.EndsWith("/Dark.xaml") == true ||
                     d.Source?.OriginalString.EndsWith("/Light.xaml") == true).ToArray())
            dictionaries.Remove(theme);
        // Added last, so its keys take precedence over the base dictionary when both define the
        // same key.
        dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Sysatia.Install;component/Styles/" + (dark ? "Dark" : "Light") + ".xaml",
                UriKind.Relative)
        });
        // Resource references rather than fixed brushes, so swapping the theme dictionary
        // recolours the window without reassigning these.
        window.SetResourceReference(Control.BackgroundProperty, "Canvas");
        window.SetResourceReference(Control.ForegroundProperty, "Ink");
        // The toggle label names the theme a click would switch to, which is the opposite of the
        // one just applied.
        if (layouts.TryGetValue(window, out var layout))
            layout.Theme.Content = dark ? "Thème clair" : "Thème sombre";
    }

    internal static FrameworkElement Compose(Window window, string title, TextBlock subtitle,
        Panel body, Panel actions, TextBlock status, ProgressBar progress, Action? appearanceChanged = null)
    {
        // Applies the saved preference before building, so the theme button's first label,
        // computed through IsDark, matches the applied theme.
        Apply(window, AppearancePreference.Read(AppearancePreference.DefaultConfiguration));

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new DockPanel
            { Margin = new(28, 22, 28, 18), LastChildFill = true };
        var theme = new Button
        {
            Content = IsDark(window) ? "Thème clair" : "Thème sombre",
            MinWidth = 112,
            FontSize = 12,
            Padding = new(12, 8, 12, 8),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(14, 0, 0, 0)
        };
        // Toggles from the live state rather than a captured flag, so repeated clicks alternate;
        // the optional callback runs after the switch.
        theme.Click += (_, _) =>
        {
            Apply(window, !IsDark(window));
            appearanceChanged?.Invoke();
        };
        DockPanel.SetDock(theme, Dock.Right);
        header.Children.Add(theme);
        var mark = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Sysatia.Install;component/Assets/sysatia-mark.png")),
            Width = 46,
            Height = 46,
            Margin = new(0, 3, 16, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        window.Icon = mark.Source;
        AutomationProperties.SetName(mark, "Frérèche");
        header.Children.Add(mark);
        var titles = new StackPanel();
        var heading = new TextBlock { Text = title, FontSize = 28, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        titles.Children.Add(heading);
        subtitle.Margin = new Thickness(0, 7, 0, 0);
        subtitle.TextWrapping = TextWrapping.Wrap;
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        titles.Children.Add(subtitle);
        header.Children.Add(titles);
        layout.Children.Add(header);

        var bodyFrame = new Border
        {
            Child = body,
            Padding = new(22),
            CornerRadius = new(12),
            BorderThickness = new(1),
            Margin = new(28, 0, 28, 22),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Ties the frame's visibility to the body's, so hiding the body panel also hides its
        // border and padding instead of leaving an empty card.
        bodyFrame.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility))
            { Source = body });
        bodyFrame.SetResourceReference(Border.BackgroundProperty, "Surface");
        bodyFrame.SetResourceReference(Border.BorderBrushProperty, "Line");
        var scroller = new ScrollViewer
        {
            Content = bodyFrame,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroller, 1);
        layout.Children.Add(scroller);

        var footer = new StackPanel
        {
            Margin = new(28, 16, 28, 22)
        };
        status.Margin = new(0, 0, 0, 12);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // Collapses the status text whenever it is empty, so the footer reserves no space until a
        // message is set.
        var empty = new Style(typeof(TextBlock));
        empty.Triggers.Add(new Trigger
        {
            Property = TextBlock.TextProperty,
            Value = string.Empty,
            Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) }
        });
        status.Style = empty;
        // Caps long messages at 160 pixels with their own scrollbar; Result may later move this
        // scroller into the body row and lift the cap.
        var messageScroller = new ScrollViewer
        {
            Content = status,
            MaxHeight = 160,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        footer.Children.Add(messageScroller);
        progress.Height = 9;
        progress.Margin = new(0, 0, 0, 16);
        // Replaces the progress bar's visuals with a strip named ActivityStrip; Activity finds it
        // by that name through the template, so both names must match.
        var template = new ControlTemplate(typeof(ProgressBar));
        var activity = new FrameworkElementFactory(typeof(SetupActivityStrip)) { Name = "ActivityStrip" };
        template.VisualTree = activity;
        progress.Template = template;
        AutomationProperties.SetName(progress, "Opération en cours ; durée restante inconnue");
        footer.Children.Add(progress);
        footer.Children.Add(actions);
        var footerFrame = new Border
        {
            Child = footer,
            BorderThickness = new(0, 1, 0, 0)
        };
        footerFrame.SetResourceReference(Border.BackgroundProperty, "Sidebar");
        footerFrame.SetResourceReference(Border.BorderBrushProperty, "Line");
        Grid.SetRow(footerFrame, 2);
        layout.Children.Add(footerFrame);
        // Registered only once every piece exists, since the other methods read these controls
        // from the table.
        layouts.Add(window, new(layout, scroller, footer, messageScroller, heading, theme));
        // When the system animation setting changes, reruns Busy with the bar's current
        // indeterminate state so the pulse starts or stops to match, marshalled onto the window's
        // dispatcher.
        PropertyChangedEventHandler motionChanged = (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
                window.Dispatcher.Invoke(() => Busy(progress, progress.IsIndeterminate));
        };
        SystemParameters.StaticPropertyChanged += motionChanged;
        // The static event would otherwise keep the window and progress bar reachable after
        // closing, so the handler is detached here and the strip is stopped.
        window.Closed += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged -= motionChanged;
            Busy(progress, false);
        };
        return layout;
    }

    internal static void Primary(Button button) => button.SetResourceReference(FrameworkElement.StyleProperty, "Primary");

    internal static int InstallationFailure(Window window, TextBlock status, Button close,
        Button decline, Exception error)
    {
        // Native error 1223 is treated as the administrator prompt being refused, and a
        // restart-required exception has its own title; anything else shows the exception's own
        // message.
        var cancelled = error is Win32Exception { NativeErrorCode: 1223 };
        var restart = error is InstallationRestartRequiredException;
        var title = cancelled ? "Installation annulée" :
            restart ? "Redémarrage nécessaire" : "Installation interrompue";
        status.Text = cancelled
            ? "L’autorisation administrateur Windows n’a pas été accordée. L’installation n’a pas été terminée.\n\nPour réessayer, fermez cette fenêtre puis ouvrez à nouveau le même installateur."
            : error.Message;
        window.Title = "Frérèche — " + title.ToLowerInvariant();
        Result(window, status, false, title);
        close.Content = "Fermer";
        close.IsEnabled = true;
        decline.Visibility = Visibility.Collapsed;
        // The returned code is for the caller to use as an exit code: 1223 when cancelled, 3010
        // when a restart is required, and 1 otherwise.
        return cancelled ? 1223 : restart ? 3010 : 1;
    }

    /// <summary>
    /// Returns at once when the task already succeeded. Otherwise it disables the given buttons,
    /// shows a waiting message and the busy strip, and waits for the task in the window's Loaded
    /// handler, so the call must come before the window loads or nothing is awaited.
    /// </summary>
    internal static void AwaitPreparation(Window window, Task preparation, TextBlock status,
        ProgressBar progress, params Button[] actions)
    {
        if (preparation.IsCompletedSuccessfully) return;
        var original = status.Text;
        // Snapshot taken before disabling, indexed like actions, so the restore loop puts back
        // each button's own state instead of enabling them all.
        var enabled = actions.Select(action => action.IsEnabled).ToArray();
        foreach (var action in actions) action.IsEnabled = false;
        status.Text = "Préparation des fichiers… Vous pouvez déjà consulter les conditions et choisir vos options.";
        Busy(progress, true);
        // closed stops updates to a window shut while waiting; observed keeps a second Loaded
        // event from awaiting and restoring twice.
        var closed = false;
        var observed = false;
        window.Closed += (_, _) => closed = true;
        window.Loaded += async (_, _) =>
        {
            if (observed) return;
            observed = true;
            try
            {
                await preparation;
                if (closed) return;
                status.Text = original;
                for (var index = 0; index < actions.Length; index++) actions[index].IsEnabled = enabled[index];
            }
            catch (Exception observedFailure)
            {
                if (closed) return;
                status.Text = observedFailure.Message;
                // On failure the buttons stay disabled and the message is shown as a failure
                // result instead of the original text.
                Result(window, status, false, "Préparation interrompue");
            }
            finally
            {
                if (!closed) Busy(progress, false);
            }
        };
    }

    internal static void Heading(Window window, string title)
    {
        if (layouts.TryGetValue(window, out var layout))
            layout.Heading.Text = title;
    }

    /// <summary>
    /// Reads the system animation preference at call time; Activity takes the flag explicitly.
    /// </summary>
    internal static void Busy(ProgressBar progress, bool active) =>
        Activity(progress, active, SystemParameters.ClientAreaAnimation);

    internal static void Activity(ProgressBar progress, bool active, bool animationEnabled)
    {
        // Clears any running opacity animation and resets opacity to 1, so a stopped strip does
        // not stay frozen mid-fade.
        progress.BeginAnimation(UIElement.OpacityProperty, null);
        progress.Opacity = 1;
        progress.IsIndeterminate = active;
        progress.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // Builds the template now so FindName can reach the strip even before the bar has been
        // laid out.
        progress.ApplyTemplate();
        if (progress.Template?.FindName("ActivityStrip", progress) is SetupActivityStrip strip)
            strip.Activity(active, animationEnabled);
        // Pulses opacity from 0.45 to 1 over 850 ms, reversing forever, only when the bar is
        // active and animations are allowed.
        if (active && animationEnabled)
            progress.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.45, 1,
                TimeSpan.FromMilliseconds(850)) { AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Sets the heading and, on the first call for a composed window, moves the message scroller
    /// out of the footer into a framed card in the body row, hiding the body and removing the
    /// height cap. The Contains check makes later calls skip the move.
    /// </summary>
    internal static void Result(Window window, TextBlock status, bool success, string title)
    {
        if (layouts.TryGetValue(window, out var layout))
        {
            layout.Heading.Text = title;
            if (layout.Footer.Children.Contains(layout.Message))
            {
                layout.Footer.Children.Remove(layout.Message);
                layout.Body.Visibility = Visibility.Collapsed;
                layout.Message.MaxHeight = double.PositiveInfinity;
                layout.Message.Margin = new(24);
                var frame = new Border
                {
                    Child = layout.Message,
                    CornerRadius = new(12),
                    BorderThickness = new(1),
                    Margin = new(28, 0, 28, 22)
                };
                frame.SetResourceReference(Border.BackgroundProperty, "Surface");
                frame.SetResourceReference(Border.BorderBrushProperty, "Line");
                Grid.SetRow(frame, 1);
                layout.Layout.Children.Add(frame);
            }
        }
        // The colour comes from a resource key, so it follows later theme switches. The fade-in
        // runs only with system animations on, and FillBehavior.Stop returns opacity to its base
        // value afterwards.
        status.SetResourceReference(TextBlock.ForegroundProperty, success ? "Ink" : "ErrorInk");
        status.BeginAnimation(UIElement.OpacityProperty, null);
        if (SystemParameters.ClientAreaAnimation)
            status.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// The controls Compose creates or receives, kept so later calls can reach them by window.
    /// </summary>
    private sealed record LayoutState(Grid Layout, ScrollViewer Body, StackPanel Footer,
        ScrollViewer Message, TextBlock Heading, Button Theme);
}

internal static class WindowsRestart
{
    /// <summary>
    /// Starts shutdown.exe from the system folder directly, without the shell or a console window,
    /// asking for an immediate restart.
    /// </summary>
    internal static ProcessStartInfo StartInfo()
    {
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var shutdown = Path.Combine(system, "shutdown.exe");
        return new(shutdown)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "/r", "/t", "0" }
        };
    }

    internal static async Task Request()
    {
        // Process.Start returns null when no new process was started, which is turned into an
        // IOException here.
        using var process = Process.Start(StartInfo()) ??
            throw new IOException("La demande de redémarrage n’a pas démarré.");
        await process.WaitForExitAsync();
        // A nonzero exit code from the shutdown tool surfaces as a Win32Exception carrying that
        // code as NativeErrorCode.
        if (process.ExitCode != 0) throw new Win32Exception(process.ExitCode);
    }
}
