/*
 * Routes the pit wall's mute and replan buttons to PitWallViewModel; each handler does nothing
 * when DataContext is not one.
 */
using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

public partial class PitWallView : UserControl
{
    public PitWallView()
    {
        InitializeComponent();
    }

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as PitWallViewModel)?.ToggleMute();
    }

    private void AcceptReplan_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as PitWallViewModel)?.AcceptReplan();
    }

    private void DeclineReplan_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as PitWallViewModel)?.DeclineReplan();
    }
}
