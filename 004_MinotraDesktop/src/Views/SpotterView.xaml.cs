/*
 * Keeps the radar control in step with the SpotterViewModel. It subscribes to RadarUpdated on
 * Loaded and unsubscribes on Unloaded. The pop-out builds a WidgetWindow whose factory creates a
 * new SpotterView sharing this view's DataContext.
 */
using System.Linq;
using System.Windows.Controls;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Views;

public partial class SpotterView : UserControl
{
    /// <summary>
    /// Remembers which instance was subscribed, so Unloaded detaches from that one even if
    /// DataContext has changed since.
    /// </summary>
    private ViewModels.SpotterViewModel? _subscribedVm;

    public SpotterView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (DataContext is ViewModels.SpotterViewModel vm)
            {
                vm.RadarUpdated += RefreshRadar;
                _subscribedVm = vm;
            }
        };
        Unloaded += (_, _) =>
        {
            if (_subscribedVm != null)
            {
                _subscribedVm.RadarUpdated -= RefreshRadar;
                _subscribedVm = null;
            }
        };
    }

    private void RefreshRadar()
    {
        // ToList hands the radar a separate list rather than the view model's live collection.
        if (DataContext is ViewModels.SpotterViewModel vm)
            Radar.SetBlips(vm.RadarBlips.ToList());
    }

    private void PopOut(object sender, System.Windows.RoutedEventArgs e)
    {
        var w = new WidgetWindow(
            Kiwi.jsqeMCJQfI8cURazU6sMw(),
            Kiwi.oorwBMmz8ecFIlYQePPtC(),
            AppServices.Instance,
            () => new SpotterView { DataContext = DataContext });
        w.Show();
    }
}
