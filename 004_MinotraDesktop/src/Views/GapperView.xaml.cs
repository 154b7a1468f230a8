/*
 * Plots each car's gap to the leader per lap from a GapperViewModel, with pit stops as diamond
 * markers and, when enabled, a dashed linear projection. It hooks the view model's Redraw event
 * and theme changes the same way the fuel chart does. Every Redraw clears and rebuilds the plot.
 */
using System.Linq;
using ScottPlot;
using Minotra.Desktop.Localisation;
using Minotra.Desktop.ViewModels;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Views;

public partial class GapperView
{
    public GapperView()
    {
        InitializeComponent();
        Plot.UserInputProcessor.Disable();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is GapperViewModel oldModel)
            {
                oldModel.Redraw -= Redraw;
            }
            if (e.NewValue is GapperViewModel newModel)
            {
                newModel.Redraw += Redraw;
                Redraw();
            }
        };
        if (AppServices.Instance?.Theme is { } theme)
        {
            theme.ThemeChanged += _ => Redraw();
        }
    }

    private void Redraw()
    {
        if (DataContext is not GapperViewModel model)
        {
            return;
        }

        var palette = AppServices.Instance?.Theme.Palette ?? PlotPalette.Dark;

        ScottPlot.Plot plt = Plot.Plot;
        plt.Clear();
        PlotTheme.Apply(Plot, palette);

        // Reference line for the leader at zero gap.
        plt.Add.HorizontalLine(0, 2, Color.FromHex(palette.AccentLine)).LegendText = Strings.Leader;

        foreach (GapperCar car in model.Cars)
        {
            // Cars with no points are skipped entirely, so no stops or projection appear for them;
            // this also keeps Points[^1] below in range.
            if (car.Points.Count == 0)
            {
                continue;
            }

            Color color = Color.FromHex(car.LineColor);
            double[] xs = car.Points.Select(p => (double)p.Item1).ToArray();
            // Gaps are negated so a larger gap plots lower, below the leader line at zero.
            double[] ys = car.Points.Select(p => -(double)p.Item2).ToArray();
            ScottPlot.Plottables.Scatter line = plt.Add.Scatter(xs, ys, color);
            line.LineWidth = 2;
            line.MarkerSize = 3;
            line.LegendText = car.Name;

            // Stops use the car's colour with no connecting line.
            if (car.Stops.Count > 0)
            {
                ScottPlot.Plottables.Scatter stops = plt.Add.Scatter(car.Stops.Select(s => (double)s.Item1).ToArray(), car.Stops.Select(s => -(double)s.Item2).ToArray(), color);
                stops.LineWidth = 0;
                stops.MarkerShape = MarkerShape.FilledDiamond;
                stops.MarkerSize = 10;
            }

            if (model.ShowProjection && car.Trend is { } trend)
            {
                int start = car.Points[^1].Item1;
                // Nine points run from the last lap to eight laps ahead. With last lap 10, gap 5
                // and rate 0.3, lap 18 gives a gap of 7.4, plotted at -7.4.
                double[] projX = Enumerable.Range(0, 9).Select(i => (double)(start + i)).ToArray();
                double[] projY = projX.Select(x => -(trend.CurrentGap + trend.RatePerLap * (x - start))).ToArray();
                ScottPlot.Plottables.Scatter projection = plt.Add.Scatter(projX, projY, color.WithAlpha(0.6));
                projection.LineWidth = 1.5f;
                projection.LinePattern = LinePattern.Dashed;
                projection.MarkerSize = 0;
            }
        }

        plt.Axes.Bottom.Label.Text = Localisation.Strings.Lap;
        plt.Axes.Left.Label.Text = Localisation.Strings.LeaderPaceGap;
        // The legend shows whenever any car exists, even if every car was skipped for lacking
        // points.
        plt.Legend.IsVisible = model.Cars.Count > 0;
        plt.Legend.Alignment = ScottPlot.Alignment.UpperLeft;
        plt.Axes.AutoScale();
        Plot.Refresh();
    }
}
