/*
 * Simulator panel code-behind; the pull-live button calls PullLive when the DataContext is a
 * SimulatorViewModel.
 */
using System.Windows.Controls;

namespace Minotra.Desktop.Views;

public partial class SimulatorView : UserControl
{
    public SimulatorView()
    {
        InitializeComponent();
    }

    private void PullLive(object sender, System.Windows.RoutedEventArgs e)
        => (DataContext as ViewModels.SimulatorViewModel)?.PullLive();
}
