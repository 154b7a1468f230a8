/*
 * Forwards stint-plan button clicks to StintPlanViewModel. RemoveDriver takes the LineupDriver
 * from the clicked row.
 */
using System.Windows.Controls;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

public partial class StintPlanView : UserControl
{
    public StintPlanView()
    {
        InitializeComponent();
    }

    private StintPlanViewModel? Vm => DataContext as StintPlanViewModel;

    private void AddDriver(object sender, System.Windows.RoutedEventArgs e) => Vm?.AddDriver();
    private void UseFuel(object sender, System.Windows.RoutedEventArgs e) => Vm?.UseFuelStint();
    private void Import(object sender, System.Windows.RoutedEventArgs e) => Vm?.ImportFromSetup();

    private void RemoveDriver(object sender, System.Windows.RoutedEventArgs e)
    {
        // The remove button sits inside a driver row, so its DataContext is that row's
        // LineupDriver; any other item makes the click do nothing.
        if ((sender as System.Windows.FrameworkElement)?.DataContext is LineupDriver d)
            Vm?.RemoveDriver(d);
    }
}
