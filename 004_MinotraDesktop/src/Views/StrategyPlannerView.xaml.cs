/*
 * Opens the strategy planner, or its comparison or plan section alone, in a WidgetWindow. Each
 * pop-out receives two Kiwi strings, the shared AppServices instance and a factory that builds a
 * new control with this view's DataContext, so the popped-out copy shows the same view model while
 * this view stays in place.
 */
using System.Windows.Controls;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Views;

public partial class StrategyPlannerView : UserControl
{
    public StrategyPlannerView()
    {
        InitializeComponent();
    }

    private void PopOut(object sender, System.Windows.RoutedEventArgs e)
    {
        var w = new WidgetWindow(
            Kiwi.gzv6m09R8p041TiC8ZyGq(),
            Kiwi.dQNFOkszJz9Y9KrEhcA9D(),
            AppServices.Instance,
            () => new StrategyPlannerView { DataContext = DataContext });
        w.Show();
    }

    /// <summary>
    /// These two section pop-outs are public, unlike PopOut, so other code can open them.
    /// </summary>
    public void PopOutComparison()
    {
        var w = new WidgetWindow(
            Kiwi.Gfj27VJtln4OProDN6zRx(),
            Kiwi.EZ7iT8zM2wfjDJpVtiD9f(),
            AppServices.Instance,
            () => new ComparisonSection { DataContext = DataContext });
        w.Show();
    }

    public void PopOutPlan()
    {
        var w = new WidgetWindow(
            Kiwi.OnhasKUnUSjTjiaq5_TC_(),
            Kiwi.dDlYNLyUIpFyp92DUQsqN(),
            AppServices.Instance,
            () => new PlanSection { DataContext = DataContext });
        w.Show();
    }
}
