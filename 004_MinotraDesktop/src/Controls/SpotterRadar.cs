using System.Windows;
using System.Windows.Media;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Controls;

/// <summary>
/// The spotter radar: the player's car in the middle, pointing up, and each blip drawn as a car at
/// its offset in metres, scaled so <see cref="SpotterMath.RadarRangeM"/> reaches the edge.
/// </summary>
public sealed class SpotterRadar : FrameworkElement
{
    private const double CarWidthM = 2.0, CarLengthM = 4.6;
    private static readonly Brush PlayerBrush = Brushes.White;
    private static readonly Brush FallbackBrush = Brushes.Orange;
    private static readonly Pen RingPen = new(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), 1);
    private static readonly Pen ClosingPen = new(Brushes.Red, 2);
    private List<RadarBlip> _blips = [];

    /// <summary>Replaces the blips and redraws.</summary>
    public void SetBlips(List<RadarBlip> blips)
    {
        _blips = blips;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double radius = Math.Min(ActualWidth, ActualHeight) / 2;
        if (radius <= 0) return;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        double scale = radius / SpotterMath.RadarRangeM;
        // Rings at half and full range.
        dc.DrawEllipse(null, RingPen, centre, radius / 2, radius / 2);
        dc.DrawEllipse(null, RingPen, centre, radius, radius);
        DrawCar(dc, centre, 0, 0, scale, PlayerBrush, null);
        foreach (var b in _blips)
            DrawCar(dc, centre, b.RightM, b.AheadM, scale, BrushOf(b.ColorHex), b.IsClosing ? ClosingPen : null);
    }

    /// <summary>Ahead is up the screen and right is right.</summary>
    private static void DrawCar(DrawingContext dc, Point centre, double rightM, double aheadM, double scale, Brush fill, Pen? outline)
    {
        double w = CarWidthM * scale, h = CarLengthM * scale;
        var at = new Point(centre.X + rightM * scale, centre.Y - aheadM * scale);
        dc.DrawRoundedRectangle(fill, outline, new Rect(at.X - w / 2, at.Y - h / 2, w, h), w / 4, w / 4);
    }

    /// <summary>A blip's class colour; an empty or unreadable one falls back to orange.</summary>
    private static Brush BrushOf(string hex)
    {
        try { return string.IsNullOrEmpty(hex) ? FallbackBrush : (Brush)new BrushConverter().ConvertFromString(hex)!; }
        catch (FormatException) { return FallbackBrush; }
    }
}
