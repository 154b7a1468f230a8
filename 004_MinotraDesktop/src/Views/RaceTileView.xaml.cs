using System.Windows.Controls;

namespace Minotra.Desktop.Views;

/// <summary>Race tile of the driver monitor.</summary>
public partial class RaceTileView : UserControl
{
    /// <summary>Only loads the XAML; DriverMonitorView sets the shared monitor as its DataContext.</summary>
    public RaceTileView() => InitializeComponent();
}
