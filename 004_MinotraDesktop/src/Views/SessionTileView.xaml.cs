using System.Windows.Controls;

namespace Minotra.Desktop.Views;

/// <summary>Session tile of the driver monitor.</summary>
public partial class SessionTileView : UserControl
{
    /// <summary>Only loads the XAML; DriverMonitorView sets the shared monitor as its DataContext.</summary>
    public SessionTileView() => InitializeComponent();
}
