/*
 * Draws a rounded accent-colored strip that shows setup activity: nothing when idle, a filled
 * strip when running, and a light band sweeping left to right when running with motion. Activity
 * sets the two flags, Refresh stops or starts the Phase animation, and OnRender draws from Phase
 * and the current size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sysatia.Setup;

internal sealed class SetupActivityStrip : Control
{
    /// <summary>
    /// Position of the sweep, from 0 to 1 while animating; AffectsRender makes each animated change
    /// redraw the strip.
    /// </summary>
    internal static readonly DependencyProperty PhaseProperty =
        DependencyProperty.Register(
            nameof(Phase), typeof(double), typeof(SetupActivityStrip),
            new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsRender));

    private bool active;
    private bool motion;

    internal double Phase
    {
        get => (double)GetValue(PhaseProperty);
        set => SetValue(PhaseProperty, value);
    }

    public SetupActivityStrip()
    {
        SetResourceReference(BackgroundProperty, "Accent");
        SetResourceReference(ForegroundProperty, "OnAccent");
        Loaded += (_, _) => Refresh();
        // Stops the endless animation when removed; Loaded calls Refresh, which restarts it if the
        // strip is still active with motion.
        Unloaded += (_, _) => BeginAnimation(PhaseProperty, null);
    }

    internal void Activity(bool running, bool animate)
    {
        active = running;
        motion = animate;
        Refresh();
    }

    private void Refresh()
    {
        // The animation is removed first so that the reset value is what remains when no new
        // animation follows.
        BeginAnimation(PhaseProperty, null);
        Phase = 0.5;
        if (active && motion)
        {
            BeginAnimation(PhaseProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(1650))
            {
                RepeatBehavior = RepeatBehavior.Forever
            });
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (!active || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }
        Rect bounds = new(0, 0, ActualWidth, ActualHeight);
        dc.PushClip(new RectangleGeometry(bounds, 4, 4));
        dc.DrawRectangle(Background, null, bounds);
        if (motion)
        {
            // The band is a quarter of the width, capped at 100. For a 300-wide strip, width is 75
            // and left runs from -75 at Phase 0 to 375 at Phase 1, so the band ends past the right
            // edge.
            double width = Math.Min(100, ActualWidth * 0.25);
            double left = -width + Phase * (ActualWidth + width * 2);
            // A Foreground that is not a solid brush tints the band white, but the edge line still
            // uses Foreground.
            Color color = Foreground is SolidColorBrush brush ? brush.Color : Colors.White;
            GradientStopCollection stops = [];
            stops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 0));
            stops.Add(new GradientStop(Color.FromArgb(100, color.R, color.G, color.B), 0.6));
            stops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
            LinearGradientBrush lighting = new(stops, new Point(0, 0.5), new Point(1, 0.5));
            StreamGeometry sweep = new();
            using (StreamGeometryContext context = sweep.Open())
            {
                context.BeginFigure(new Point(left + 10, 0), true, true);
                context.LineTo(new Point(left + width + 10, 0), true, false);
                context.LineTo(new Point(left + width, ActualHeight), true, false);
                context.LineTo(new Point(left, ActualHeight), true, false);
            }
            dc.DrawGeometry(lighting, null, sweep);
            dc.PushOpacity(0.45);
            dc.DrawLine(
                new Pen(Foreground, 2),
                new Point(left + width + 8, 0),
                new Point(left + width - 2, ActualHeight));
            // Ends the opacity; the Pop below ends the rounded clip.
            dc.Pop();
        }
        dc.Pop();
    }
}
