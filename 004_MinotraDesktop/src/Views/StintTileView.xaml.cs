/*
 * Code-behind for the stint tile; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Minotra.Desktop.Views;

public partial class StintTileView : UserControl
{
    public StintTileView()
    {
        InitializeComponent();
    }
}
