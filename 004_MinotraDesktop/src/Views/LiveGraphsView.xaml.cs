/*
 * Draws the view model's rolling telemetry history as six scrolling line plots and a lap-times bar
 * chart, redrawn every 100 ms by a DispatcherTimer. On the first load each plot is styled and
 * given fixed-length Scatter series, each built over a Y array that Render later overwrites in
 * place; later loads only restyle, restart the timer and redraw. Each Render snapshots the samples
 * and writes the newest ones right-aligned into every buffer, padding the rest with NaN. It then
 * autoscales each plot, pins X to the filled window and widens Y to a per-plot minimum span. Theme
 * changes restyle every plot that StyleAxes has registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Minotra.Domain.History;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;

namespace Minotra.Desktop.Views;

/// <summary>
/// Live timeseries view: six scrolling ScottPlot timeseries (speed, tyre temps, tyre pressures,
/// brake temps, fuel, inputs) and a lap-times bar chart, bound to the history in <see cref="LiveGraphsViewModel"/>.
/// </summary>
public partial class LiveGraphsView : UserControl
{
    private const int VisiblePoints = 600; // 60 s at 10 Hz
    /// <summary>
    /// The 100 ms tick matches the 0.1 s spacing of _xs, so each tick corresponds to one sample
    /// slot.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private LiveGraphsViewModel? _vm;
    /// <summary>
    /// Starts at -1 so the first RenderLapTimes always draws, even with zero laps.
    /// </summary>
    private int _lastLapCount = -1;

    /// <summary>
    /// Shared X values for every series: i = 0 gives (0 - 599) / 10 = -59.9 and i = 599 gives 0, so
    /// the newest slot sits at x = 0.
    /// </summary>
    private readonly double[] _xs = Enumerable.Range(0, VisiblePoints).Select(i => (i - (VisiblePoints - 1)) / 10.0).ToArray();
    // Per-plot series, in the order their data is built in Render().
    private readonly Dictionary<WpfPlot, double> _minSpan = new();
    /// <summary>
    /// Index within each list is the series index passed to R in Render; the Ys arrays stay
    /// VisiblePoints long and are reused.
    /// </summary>
    private readonly Dictionary<WpfPlot, List<(Scatter Series, double[] Ys)>> _plots = new();

    private readonly AppServices _services;

    public LiveGraphsView(AppServices services)
    {
        InitializeComponent();
        _services = services;
        // Loaded removes and re-adds this handler and Unloaded removes it, so it stays registered
        // once across repeated load and unload cycles.
        _services.Theme.ThemeChanged += OnThemeChanged;
        Loaded += (_, _) =>
        {
            _services.Theme.ThemeChanged -= OnThemeChanged;
            _services.Theme.ThemeChanged += OnThemeChanged;
            // Without a LiveGraphsViewModel nothing is set up, and Render returns at once.
            _vm = DataContext as LiveGraphsViewModel;
            if (_vm is null) return;

            string tempSuffix = UnitService.TempSuffix;
            StyleAxes(P1, UnitService.Mph ? Strings.Live_TitleSpeedMph : Strings.Live_TitleSpeed);
            // Smallest Y range each plot may show, in that plot's display units; Render enforces
            // it.
            _minSpan[P1] = 20; _minSpan[P2] = 10; _minSpan[P3] = 50; _minSpan[P4] = 2; _minSpan[P5] = 2; _minSpan[P6] = 1;
            StyleAxes(P2, Strings.Live_TitleTemp + tempSuffix + Strings.Live_TitleTyre);
            StyleAxes(P4, Strings.Live_TitlePressure);
            StyleAxes(P3, Strings.Live_TitleBrake + tempSuffix + Strings.Live_TitleTyre);
            StyleAxes(P5, Strings.Live_TitleFuel);
            StyleAxes(P6, Strings.Live_TitleInputs);
            StyleAxes(P7, Strings.Live_TitleLapTimes);
            // A later load restyles the axes (theme or units may have changed while unloaded) but
            // keeps the series and the Tick handler made on the first one.
            if (_plots.Count > 0)
            {
                _timer.Start();
                Render();
                return;
            }
            // Needs at least four colours; the multi-series plots and the inputs plot index up to
            // [3].
            string[] wheelColors = _services.Theme.Palette.WheelColors;
            // Series order LF, RF, LR, RR matches indices 0 to 3 used in Render.
            SetupMultiSeries(P2, new[] { Strings.Live_TyreLf, Strings.Live_TyreRf, Strings.Live_TyreLr, Strings.Live_TyreRr }, wheelColors);
            SetupMultiSeries(P4, new[] { Strings.Live_TyreLf, Strings.Live_TyreRf, Strings.Live_TyreLr, Strings.Live_TyreRr }, wheelColors);
            SetupMultiSeries(P3, new[] { Strings.Live_TyreLf, Strings.Live_TyreRf, Strings.Live_TyreLr, Strings.Live_TyreRr }, wheelColors);
            SetupSingleSeries(P1, _services.Theme.Palette.AccentLine);
            SetupSingleSeries(P5, _services.Theme.Palette.AccentLine);

            _plots[P6] = new List<(Scatter Series, double[] Ys)>
            {
                SetupSeries(P6, _services.Theme.Palette.WheelColors[3], Strings.Live_Gas),
                SetupSeries(P6, _services.Theme.Palette.WheelColors[0], Strings.Live_Brake),
                SetupSeries(P6, _services.Theme.Palette.WarnLine, Strings.Live_Rpm),
            };
            // RPM gets its own scale on the right axis, separate from gas and brake.
            _plots[P6][2].Series.Axes.YAxis = P6.Plot.Axes.Right;
            P6.Plot.Legend.IsVisible = true;
            P6.Plot.Legend.Alignment = Alignment.UpperRight;

            // Added only here; later loads return before this line, so the Tick handler is
            // attached once.
            _timer.Tick += (_, _) => Render();
            _timer.Start();
            Render();
        };
        Unloaded += (_, _) =>
        {
            // Stopping the timer halts rendering while unloaded; series and buffers are kept for
            // the next load.
            _timer.Stop();
            _services.Theme.ThemeChanged -= OnThemeChanged;
        };
    }

    /// <summary>
    /// Reapplies the current palette to each registered plot with the title recorded when it was
    /// first styled, then redraws them.
    /// </summary>
    private void OnThemeChanged(ThemeService _)
    {
        foreach (WpfPlot p in _plotList)
        {
            StyleAxes(p, _titles[p]);
        }
        foreach (WpfPlot p in _plotList)
        {
            p.Refresh();
        }
    }

    private (Scatter Series, double[] Ys) SetupSeries(WpfPlot plot, string color, string? label = null)
    {
        // Starting as all NaN means nothing is drawn until samples fill the slots.
        var ys = Enumerable.Repeat(double.NaN, VisiblePoints).ToArray();
        Scatter series = plot.Plot.Add.Scatter(_xs, ys, Color.FromHex(color));
        series.LineWidth = 2;
        if (label != null) series.LegendText = label;
        return (series, ys);
    }

    private void SetupSingleSeries(WpfPlot plot, string color)
    {
        _plots[plot] = new List<(Scatter Series, double[] Ys)> { SetupSeries(plot, color) };
    }

    /// <summary>
    /// Always creates exactly four series, so legend and colors need at least four entries each.
    /// </summary>
    private void SetupMultiSeries(WpfPlot plot, string[] legend, string[] colors)
    {
        _plots[plot] = new List<(Scatter Series, double[] Ys)>(4);
        for (int i = 0; i < 4; i++)
        {
            _plots[plot].Add(SetupSeries(plot, colors[i], legend[i]));
        }
        plot.Plot.Legend.IsVisible = true;
        plot.Plot.Legend.Alignment = Alignment.UpperRight;
    }

    private void Render()
    {
        if (_vm is null) return;
        // Works on a copied array, so later changes to the collection do not affect this pass.
        TelemetrySample[] samples = _vm.Samples.ToArray();
        int count = samples.Length;
        // Example: view model limit 600 and 250 samples give visible 250, start 0, pad 350; slots
        // 0 to 349 become NaN and 350 to 599 hold the samples, ending at x = 0.
        int visible = Math.Min(_vm.VisiblePoints, count);
        int start = count - visible;
        int pad = VisiblePoints - visible;

        void R(WpfPlot plot, int idx, Func<TelemetrySample, double> f) => RenderSeries(plot, idx, samples, start, visible, pad, f);
        R(P2, 0, s => UnitService.ToTemp(s.TyreTempLf));
        R(P2, 1, s => UnitService.ToTemp(s.TyreTempRf));
        R(P2, 2, s => UnitService.ToTemp(s.TyreTempLr));
        R(P2, 3, s => UnitService.ToTemp(s.TyreTempRr));
        R(P4, 0, s => PsiToBarOrPsi(s.TyrePressureLf));
        R(P4, 1, s => PsiToBarOrPsi(s.TyrePressureRf));
        R(P4, 2, s => PsiToBarOrPsi(s.TyrePressureLr));
        R(P4, 3, s => PsiToBarOrPsi(s.TyrePressureRr));
        R(P3, 0, s => UnitService.ToTemp(s.BrakeTempLf));
        R(P3, 1, s => UnitService.ToTemp(s.BrakeTempRf));
        R(P3, 2, s => UnitService.ToTemp(s.BrakeTempLr));
        R(P3, 3, s => UnitService.ToTemp(s.BrakeTempRr));
        R(P1, 0, s => UnitService.ToSpeed(s.SpeedKmh));
        R(P5, 0, s => s.Fuel);
        R(P6, 0, s => s.Gas);
        R(P6, 1, s => s.Brake);
        R(P6, 2, s => s.Rpms);

        // 250 visible samples give an X range of -25 to 0 s; Math.Max keeps it at least 0.1 s wide
        // when there are no samples.
        double xStart = Math.Max(1, visible) / 10.0;
        foreach (var plot in _plots.Keys)
        {
            // AutoScale sets Y from the data; X is then overridden to the filled window.
            plot.Plot.Axes.AutoScale();
            plot.Plot.Axes.SetLimitsX(-xStart, 0);
            var lim = plot.Plot.Axes.GetLimits();
            // Falls back to a span of 1.0 for a plot without an entry.
            double min = _minSpan.TryGetValue(plot, out var m) ? m : 1.0;
            // Example: fuel spanning 40.2 to 40.8 (0.6) is under the 2 minimum, so it is centred
            // on 40.5 and shown from 39.5 to 41.5.
            if (lim.Top - lim.Bottom < min)
            {
                double mid = (lim.Top + lim.Bottom) / 2;
                plot.Plot.Axes.SetLimitsY(mid - min / 2, mid + min / 2);
            }
            plot.Plot.Axes.Bottom.Label.Text = Strings.Live_XSeconds;
            plot.Refresh();
        }

        RenderLapTimes();
    }

    private static double PsiToBarOrPsi(double psi)
    {
        // Values above 60 are taken to be kPa and converted to PSI; anything else is already PSI.
        return psi > 60 ? psi * 0.145038 : psi;
    }

    /// <summary>
    /// Fills one series buffer: NaN for the pad slots, then the selector applied to each visible
    /// sample in order.
    /// </summary>
    private void RenderSeries(WpfPlot plot, int seriesIndex, TelemetrySample[] samples, int start, int visible, int pad,
                              Func<TelemetrySample, double> selector)
    {
        double[] ys = _plots[plot][seriesIndex].Ys;
        for (int i = 0; i < pad; i++) ys[i] = double.NaN;
        for (int i = 0; i < visible; i++) ys[pad + i] = selector(samples[start + i]);
    }

    private void RenderLapTimes()
    {
        var laps = _vm!.Laps.ToArray();
        // The bar chart is rebuilt only when the number of laps changes.
        if (laps.Length == _lastLapCount) return;
        _lastLapCount = laps.Length;

        var theme = _services.Theme.Palette;
        // Clearing first is needed because bars and the best line are re-added on every rebuild.
        P7.Plot.Clear();
        if (laps.Length > 0)
        {
            double best = laps.Min(l => l.LapSeconds);
            Bar[] bars = laps.Select((l, i) => new Bar
            {
                Position = i,
                Value = l.LapSeconds,
                FillColor = Math.Abs(l.LapSeconds - best) < 0.001 ? Color.FromHex(theme.BestLapColor) : Color.FromHex(theme.AccentLine),
                LineWidth = 0
            }).ToArray();
            P7.Plot.Add.Bars(bars);
            // Dashed reference line at the best lap time.
            P7.Plot.Add.HorizontalLine(best, 1.5f, Color.FromHex(theme.AccentLine), LinePattern.Dashed);
        }
        P7.Plot.Axes.AutoScale();
        P7.Refresh();
    }

    /// <summary>
    /// Plots in the order StyleAxes first saw them; OnThemeChanged walks this list.
    /// </summary>
    private readonly List<WpfPlot> _plotList = new();
    private readonly Dictionary<WpfPlot, string> _titles = new();

    /// <summary>
    /// Applies the palette and title and disables mouse input; a plot is registered, with its
    /// title, only on its first call.
    /// </summary>
    private void StyleAxes(WpfPlot plot, string title)
    {
        PlotTheme.Apply(plot, _services.Theme.Palette);
        plot.Plot.Title(title);
        plot.UserInputProcessor.Disable();
        if (!_plotList.Contains(plot))
        {
            _plotList.Add(plot);
            _titles[plot] = title;
        }
    }

    private void Widget_Click(object sender, RoutedEventArgs e)
    {
        // The factory builds a fresh view sharing this DataContext, so the widget shows the same
        // history.
        var w = new WidgetWindow(Strings.Live_WidgetTitle, Strings.Live_WidgetName, AppServices.Instance, () => new LiveGraphsView(_services) { DataContext = DataContext });
        w.Show();
    }
}
