/*
 * Draws three ScottPlot charts for a finished session from a DebriefViewModel: lap times with stop
 * and call markers, race position per lap, and a what-if bar chart of time gained or lost per
 * candidate stop lap. Redraw rebuilds all three from scratch. It runs when the data context
 * changes, when the view model raises Redraw and when the theme changes, so every plot is cleared
 * before anything is added.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Minotra.Domain.Strategy;
using ScottPlot;
using ScottPlot.TickGenerators;

namespace Minotra.Desktop.Views;

public partial class DebriefView : UserControl
{
    /// <summary>
    /// Only call marks whose Kind is one of these names get a diamond on the lap-time chart; other
    /// kinds are ignored.
    /// </summary>
    private static readonly string[] _callKinds = { "PitNow", "FiveToGo", "TwoToGo", "OnePointOneToGo", "Last2Fuel" };

    public DebriefView()
    {
        InitializeComponent();
        // Disabling input stops pan and zoom, so the axis limits set in Redraw stay as drawn.
        foreach (var wpf in new[] { Degradation, WhatIfPosition, WhatIfChart })
            wpf.UserInputProcessor.Disable();

        DataContextChanged += OnDataContextChanged;

        // If app services are missing, no theme subscription is made and Redraw falls back to the
        // dark palette.
        var theme = AppServices.Instance?.Theme;
        if (theme != null)
            theme.ThemeChanged += OnThemeChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous view model stops it from redrawing this view after it is
        // replaced.
        if (e.OldValue is DebriefViewModel oldVm)
            oldVm.Redraw -= Redraw;
        if (e.NewValue is DebriefViewModel vm)
        {
            vm.Redraw += Redraw;
            // Draws at once so the charts match the new model without waiting for its first Redraw
            // event.
            Redraw();
        }
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) =>
        (DataContext as DebriefViewModel)?.RefreshSessions();

    private void OnCoachClick(object sender, RoutedEventArgs e) =>
        (DataContext as DebriefViewModel)?.RequestCoachSummary();

    private void Redraw()
    {
        if (DataContext is not DebriefViewModel vm) return;
        var pal = AppServices.Instance?.Theme.Palette ?? PlotPalette.Dark;
        var stopColor = ScottPlot.Color.FromHex(pal.WarnLine);

        foreach (var wpf in new[] { Degradation, WhatIfPosition, WhatIfChart })
        {
            // Clearing and re-theming each plot first keeps repeated redraws from stacking series
            // on top of old ones.
            wpf.Plot.Clear();
            PlotTheme.Apply(wpf, pal);
        }

        // A new generator is made for each axis that uses integer ticks.
        Func<NumericAutomatic> integerTicks = () => new NumericAutomatic { IntegerTicksOnly = true };

        // Laps with zero or negative seconds count as not completed and are left off the lap-time
        // chart.
        var allLaps = vm.Laps.Where(l => l.Seconds > 0).ToList();
        if (allLaps.Count > 0)
        {
            Degradation.Plot.Add.Scatter(
                allLaps.Select(l => (double)l.Lap).ToArray(),
                allLaps.Select(l => l.Seconds).ToArray(),
                ScottPlot.Color.FromHex(pal.AccentLine)).MarkerSize = 4;

            foreach (var lap in vm.StopLaps)
                Degradation.Plot.Add.VerticalLine(lap, 1.5f, stopColor,
                    LinePattern.Dashed);

            // Each distinct call lap is matched to a completed lap so its diamond sits on that
            // lap's time; a call on a lap with no completed time is dropped.
            var callLaps = vm.CallMarks.Where(c => _callKinds.Contains(c.Kind))
                .Select(c => c.Lap).Distinct()
                .Select(l => allLaps.FirstOrDefault(x => x.Lap == l))
                .Where(l => l != null).ToList();
            if (callLaps.Count > 0)
            {
                var markers = Degradation.Plot.Add.Scatter(
                    callLaps.Select(l => (double)l!.Lap).ToArray(),
                    callLaps.Select(l => l!.Seconds).ToArray());
                markers.MarkerShape = MarkerShape.FilledDiamond;
                markers.MarkerSize = 10;
                markers.MarkerFillColor = ScottPlot.Color.FromHex(pal.AccentPurple);
                markers.LineWidth = 0;
            }

            var secsSorted = allLaps.Select(l => l.Seconds).OrderBy(x => x).ToList();
            var med = secsSorted[0];
            // Count*0.9 is always below Count, so the index is in range: 20 laps pick index 18,
            // one lap picks index 0. The value taken just above is the fastest lap, not a median.
            var p90 = secsSorted[(int)(secsSorted.Count * 0.9)];
            Degradation.Plot.Axes.AutoScale();
            // Y limits are clamped only when times vary, trimming slow outliers: fastest 90 s and
            // this value 95 s give 89.5 to 96.9; otherwise autoscale stands.
            if (p90 > med)
                Degradation.Plot.Axes.SetLimitsY(med - 0.5, Math.Max(p90 * 1.02, med + 2));
        }
        else
        {
            var empty = Degradation.Plot.Add.Text("no completed laps", 0.5, 0.5);
            empty.LabelFontColor = ScottPlot.Color.FromHex(pal.WarnLine);
            empty.LabelFontSize = 14;
            empty.LabelAlignment = Alignment.MiddleCenter;
            // A fixed 0 to 1 box with empty manual ticks centres the message and shows no numbers.
            Degradation.Plot.Axes.SetLimits(0, 1, 0, 1);
            Degradation.Plot.Axes.Left.TickGenerator = new NumericManual();
            Degradation.Plot.Axes.Bottom.TickGenerator = new NumericManual();
        }

        Degradation.Plot.Axes.Bottom.Label.Text = "lap";
        // Integer lap ticks and automatic seconds ticks only when there is data, so the empty
        // manual ticks above are not replaced.
        if (allLaps.Count > 0)
        {
            Degradation.Plot.Axes.Bottom.TickGenerator = integerTicks();
            Degradation.Plot.Axes.Left.TickGenerator = new NumericAutomatic();
        }
        Degradation.Plot.Axes.Left.Label.Text = "seconds";
        Degradation.Refresh();

        var racingLaps = vm.Laps.Where(l => l.Position > 0).ToList();
        if (racingLaps.Count > 0)
        {
            var pos = WhatIfPosition.Plot.Add.Scatter(
                racingLaps.Select(l => (double)l.Lap).ToArray(),
                racingLaps.Select(l => (double)l.Position).ToArray(),
                ScottPlot.Color.FromHex(pal.WheelColors[1]));
            // Step style holds each position flat until the lap where it changes.
            pos.ConnectStyle = ConnectStyle.StepHorizontal;
            pos.MarkerSize = 0;
            foreach (var lap in vm.StopLaps)
                WhatIfPosition.Plot.Add.VerticalLine(lap, 1.5f, stopColor,
                    LinePattern.Dashed);
            WhatIfPosition.Plot.Axes.AutoScale();
            // Inverted so first place sits at the top.
            WhatIfPosition.Plot.Axes.InvertY();
        }
        WhatIfPosition.Plot.Axes.Bottom.Label.Text = "lap";
        WhatIfPosition.Plot.Axes.Bottom.TickGenerator = integerTicks();
        WhatIfPosition.Plot.Axes.Left.TickGenerator = integerTicks();
        WhatIfPosition.Plot.Axes.Left.Label.Text = "position";
        WhatIfPosition.Refresh();

        {
            var stopFillDelta = ScottPlot.Color.FromHex(pal.WheelColors[3]);
            var gainedPos = ScottPlot.Color.FromHex(pal.AccentLine);
            var lost = ScottPlot.Color.FromHex(pal.AccentPurple);
            // Bar height is the negated delta, so time saved plots upward: a delta of -1.2 s gives
            // +1.2 in the gain colour, +0.8 s gives -0.8 in the loss colour. Out-of-fuel points
            // get a small fixed stub in their own colour instead of a delta.
            Func<WhatIfPoint, ScottPlot.Bar> toBar = p => new ScottPlot.Bar
            {
                Position = p.Lap,
                Value = p.OutOfFuel ? 0.15 : -p.DeltaSeconds,
                FillColor = p.OutOfFuel ? stopFillDelta : p.DeltaSeconds <= 0 ? gainedPos : lost,
                LineWidth = 0,
            };
            var bars = vm.WhatIfCurve.Select(toBar).ToArray();
            if (bars.Length > 0)
                WhatIfChart.Plot.Add.Bars(bars);
            // The zero line separates gains from losses and is drawn even when there are no bars.
            WhatIfChart.Plot.Add.HorizontalLine(0, 1, ScottPlot.Color.FromHex(pal.WarnLine));
            var chosen = vm.SelectedStop;
            // A dashed line marks the stop the view model has selected, if any.
            if (chosen is not null)
                WhatIfChart.Plot.Add.VerticalLine(chosen.Lap, 1.5f, stopColor,
                    LinePattern.Dashed);
            WhatIfChart.Plot.Axes.Bottom.Label.Text = "stop lap";
            WhatIfChart.Plot.Axes.Bottom.TickGenerator = integerTicks();
            WhatIfChart.Plot.Axes.Left.Label.Text = "Δ vs current";
            WhatIfChart.Plot.Axes.AutoScale();
            WhatIfChart.Refresh();
        }
    }

    private void OnThemeChanged(ThemeService theme) => Redraw();
}
