/*
 * Timings panel code-behind. Its pop-out opens a WidgetWindow whose factory builds a new
 * TimingsView sharing this view's DataContext.
 */
using System.Windows.Controls;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Views;

public partial class TimingsView : UserControl
{
    public TimingsView()
    {
        InitializeComponent();
    }

    private void PopOut(object sender, System.Windows.RoutedEventArgs e)
    {
        var w = new WidgetWindow(
            Kiwi.BUcg6iPTcGD17yNRbWYBG(),
            Kiwi.u7Lm9JoA_vUJveYt1ntvx(),
            AppServices.Instance,
            () => new TimingsView { DataContext = DataContext });
        w.Show();
    }
}
