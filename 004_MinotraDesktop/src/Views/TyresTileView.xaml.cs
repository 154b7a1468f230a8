/*
 * Code-behind for the tyre tile control; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Minotra.Desktop.Views;

/// <summary>Tyre tile.</summary>
public partial class TyresTileView : UserControl
{
    public TyresTileView() => InitializeComponent();
}
