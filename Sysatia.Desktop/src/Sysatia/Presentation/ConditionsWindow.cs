/*
 * Builds a resizable window entirely in code, on a three-row grid. The top row holds a heading and
 * the bottom row a close button, both sized to their content. The middle row takes the remaining
 * height and holds the text returned by DistributionTerms.Read in a scrollable box that cannot be
 * edited.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Sysatia.Installation;

namespace Sysatia.Presentation;

/// <summary>
/// Displays the complete distribution terms in a read-only modal window.
/// </summary>
internal sealed class ConditionsWindow : Window
{
	internal ConditionsWindow()
	{
		Title = "Conditions de Frérèche";
		Width = 760;
		Height = 640;
		MinWidth = 480;
		MinHeight = 360;
		FontFamily = new FontFamily("Segoe UI");
		FontSize = 14;
		// This placement applies only when the caller sets Owner before showing the window.
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		Grid layout = new() { Margin = new Thickness(24) };
		layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		layout.RowDefinitions.Add(new RowDefinition());
		layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		layout.Children.Add(new TextBlock
		{
			Text = "Conditions de Frérèche",
			FontSize = 26,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(0, 0, 0, 16)
		});

		TextBox text = new()
		{
			Text = DistributionTerms.Read(),
			IsReadOnly = true,
			IsReadOnlyCaretVisible = true,
			TextWrapping = TextWrapping.Wrap,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			Padding = new Thickness(16),
			FontSize = 14,
			AcceptsReturn = true
		};
		AutomationProperties.SetName(text, "Texte intégral des conditions, lecture seule");
		Grid.SetRow(text, 1);
		layout.Children.Add(text);

		Button close = new()
		{
			Content = "Fermer",
			IsCancel = true,
			Padding = new Thickness(20, 9, 20, 9),
			Margin = new Thickness(0, 16, 0, 0),
			HorizontalAlignment = HorizontalAlignment.Right
		};
		close.Click += (_, _) => Close();
		Grid.SetRow(close, 2);
		layout.Children.Add(close);

		Content = layout;
	}
}
