/*
 * Code-behind for a XAML user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace Minotra.Desktop.Controls;

public partial class ConnectionBanner : UserControl
{
    public ConnectionBanner()
    {
        InitializeComponent();
    }
}
