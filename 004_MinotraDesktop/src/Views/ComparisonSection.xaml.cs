/*
 * Code-behind for the pit comparison table. Pop-out opens a widget window that builds a fresh
 * table sharing this one's data context. Each stop button passes a forced stop count to the
 * strategy planner view model, or null for Auto.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views
{
    /// <summary>
    /// The reusable pit comparison table; it can be popped out into a WidgetWindow.
    /// </summary>
    public partial class ComparisonSection : UserControl
    {
        public ComparisonSection()
        {
            InitializeComponent();
        }

        private void PopOut_Click(object sender, RoutedEventArgs e)
        {
            // The factory reads DataContext when the widget invokes it, so the copy binds to
            // whatever context this table has at that moment.
            var widget = new WidgetWindow(
                "pit-comparison",
                "Pit Comparison Board",
                AppServices.Instance,
                () => new ComparisonSection { DataContext = DataContext });
            widget.Show();
        }

        /// <summary>
        /// Because of the ?. call, every stop button does nothing when the data context is not a
        /// StrategyPlannerViewModel.
        /// </summary>
        private void StopsAuto_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as StrategyPlannerViewModel)?.SetForcedStops(null);
        }

        private void Stops0_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as StrategyPlannerViewModel)?.SetForcedStops(0);
        }

        private void Stops1_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as StrategyPlannerViewModel)?.SetForcedStops(1);
        }

        private void Stops2_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as StrategyPlannerViewModel)?.SetForcedStops(2);
        }

        private void Stops3_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as StrategyPlannerViewModel)?.SetForcedStops(3);
        }

        private void Stops4_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as StrategyPlannerViewModel)?.SetForcedStops(4);
        }
    }
}
