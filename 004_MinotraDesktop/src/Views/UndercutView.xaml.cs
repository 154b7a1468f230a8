/*
 * Draws the undercut curve from the view model as one bar per lap, with bar height set to the
 * gain. Bars with a gain of zero or more take the safe-outcome colour, and the rest take the risk
 * colour. A zero line and a dashed vertical line at the rival's stop lap are added, and the axes
 * are auto-scaled. Input handling and the redraw triggers are the same as in the tyre chart: the
 * Redraw event, a data-context change and a theme change.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using ScottPlot;

namespace Minotra.Desktop.Views;

/// <summary>The undercut curve: a bar per stop lap, coloured by whether
/// pitting then gains or loses versus the rival. The dashed line is where
/// the rival stops.</summary>
public partial class UndercutView : UserControl
{
    public UndercutView()
    {
        InitializeComponent();
        WpfPlot.UserInputProcessor.Disable();
        DataContextChanged += OnDataContextChanged;
        var theme = AppServices.Instance?.Theme;
        if (theme != null) theme.ThemeChanged += _ => Redraw();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooks the old model so a replaced view model no longer repaints this chart.
        if (e.OldValue is UndercutViewModel old) old.Redraw -= Redraw;
        if (e.NewValue is UndercutViewModel vm)
        {
            vm.Redraw += Redraw;
            Redraw();
        }
    }

    private void Redraw()
    {
        if (DataContext is not UndercutViewModel vm) return;
        var pal = AppServices.Instance?.Theme.Palette ?? PlotPalette.Dark;

        var plot = WpfPlot.Plot;
        plot.Clear();
        PlotTheme.Apply(WpfPlot, pal);

        // These colours come from Strings hex values, not from the palette, so they stay the same
        // across themes.
        var gain = Color.FromHex(Strings.OutcomeSafe);
        var loss = Color.FromHex(Strings.OutcomeRisk);
        var bars = vm.Curve
            .Select(p => new Bar
            {
                Position = p.Lap,
                Value = p.Gain,
                FillColor = p.Gain >= 0 ? gain : loss,
                LineWidth = 0,
            })
            .ToArray();
        // With an empty curve no bars are added, and the chart shows only the two reference lines.
        if (bars.Length > 0) plot.Add.Bars(bars);

        var zero = plot.Add.HorizontalLine(0);
        zero.LineWidth = 1;
        zero.Color = Color.FromHex(pal.WarnLine);
        // The rival's stop value is placed on the same horizontal axis as the bar positions.
        var rival = plot.Add.VerticalLine(vm.RivalStopsIn);
        rival.LineWidth = 1.5f;
        rival.Color = Color.FromHex(pal.AccentLine);
        rival.LinePattern = LinePattern.Dashed;

        plot.Axes.Bottom.Label.Text = Strings.StopsInLaps;
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic
            { IntegerTicksOnly = true };
        plot.Axes.Left.Label.Text = Strings.GainVsRival;
        // Auto-scaling fits the bars and both lines on each redraw, in place of the fixed limits
        // the tyre chart uses.
        plot.Axes.AutoScale();
        WpfPlot.Refresh();
    }
}
