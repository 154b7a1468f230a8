using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

/// <summary>The Race Setup page: catalogue or telemetry figures in, stints and race time out.</summary>
public partial class RaceSetupView : UserControl
{
    public RaceSetupView()
    {
        InitializeComponent();
    }

    private RaceSetupViewModel? Vm => DataContext as RaceSetupViewModel;

    private void Calculate(object sender, RoutedEventArgs e) => Vm?.Calculate();

    private void UseSession(object sender, RoutedEventArgs e) => Vm?.UseCurrentSession();
}
