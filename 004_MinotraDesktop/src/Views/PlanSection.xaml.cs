using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

/// <summary>
/// The Strategy Planner's plan: the Race Setup plan it drives against, and how the running stint
/// compares with it. It can be popped out on its own (StrategyPlannerView.PopOutPlan).
/// </summary>
public partial class PlanSection : UserControl
{
    public PlanSection()
    {
        InitializeComponent();
    }

    /// <summary>Plans again from the live session; does nothing unless DataContext is the planner.</summary>
    private void PlanFromSession(object sender, RoutedEventArgs e)
        => (DataContext as StrategyPlannerViewModel)?.RefreshPlanFromSession();
}
