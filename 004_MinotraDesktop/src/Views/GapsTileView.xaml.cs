/*
 * Only loads its XAML layout; its creator sets the DataContext.
 */
using System.Windows.Controls;

namespace Minotra.Desktop.Views;

public partial class GapsTileView : UserControl
{
    public GapsTileView() => InitializeComponent();
}
