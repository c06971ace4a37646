/*
 * Runs a first-launch guided tour as a sequence of steps inside a UserControl and reports whether
 * the user finished or skipped it. Begin resets to the first step and returns a task, and End
 * completes that task with Completed or Skipped. Next, Previous, the buttons and Escape move
 * through the steps, and each move calls Render to refresh the text, counter and illustration. The
 * shared illustration control moves between two hosts: a down-scaling Viewbox for a full view, and
 * a vertical ScrollViewer for detailed reading. Every public action checks IsRunning, which is
 * derived from the completion source, so calls made after End do nothing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sysatia.Diagnostics;
using Sysatia.Installation;

namespace Sysatia.Desktop;

/// <summary>The reversible first-launch guided tour displayed inside its own window.</summary>
public sealed class TourOverlay : UserControl
{
    private readonly TextBlock heading;
    private readonly TextBlock explanation;
    private readonly TextBlock counter;
    private readonly ContentControl illustration;
    private readonly ScrollViewer scene;
    private readonly Viewbox overview;
    private readonly Grid preview;
    private readonly Button illustrationSize;
    private readonly TextBlock banner;
    private readonly Button previous;
    private readonly Button next;
    /// <summary>
    /// Null until the first Begin, and replaced on each new run. IsRunning is true only while this
    /// source's task is still incomplete.
    /// </summary>
    private TaskCompletionSource<TourExit>? completion;

    /// <summary>The zero-based index of the step currently presented.</summary>
    internal int StepIndex { get; private set; }

    /// <summary>The number of steps in the tour.</summary>
    internal int StepCount => Steps.Length;

    /// <summary>Indicates whether the tour currently owns the window.</summary>
    internal bool IsRunning => completion is { Task.IsCompleted: false };

    /// <summary>Indicates whether the illustration is enlarged for detailed reading.</summary>
    internal bool IsIllustrationExpanded { get; private set; }

    /// <summary>Creates the tour and its accessible controls.</summary>
    public TourOverlay()
    {
        heading = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        explanation = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Thickness(0, 8, 0, 14),
        };
        counter = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        illustration = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        scene = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // DownOnly lets the fixed 1044×620 illustration shrink to fit a small window but never
        // grow past that size.
        overview = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        preview = new Grid();
        illustrationSize = new Button { Content = "Agrandir l’illustration", Margin = new Thickness(16, 0, 0, 0) };
        banner = Text("VISITE GUIDÉE · EXEMPLES FICTIFS", 12);
        previous = new Button { Content = "Précédent" };
        next = new Button();

        SetResourceReference(BackgroundProperty, "Canvas");
        SetResourceReference(ForegroundProperty, "Ink");
        // Cycle keeps Tab focus inside the overlay, wrapping from the last control back to the
        // first.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);

        var layout = new Grid { Margin = new Thickness(16) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var bannerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        banner.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(illustrationSize, Dock.Right);
        bannerRow.Children.Add(illustrationSize);
        bannerRow.Children.Add(banner);
        layout.Children.Add(bannerRow);
        illustrationSize.Click += (_, _) => SetIllustrationExpanded(!IsIllustrationExpanded);

        var illustrationCard = TourVisuals.Frame(preview, "Canvas", "Line", 0);
        Grid.SetRow(illustrationCard, 1);
        layout.Children.Add(illustrationCard);
        // Places the illustration in the overview host right away, so the card has content even
        // before Begin runs.
        SetIllustrationExpanded(false);

        var lesson = new StackPanel();
        lesson.Children.Add(heading);
        lesson.Children.Add(explanation);
        var actions = new DockPanel();
        actions.Children.Add(counter);
        var navigation = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var skip = new Button { Content = "Passer la visite" };
        skip.Click += (_, _) => End(TourExit.Skipped);
        previous.Click += (_, _) => Previous();
        next.Click += (_, _) => Next();
        next.SetResourceReference(StyleProperty, "Primary");
        navigation.Children.Add(skip);
        navigation.Children.Add(previous);
        navigation.Children.Add(next);
        actions.Children.Add(navigation);
        lesson.Children.Add(actions);

        var footer = new Border
        {
            Child = lesson,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(9),
            Margin = new Thickness(0, 12, 0, 0),
            BorderThickness = new Thickness(1),
        };
        footer.SetResourceReference(Border.BackgroundProperty, "Surface");
        footer.SetResourceReference(Border.BorderBrushProperty, "Accent");
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);

        Content = layout;
        // A polite live setting lets screen readers announce the new heading that Render writes on
        // each step change.
        AutomationProperties.SetLiveSetting(heading, AutomationLiveSetting.Polite);
        // PreviewKeyDown tunnels, so Escape is seen here before a focused child control handles
        // it. Escape is marked handled only while the tour runs, so otherwise it passes through.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && IsRunning)
            {
                End(TourExit.Skipped);
                e.Handled = true;
            }
        };
    }

    /// <summary>Starts from the first step and returns whether the user finished or skipped it.</summary>
    internal Task<TourExit> Begin()
    {
        // A second Begin during a run returns the same task and keeps the current step instead of
        // restarting.
        if (IsRunning)
        {
            return completion!.Task;
        }
        // Awaiters' continuations run asynchronously rather than inline inside End, which is
        // called from click and key handlers.
        completion = new TaskCompletionSource<TourExit>(TaskCreationOptions.RunContinuationsAsynchronously);
        StepIndex = 0;
        Visibility = Visibility.Visible;
        SetIllustrationExpanded(false);
        Render();
        // Wait until WPF has measured and arranged the newly visible overlay.
        Dispatcher.BeginInvoke(() =>
        {
            if (IsRunning)
            {
                next.Focus();
            }
        });
        return completion.Task;
    }

    /// <summary>Advances or completes the tour.</summary>
    internal void Next()
    {
        if (!IsRunning)
        {
            return;
        }
        // With nine steps, Next on index 8 ends the tour with Completed instead of moving past the
        // end of Steps.
        if (StepIndex == Steps.Length - 1)
        {
            End(TourExit.Completed);
            return;
        }
        StepIndex++;
        Render();
    }

    /// <summary>Returns to the previous step while the tour is running.</summary>
    internal void Previous()
    {
        // Stops at index 0, which matches Render disabling the Previous button on the first step.
        if (IsRunning && StepIndex > 0)
        {
            StepIndex--;
            Render();
        }
    }

    /// <summary>Hides the tour and completes its task exactly once.</summary>
    internal void End(TourExit result)
    {
        if (!IsRunning)
        {
            return;
        }
        // The overlay is hidden before the result is set, and once the task completes IsRunning
        // turns false, so a repeated End returns early.
        Visibility = Visibility.Collapsed;
        completion!.TrySetResult(result);
    }

    /// <summary>Moves keyboard focus to a safe control in the revealed tour.</summary>
    internal void FocusCurrent()
    {
        // Does nothing when the tour is not running, so focus is never sent to a hidden control.
        if (IsRunning)
        {
            next.Focus();
        }
    }

    /// <summary>Switches between the complete overview and readable detail inspection.</summary>
    internal void SetIllustrationExpanded(bool expanded)
    {
        // Move the realistic illustration between its two responsive hosts
        // without recreating its event handlers or accessibility names.
        overview.Child = null;
        // Both hosts are cleared first because a WPF element can have only one logical parent;
        // attaching the illustration to the new host while the old one still holds it would throw.
        scene.Content = null;
        preview.Children.Clear();
        IsIllustrationExpanded = expanded;
        illustrationSize.Content = expanded ? "Vue complète" : "Agrandir l’illustration";
        banner.Text = expanded
            ? "VISITE GUIDÉE · EXEMPLES FICTIFS · Faites défiler pour tout voir."
            : "VISITE GUIDÉE · EXEMPLES FICTIFS";
        // NaN means automatic size. When expanded, the illustration stretches to the scroll
        // viewer's width (horizontal scrolling is disabled) and grows downward. When collapsed, it
        // keeps the fixed 1044×620 layout that the Viewbox scales down.
        illustration.Width = expanded ? double.NaN : 1044;
        illustration.Height = expanded ? double.NaN : 620;
        if (expanded)
        {
            scene.Content = illustration;
            preview.Children.Add(scene);
        }
        else
        {
            overview.Child = illustration;
            preview.Children.Add(overview);
        }
        // Each switch starts at the top. This also applies in overview mode, when the scroll
        // viewer is detached.
        scene.ScrollToTop();
    }

    private void Render()
    {
        // StepIndex stays within 0 to Steps.Length − 1, because Begin sets 0, Next ends the tour
        // at the last index, and Previous stops at 0.
        var step = Steps[StepIndex];
        heading.Text = step.Title;
        explanation.Text = step.Explanation;
        // For example, index 0 of nine steps shows "1 / 9".
        counter.Text = $"{StepIndex + 1} / {Steps.Length}";
        previous.IsEnabled = StepIndex > 0;
        // The last step relabels the button, because Next completes the tour there instead of
        // advancing.
        next.Content = StepIndex == Steps.Length - 1 ? "Terminer la visite" : "Suivant";
        // Indices 0 to 5 build the application illustration and pass it the index; 6 uses the
        // novelty view, 7 the settings view, and 8 and above the tray view. A new illustration
        // instance is created on every render.
        illustration.Content = StepIndex switch
        {
            >= 6 and < 7 => new NoveltyTourIllustration(),
            >= 7 and < 8 => new TourSettingsIllustration(),
            >= 8 => new TrayTourIllustration(),
            _ => new TourApplicationIllustration(StepIndex),
        };
        // Each newly shown step starts scrolled to the top, even if the previous step was scrolled
        // down in expanded mode.
        scene.ScrollToTop();
        // The fade from 0.6 to full opacity over 140 ms runs only when Windows client-area
        // animations are enabled.
        if (SystemParameters.ClientAreaAnimation)
        {
            heading.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(140)));
        }
    }

    /// <summary>
    /// Builds a wrapping TextBlock; the banner is its only caller here.
    /// </summary>
    private static TextBlock Text(string text, double size) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Render reads only Title and Explanation from each step.
    /// </summary>
    private sealed record Step(string Title, string Explanation, string View, int Focus);

    /// <summary>
    /// The order of the entries sets each step's index, which Render's switch maps to an
    /// illustration. Inserting or reordering entries changes both StepCount and which illustration
    /// each step shows.
    /// </summary>
    private static readonly Step[] Steps =
    [
        new("Un ordinateur prêt à partager", "Vert : le PC associé est disponible. Ouvrez-le pour retrouver les seuls dossiers autorisés. Le bouton ⋯ donne accès aux actions de cet ordinateur, dont la dissociation.", "Ordinateurs", 0),
        new("Quand un PC est absent", "Gris : ce PC est injoignable. Frérèche actualise la liste automatiquement ; vous n'avez pas à reconnecter ses dossiers à la main. Une veille ou une coupure n'est pas une suppression de fichiers.", "Ordinateurs", 1),
        new("Associer volontairement", "Bleu : un PC est à associer. Affichez un code sur l'un, saisissez-le sur l'autre, puis confirmez la demande. Vérifiez aussi le compte Windows indiqué : chaque compte garde ses propres partages. L'association seule ne partage aucun dossier.", "Ordinateurs", 2),
        new("Un problème reste expliqué", "Rouge : une action demande votre attention. Lisez son message avant de continuer. Par exemple, un enregistrement échoué ne devient pas réussi parce que le PC revient : gardez une copie locale de votre travail.", "Ordinateurs", 3),
        new("Vos dossiers, vos permissions", "Mes partages concerne les dossiers de ce PC. Partager un dossier, ou clic droit sur un dossier → Frérèche, ouvre les mêmes propriétés. Lecture permet de consulter et copier ; Modification permet aussi de créer, écrire, renommer et supprimer. Sans case cochée : aucun accès par ce partage. Un partage parent peut encore donner accès au sous-dossier.", "Mes partages", 0),
        new("Les dossiers des autres PC", "Partagés avec moi concerne les dossiers reçus. La recherche reste limitée à cette vue. Les dossiers d'un même compte Windows associé sont regroupés dans un lecteur. Vos applications habituelles ouvrent les fichiers ; ils restent chez leur propriétaire.", "Partagés avec moi", 0),
        new("Repérer ce qui est nouveau", "Le N signale les nouveautés des partages reçus. Il disparaît quand les fichiers restent entièrement affichés quelques secondes dans l’Explorateur, sans devoir les ouvrir. Les fichiers hors écran et les sous-dossiers non visités restent nouveaux. Le bouton « Marquer comme vu » retire tous les N du partage sélectionné.", "Partagés avec moi", 0),
        new("Garder Frérèche à jour", "Frérèche recherche une mise à jour au démarrage. Choisissez Mettre à jour ou Plus tard. Vous pouvez aussi ouvrir Réglages → Mises à jour pour lancer une recherche. Enregistrez et fermez les documents utilisant les partages avant d’installer.", "Réglages", 0),
        new("Retrouver Frérèche dans les icônes cachées", "Ce menu appartient à Windows, en dehors de Frérèche. Ouvrez-le avec la flèche « Afficher les icônes cachées », puis double-cliquez sur l’icône Frérèche. La croix ferme seulement la fenêtre de Frérèche : les partages restent actifs. Pour les arrêter, utilisez « Quitter Frérèche ». Vous pouvez aussi rouvrir l’application depuis Démarrer.", "Sur le Bureau Windows · illustration de la barre des tâches", 0),
    ];
}
