using ScottPlot;
using ScottPlot.WPF;

namespace Minotra.Desktop.Services;

/// <summary>Paints a ScottPlot chart to the current theme's palette. ScottPlot styles per-plot, not
/// through WPF resources, so each window re-applies when the theme changes.</summary>
public static class PlotTheme
{
    public static void Apply(WpfPlot plot, PlotPalette p)
    {
        plot.Plot.FigureBackground.Color = p.FigureBackground;
        plot.Plot.DataBackground.Color = p.DataBackground;
        plot.Plot.Grid.MajorLineColor = p.GridMajor;
        plot.Plot.Grid.MinorLineColor = p.GridMinor;
        // One call colours every axis's labels, ticks and frame.
        plot.Plot.Axes.Color(p.Axis);
        // The legend takes the data-area and grid colours so it matches the chart in every theme.
        plot.Plot.Legend.BackgroundColor = p.DataBackground;
        plot.Plot.Legend.OutlineColor = p.GridMajor;
        plot.Plot.Legend.FontColor = p.Axis;
    }
}
