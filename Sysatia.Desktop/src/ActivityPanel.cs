/*
 * Shows a card with a status message beside a spinning arc, while an operation runs. Present sets
 * the active flag, the text and the visibility, then calls Animate. Animate always clears any
 * running clocks first, then starts a rotation only when the panel is active and the system
 * client-area animation setting is on. The rotation lasts 1250 ms per turn and repeats forever,
 * and it gets a 180 ms fade-in only when the panel is appearing. While the panel is loaded it
 * listens for changes to system parameters, so toggling that setting restarts the spin without a
 * fade.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Sysatia.Desktop;

/// <summary>
/// Reports an operation that is already running.
/// </summary>
public sealed class ActivityPanel : Border
{
	private readonly TextBlock message = new()
	{
		TextWrapping = TextWrapping.Wrap,
		VerticalAlignment = VerticalAlignment.Center,
		FontSize = 15
	};
	/// <summary>
	/// Rotates about (14,14), the centre of the 28×28 path, so the arc spins in place instead of
	/// orbiting a corner.
	/// </summary>
	private readonly RotateTransform rotation = new(0, 14, 14);
	private bool active;

	public ActivityPanel()
	{
		Padding = new Thickness(22);
		CornerRadius = new CornerRadius(12);
		BorderThickness = new Thickness(1);
		MaxWidth = 440;
		Margin = new Thickness(20);
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Center;
		// Clicks pass through the panel to whatever lies beneath it.
		IsHitTestVisible = false;
		Visibility = Visibility.Collapsed;
		SetResourceReference(BackgroundProperty, "Surface");
		SetResourceReference(BorderBrushProperty, "Accent");
		message.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
		// Screen readers announce each new message set by Present without interrupting other
		// speech.
		AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);

		Grid grid = new();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		// The arc runs from the top point (14,3) clockwise to the left point (3,14) with the
		// large-arc flag set, giving three quarters of a circle; the gap makes the rotation
		// visible.
		Path gear = new()
		{
			Data = Geometry.Parse("M 14,3 A 11,11 0 1 1 3,14"),
			StrokeThickness = 2.5,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
			Width = 28,
			Height = 28,
			RenderTransform = rotation
		};
		gear.SetResourceReference(Path.StrokeProperty, "Accent");
		Border mark = new() { Child = gear, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
		grid.Children.Add(mark);
		Grid.SetColumn(message, 1);
		grid.Children.Add(message);
		Child = grid;

		// Animations follow the system motion setting.
		Loaded += (_, _) =>
		{
			SystemParameters.StaticPropertyChanged += MotionChanged;
			Animate(false);
		};
		Unloaded += (_, _) =>
		{
			SystemParameters.StaticPropertyChanged -= MotionChanged;
			StopClocks();
		};
	}

	internal void Present(bool visible, string text)
	{
		// Animate reads this flag, so it must be set before the call below.
		active = visible;
		message.Text = text;
		Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		Animate(visible);
	}

	private void MotionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
		{
			// Animate runs on the panel's dispatcher thread, which owns the transform and its
			// clocks.
			Dispatcher.Invoke(() => Animate(false));
		}
	}

	private void StopClocks()
	{
		// A null animation removes the clock; without it the animated value would keep overriding
		// the local values set next.
		BeginAnimation(OpacityProperty, null);
		Opacity = 1;
		rotation.BeginAnimation(RotateTransform.AngleProperty, null);
		rotation.Angle = 0;
	}

	private void Animate(bool appear)
	{
		StopClocks();
		// If the panel is inactive or animations are turned off, the arc stays still at angle 0
		// and fully opaque.
		if (!active || !SystemParameters.ClientAreaAnimation)
		{
			return;
		}

		rotation.BeginAnimation(
			RotateTransform.AngleProperty,
			new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(1250)) { RepeatBehavior = RepeatBehavior.Forever });
		if (appear)
		{
			BeginAnimation(
				OpacityProperty,
				new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop });
		}
	}
}
