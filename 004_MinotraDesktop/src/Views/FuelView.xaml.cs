/*
 * Draws a bar chart of fuel used per lap from a FuelViewModel, with optional average and target
 * lines. The view subscribes Redraw to whichever view model is its DataContext, dropping the old
 * model's subscription, and also redraws on theme changes. Each Redraw clears and rebuilds the
 * whole plot, so it can run any number of times.
 */
using System.Linq;
using ScottPlot;
using Minotra.Desktop.Localisation;
using Minotra.Desktop.ViewModels;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Views;

public partial class FuelView
{
    public FuelView()
    {
        InitializeComponent();
        // Mouse and keyboard input is off, so the axes stay where Redraw sets them.
        Plot.UserInputProcessor.Disable();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is FuelViewModel oldModel)
            {
                oldModel.Redraw -= Redraw;
            }
            if (e.NewValue is FuelViewModel newModel)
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
        if (DataContext is not FuelViewModel model)
        {
            return;
        }

        var palette = AppServices.Instance?.Theme.Palette ?? PlotPalette.Dark;
        ScottPlot.Plot plt = Plot.Plot;
        plt.Clear();
        PlotTheme.Apply(Plot, palette);
        Color isNotCleanColor = Color.FromHex(palette.AccentLine);
        Color notCleanColor = ScottPlot.Color.FromHex("#F85149");
        // Negative usage is drawn as zero. Clean laps use the accent colour at 85% alpha, and
        // other laps use a fixed colour.
        Bar[] bars = model.History.Select(f => new Bar
        {
            Position = f.Lap,
            Value = System.Math.Max(0, f.Used),
            FillColor = f.Clean ? isNotCleanColor.WithAlpha(0.85) : notCleanColor,
            LineWidth = 0
        }).ToArray();
        if (bars.Length > 0)
        {
            plt.Add.Bars(bars);
        }

        // The average line takes the second wheel colour from the palette.
        if (model.Average is { } avg)
        {
            plt.Add.HorizontalLine(avg, 1.5f, Color.FromHex(palette.WheelColors[1]));
        }
        if (model.Target is { } target)
        {
            plt.Add.HorizontalLine(target, 1.5f, Color.FromHex(palette.WarnLine), LinePattern.Dashed);
        }

        plt.Axes.Bottom.Label.Text = Strings.Lap;
        plt.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic { IntegerTicksOnly = true };
        plt.Axes.Left.Label.Text = Strings.Litres;
        plt.Axes.AutoScale();
        // Runs after AutoScale so it overrides the y range: the top is 1.25 times the largest
        // clean lap, and at least 1. Clean laps of 2.4 and 2.8 give 3.5; with no clean laps,
        // DefaultIfEmpty(1) gives 1.25. Non-clean laps do not widen it.
        plt.Axes.SetLimitsY(0, System.Math.Max(1, model.History.Where(f => f.Clean).Select(f => (double)f.Used).DefaultIfEmpty(1).Max() * 1.25));
        // With no bars, a fixed x range of 0.5 to 5.5 keeps the hint centred at x 3.
        if (bars.Length == 0)
        {
            plt.Axes.SetLimitsX(0.5, 5.5);
            ScottPlot.Plottables.Text hint = plt.Add.Text(Strings.ConfigureDataPoints, 3, 0.5);
            hint.LabelFontColor = ScottPlot.Color.FromHex(palette.WarnLine);
            hint.LabelFontSize = 14;
            hint.LabelAlignment = Alignment.MiddleCenter;
        }
        Plot.Refresh();
    }
}
