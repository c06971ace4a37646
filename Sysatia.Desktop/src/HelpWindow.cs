/*
 * Builds a French-language help window that shows eight titled articles in a scrolling column
 * above a row of buttons. The constructor fills the column through Article, lays out a two-row
 * grid and wires each button. The terms and notices buttons open modal child windows themed with
 * the same dark flag. The tour button sets TourRequested and closes the window, so the caller can
 * read that flag once the window has closed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sysatia.Desktop;

internal sealed class HelpWindow : Window
{
    /// <summary>
    /// Starts false and is set only by the tour button's handler. Closing with the cross, Esc or
    /// Fermer therefore leaves it false.
    /// </summary>
    internal bool TourRequested { get; private set; }
    /// <summary>
    /// The dark flag is kept by the button lambdas below so that the child dialogs get the same
    /// theme as this window.
    /// </summary>
    internal HelpWindow(bool dark)
    {
        Title = "Aide et visite — Frérèche";
        Width = 720; Height = 620; MinWidth = 570; MinHeight = 460; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExperienceTheme.Apply(this, dark);
        // The first row keeps its default star height and takes the space left over, while the
        // Auto row sizes to the buttons. This keeps the button row visible while the articles
        // scroll.
        Grid root = new Grid { Margin = new Thickness(28) }; root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StackPanel article = new StackPanel();
        // Articles appear in the order of these calls, each as a title followed by a body text
        // block.
        Article("Partager en trois gestes", "Associez vos PC avec un code et la confirmation sur l'autre écran. Sur le PC propriétaire, choisissez Mes partages → Partager un dossier, ou clic droit sur le dossier → Frérèche. Accordez ensuite Lecture ou Modification aux PC choisis. L'association seule ne partage rien. Si plusieurs comptes Windows utilisent Frérèche sur un même PC, choisissez le compte indiqué dans la liste : chacun garde ses propres partages et autorisations.", ref article);
        Article("Retrouver les fichiers", "Cliquez sur Ouvrir les dossiers ou double-cliquez sur un ordinateur associé pour ouvrir ses dossiers autorisés dans l'Explorateur. Le bouton ⋯ à droite donne accès aux actions de cet ordinateur, dont Dissocier cet ordinateur. Les dossiers d'un même compte Windows associé sont regroupés dans un lecteur. Vous pouvez aussi les ouvrir depuis Partagés avec moi. Mes partages cherche dans vos propres dossiers ; Partagés avec moi cherche dans ceux des autres. La recherche porte sur les noms, pas sur le contenu des documents.", ref article);
        Article("Repérer les nouveautés", "La pastille N signale les nouveaux fichiers et dossiers des partages reçus, dans Frérèche et l'Explorateur. Elle disparaît quand les fichiers restent entièrement affichés quelques secondes dans l'Explorateur, sans devoir les ouvrir. Les fichiers hors écran et les sous-dossiers non visités restent nouveaux ; leur dossier parent garde son N. Dans Partagés avec moi, sélectionnez un partage puis utilisez le bouton « Marquer comme vu » pour retirer tous ses N. La détection et la disparition des pastilles peuvent prendre quelques instants.", ref article);
        Article("Quand une liste est incomplète", "Si Frérèche indique « Liste peut être incomplète », certains éléments n'ont pas pu être vérifiés. Les fichiers affichés restent accessibles selon vos droits. Dans l'Explorateur, appuyez sur F5 pour réessayer. Ce message ne signifie pas que les fichiers absents ont été supprimés.", ref article);
        Article("Comprendre les droits", "Lecture permet de consulter et copier. Modification permet aussi de créer, écrire, renommer et supprimer. Aucune case cochée signifie aucun accès par ce partage. Un partage du dossier parent peut encore donner accès au sous-dossier. Le propriétaire garde la main sur ses autorisations ; les copies déjà reçues restent chez leurs destinataires.", ref article);
        Article("Coupure et enregistrement", "L'accès se rétablit automatiquement quand le propriétaire redevient joignable. Un document ouvert peut toutefois signaler un échec d'enregistrement : conservez alors une copie sur votre PC. Le retour du dossier ne confirme pas une sauvegarde interrompue.", ref article);
        Article("Fermer la fenêtre ou quitter", "La croix laisse Frérèche en arrière-plan. Retrouvez sa fenêtre depuis Démarrer ou l'icône Frérèche près de l'horloge, éventuellement parmi les icônes masquées. Quitter Frérèche arrête les accès. Les réglages permettent de choisir le démarrage avec Windows et le thème.", ref article);
        Article("Mettre à jour Frérèche", "Frérèche recherche une nouvelle version à chaque démarrage et propose Mettre à jour ou Plus tard. Dans Réglages → Mises à jour, vous pouvez aussi lancer une recherche à tout moment. Aucun compte Frérèche ni mot de passe de téléchargement n'est nécessaire. Avant d'accepter, enregistrez et fermez les documents utilisant les partages. Frérèche télécharge et vérifie la nouvelle version, se ferme pour l'installation puis se relance. Vos réglages et vos accès sont conservés ; Windows peut demander les identifiants d'un administrateur.", ref article);
        // With no row set, the ScrollViewer goes into row 0. The scrollbar appears only when the
        // articles are taller than that row.
        root.Children.Add(new ScrollViewer { Content = article, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        WrapPanel buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        // Setting Owner before ShowDialog makes the child dialog modal to this window. The child
        // is themed with the same dark flag.
        Button notices = new Button { Content = "Licences et composants" }; notices.Click += (_, _) => { var w = new NoticesWindow { Owner = this }; ExperienceTheme.Apply(w, dark); w.ShowDialog(); };
        Button terms = new Button { Content = "Conditions" }; terms.Click += (_, _) => { var w = new Sysatia.Presentation.ConditionsWindow { Owner = this }; ExperienceTheme.Apply(w, dark); w.ShowDialog(); };
        // The flag is set before Close so that it already holds when the caller's ShowDialog
        // returns. Primary is a resource reference, so the style is looked up by key and follows
        // later changes to that resource.
        Button tour = new Button { Content = "Relancer la visite" }; tour.SetResourceReference(StyleProperty, "Primary"); tour.Click += (_, _) => { TourRequested = true; Close(); };
        // IsCancel makes Esc click this button.
        Button close = new Button { Content = "Fermer", IsCancel = true }; close.Click += (_, _) => Close();
        // Buttons are added in this order, not the order they were declared. The right-aligned
        // WrapPanel lays them out left to right and wraps them when the window is narrow.
        buttons.Children.Add(terms); buttons.Children.Add(notices); buttons.Children.Add(tour); buttons.Children.Add(close);
        Grid.SetRow(buttons, 1); root.Children.Add(buttons); Content = root; WindowLayout.Attach(this);
    }

    /// <summary>
    /// Adds two text blocks to p: the title, then the body. The body's 24-unit bottom margin is the
    /// gap before the next title.
    /// </summary>
    private static void Article(string title, string body, ref StackPanel p)
    {
        p.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });
        TextBlock text = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 24) };
        // Muted is bound by resource key like Primary, so the body colour follows the theme
        // resources, while the title keeps the inherited foreground.
        text.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); p.Children.Add(text);
    }
}
