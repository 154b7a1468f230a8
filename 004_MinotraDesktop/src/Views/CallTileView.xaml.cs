/*
 * Code-behind for the call tile control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Minotra.Desktop.Views
{
    public partial class CallTileView : UserControl
    {
        public CallTileView()
        {
            InitializeComponent();
        }
    }
}
