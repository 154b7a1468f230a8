using System.Windows;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Views;

/// <summary>Shows the LAN address of this PC's strategy widget, with its suite token, for another device.</summary>
public partial class RemoteDialog : Window
{
    /// <summary>Fills in <see cref="AppServices.LanUrl"/> for the running server.</summary>
    public RemoteDialog(AppServices services)
    {
        InitializeComponent();
        UrlBox.Text = services.LanUrl();
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(UrlBox.Text);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
