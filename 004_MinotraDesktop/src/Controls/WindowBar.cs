/*
 * Draws a timeline strip: a track across the middle half of the height, a shaded span between the
 * Start and End fractions, and a 2px white marker at the Now fraction. Every numeric and brush
 * property is registered with AffectsRender, so setting any of them redraws the strip through
 * OnRender.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Minotra.Desktop.Controls;

/// <summary>
/// A thin, fixed-height bar that visualises a window as a shaded span over a track,
/// plus a vertical line for "now".
///
/// Every value is a fraction of the track, clamped to 0..1.
/// </summary>
public sealed class WindowBar : FrameworkElement
{
    public static readonly DependencyProperty StartProperty = Dp(nameof(Start), 0d);
    public static readonly DependencyProperty EndProperty = Dp(nameof(End), 0d);
    public static readonly DependencyProperty NowProperty = Dp(nameof(Now), 0d);

    public double Start { get => (double)GetValue(StartProperty); set => SetValue(StartProperty, value); }
    public double End { get => (double)GetValue(EndProperty); set => SetValue(EndProperty, value); }
    public double Now { get => (double)GetValue(NowProperty); set => SetValue(NowProperty, value); }

    public static readonly DependencyProperty WindowBrushProperty =
        DependencyProperty.Register(nameof(WindowBrush), typeof(Brush), typeof(WindowBar),
            new FrameworkPropertyMetadata(Brushes.SeaGreen, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(WindowBar),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush WindowBrush { get => (Brush)GetValue(WindowBrushProperty); set => SetValue(WindowBrushProperty, value); }
    public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

    public WindowBar()
    {
        Height = 14;
        SnapsToDevicePixels = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        // At the default 14px height, the track starts at 3.5 and is 7 tall, centred vertically.
        double barTop = h * 0.25, barH = h * 0.5;
        dc.DrawRectangle(TrackBrush, null, new Rect(0, barTop, w, barH));

        double x0 = Math.Clamp(Start, 0, 1) * w;
        double x1 = Math.Clamp(End, 0, 1) * w;
        // An empty or inverted span draws nothing, and a non-empty span is at least 2px wide; for
        // example, Start 0.30 and End 0.301 on a 200px bar give 60 to 60.2, which is widened to 2.
        if (x1 > x0)
            dc.DrawRectangle(WindowBrush, null, new Rect(x0, barTop, Math.Max(2, x1 - x0), barH));

        // "now" marker — full height so it reads at a glance.
        double nowX = Math.Clamp(Now, 0, 1) * w;
        // The marker is pulled left to w-2, so at Now = 1 it sits fully inside the bar rather than
        // past its right edge.
        dc.DrawRectangle(Brushes.White, null, new Rect(Math.Min(w - 2, nowX), 0, 2, h));
    }

    private static DependencyProperty Dp(string name, double d) =>
        DependencyProperty.Register(name, typeof(double), typeof(WindowBar),
            new FrameworkPropertyMetadata(d, FrameworkPropertyMetadataOptions.AffectsRender));
}
