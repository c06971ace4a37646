/*
 * Presents an opt-in diagnostics offer as a card: a heading, a checkbox, explanatory paragraphs,
 * and a feedback line and retry button that start hidden. The checkbox starts from
 * DiagnosticConsent.IsEnabled for the given configuration string. A checkbox click stores the
 * wanted state in requested and calls SaveChoice. The retry button calls SaveChoice again with
 * that stored value, so it repeats the last request rather than rereading the checkbox. SaveChoice
 * calls TrySetEnabled, shows feedback and shows retry only on failure. It then resyncs the
 * checkbox from the consent that was actually stored, instead of trusting the click.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Sysatia.Diagnostics;

namespace Sysatia.Presentation;

/// <summary>
/// Optional diagnostics offer shown while installing. The choice is optional; the system can
/// be installed and used without it and it can be changed later in Settings.
/// </summary>
internal sealed class DiagnosticChoicePanel : Border
{
	private readonly string configuration;
	private readonly Button retry;
	/// <summary>
	/// This is the state the user last asked for. Only a checkbox click sets it, and retry is
	/// hidden until a save has failed, so retry never sends the initial false.
	/// </summary>
	private bool requested;

	internal CheckBox Choice { get; }
	internal TextBlock Feedback { get; }

	internal DiagnosticChoicePanel(string configuration)
	{
		this.configuration = configuration;
		Padding = new Thickness(16, 8, 16, 8);
		BorderThickness = new Thickness(3, 1, 1, 1);
		CornerRadius = new CornerRadius(10);
		SetResourceReference(BackgroundProperty, "Surface");
		SetResourceReference(BorderBrushProperty, "Accent");

		StackPanel panel = new();
		Child = panel;
		TextBlock title = new()
		{
			Text = "Aidez à améliorer Frérèche",
			FontSize = 19,
			FontWeight = FontWeights.SemiBold,
			TextWrapping = TextWrapping.Wrap
		};
		title.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
		panel.Children.Add(title);

		Choice = new CheckBox
		{
			IsChecked = DiagnosticConsent.IsEnabled(configuration),
			IsThreeState = false,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Padding = new Thickness(6),
			Margin = new Thickness(0, 6, 0, 4),
			MinHeight = 40,
			Content = new TextBlock
			{
				// Keep the primary state visible without relying only on the crowded hint.
				Text = "Envoyer des diagnostics techniques — facultatif",
				FontWeight = FontWeights.SemiBold,
				FontSize = 15,
				TextWrapping = TextWrapping.Wrap
			}
		};
		AutomationProperties.SetName(Choice, "Envoyer des diagnostics techniques pour améliorer Frérèche, facultatif");
		AutomationProperties.SetHelpText(Choice,
			"Installation et utilisation possibles sans activer les diagnostics. Choix modifiable dans Réglages.");
		panel.Children.Add(Choice);

		// Adds a wrapped 12-point paragraph in the Ink colour to the end of the panel; the order
		// of the calls below is the display order.
		void Line(string text)
		{
			TextBlock value = new()
			{
				Text = text,
				TextWrapping = TextWrapping.Wrap,
				FontSize = 12,
				Margin = new Thickness(0, 4, 0, 0)
			};
			value.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
			panel.Children.Add(value);
		}
		Line("Pour aider le développeur à corriger les bugs, les lenteurs et les problèmes de sécurité.");
		Line("Données : versions et configuration technique, résultats, erreurs, durées et bref contexte d’incident. Aucun nom, chemin ou contenu de fichier.");
		Line("Envoi HTTPS reçu et traité par Cloudflare, puis stockage privé chiffré chez OVHcloud à Paris (France). L’IP de connexion, traitée par Cloudflare, n’est pas inscrite dans les rapports.");
		Line("Analyse par LorroNo avec Codex (OpenAI), y compris hors Union européenne. Pas de garantie d’anonymat.");
		Line("Échéances : file locale 7 jours ; détails 60 jours ; exemples 180 jours ; pièces utiles d’incident 365 jours, revues tous les 90 jours. Après anonymisation démontrée : statistiques jusqu’à 24 mois.");
		Line("La suppression intervient aux passages d’entretien ; une indisponibilité peut la retarder, sans prolonger ces échéances.");
		Line("Retirez votre accord dans Réglages, sans perdre les fonctions. Données et droits : LorroNo · contact@privacy.example.");
		// This extra notice appears only when sending reports is switched off, so accepted
		// diagnostics stay on this machine.
		if (!DiagnosticEvents.TransportEnabled)
		{
			Line("Dans cette candidate, aucun rapport n’est envoyé : les diagnostics acceptés restent locaux.");
		}

		Feedback = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			FontSize = 12,
			Margin = new Thickness(0, 6, 0, 0),
			Visibility = Visibility.Collapsed
		};
		// Screen readers announce each result written here after a save attempt.
		AutomationProperties.SetLiveSetting(Feedback, AutomationLiveSetting.Polite);
		panel.Children.Add(Feedback);

		retry = new Button
		{
			Content = "Réessayer d’enregistrer mon choix",
			FontSize = 12,
			HorizontalAlignment = HorizontalAlignment.Left,
			Visibility = Visibility.Collapsed
		};
		panel.Children.Add(retry);

		Choice.Click += (_, _) =>
		{
			// A null IsChecked counts as false.
			requested = Choice.IsChecked == true;
			SaveChoice();
		};
		retry.Click += (_, _) => SaveChoice();
	}

	private void SaveChoice()
	{
		// A false result can mean a partial outcome, so the failure branch reads the real state
		// back instead of assuming nothing changed.
		bool applied = DiagnosticConsent.TrySetEnabled(configuration, requested);
		Feedback.Visibility = Visibility.Visible;
		retry.Visibility = applied ? Visibility.Collapsed : Visibility.Visible;
		if (applied)
		{
			// The box shows the state that was stored, which may differ from the request.
			Choice.IsChecked = DiagnosticConsent.IsEnabled(configuration);
			Feedback.Text = requested
				? "Votre accord est enregistré."
				: "Diagnostics désactivés. Les rapports non envoyés sont retirés de la file locale dès que leurs fichiers sont disponibles.";
			// A resource reference keeps the colour following theme changes; the failure branch
			// switches to ErrorInk.
			Feedback.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
		}
		else
		{
			bool stillActive = DiagnosticConsent.IsEnabled(configuration);
			// If requested and still active, the box stays checked and the message asks for a
			// retry. If requested but inactive, it is unchecked. If off was requested, it is
			// unchecked whatever stillActive is.
			Choice.IsChecked = requested & stillActive;
			Feedback.Text = requested
				? stillActive
					? "Votre accord est enregistré, mais le démarrage des diagnostics n’a pas pu être confirmé. Réessayez."
					: "Votre accord n’a pas pu être enregistré. Les diagnostics ne sont pas activés."
				: "Diagnostics arrêtés pour cette session. L’enregistrement du choix ou le nettoyage local n’a pas pu être terminé. Réessayez avant de quitter pour vérifier l’arrêt après redémarrage.";
			Feedback.SetResourceReference(TextBlock.ForegroundProperty, "ErrorInk");
		}
	}
}
