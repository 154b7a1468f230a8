/*
 * Plots each wheel's tyre life, as a percentage, against lap number from the view model's history,
 * with a dashed warning line on a ScottPlot chart. The view redraws when its data context becomes
 * a TyresViewModel, when that model raises Redraw, or when the app theme changes. Each redraw
 * clears the plot and rebuilds every series, line, label and axis limit under the current palette,
 * so no state is kept between draws.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using ScottPlot;

namespace Minotra.Desktop.Views;

/// <summary>Tyre-life lines, one per corner. The dashed horizontal line
/// marks 30% life.</summary>
public partial class TyresView : UserControl
{
    public TyresView()
    {
        InitializeComponent();
        // Mouse and keyboard input are turned off, so the axis limits set in Redraw stay as drawn.
        WpfPlot.UserInputProcessor.Disable();
        DataContextChanged += OnDataContextChanged;
        var theme = AppServices.Instance?.Theme;
        // Until a TyresViewModel is the data context, Redraw returns at once, so a theme change
        // before binding draws nothing.
        if (theme != null) theme.ThemeChanged += _ => Redraw();
    }

    private static readonly string[] Corners = ["FL", "FR", "RL", "RR"];

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooks the replaced model so its Redraw events no longer repaint this view.
        if (e.OldValue is TyresViewModel old) old.Redraw -= Redraw;
        if (e.NewValue is TyresViewModel vm)
        {
            vm.Redraw += Redraw;
            // Draws immediately so the new model's data shows without waiting for its next event.
            Redraw();
        }
    }

    private void Redraw()
    {
        if (DataContext is not TyresViewModel vm) return;
        // Without an AppServices instance the dark palette is used.
        var pal = AppServices.Instance?.Theme.Palette ?? PlotPalette.Dark;

        var plot = WpfPlot.Plot;
        plot.Clear();
        PlotTheme.Apply(WpfPlot, pal);

        var data = vm.History;
        if (data.Count > 0)
        {
            var laps = data.Select(l => (double)l.Lap).ToArray();
            for (var wheel = 0; wheel < 4; wheel++)
            {
                // Life values are fractions, so 0.42 is plotted as 42.
                var values = data.Select(l => (double)l.Life[wheel] * 100).ToArray();
                var s = plot.Add.Scatter(laps, values);
                s.LegendText = Corners[wheel];
                s.LineWidth = 2;
                s.MarkerSize = 4;
                // The modulo wraps the index if the palette has fewer than four wheel colours.
                s.Color = Color.FromHex(pal.WheelColors[wheel % pal.WheelColors.Length]);
            }
            plot.ShowLegend(Alignment.LowerLeft);
        }

        // 0.3 × 100 puts the line at 30 on the percentage axis.
        var warn = plot.Add.HorizontalLine(0.3f * 100f);
        warn.LineWidth = 1.5f;
        warn.Color = Color.FromHex(pal.WarnLine);
        warn.LinePattern = LinePattern.Dashed;

        plot.Axes.Bottom.Label.Text = Strings.EngineerLap;
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic
            { IntegerTicksOnly = true };
        plot.Axes.Left.Label.Text = Strings.Life;

        if (data.Count == 0)
            plot.Axes.SetLimitsX(0, 10);
        else
            plot.Axes.SetLimitsX(data[0].Lap - 0.5,
                Math.Max(data[^1].Lap + 0.5, data[0].Lap + 5));
        var worst = data.Count == 0 ? 0f : data.Min(l => l.Life.Min()) * 100f;
        // The floor is the worst life minus 5, capped at 25 and never below 0: worst 62 gives 25,
        // worst 12 gives 7, worst 3 gives 0.
        plot.Axes.SetLimitsY(Math.Max(0f, Math.Min(worst - 5, 25)), 101);
        WpfPlot.Refresh();
    }
}
