/*
 * Lets the user pick a game from MainViewModel.Games: choosing one writes its Id to SelectedGame
 * and closes the dialog with a true result, while cancelling closes it with false.
 */
using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

public partial class GameSelectorWindow : Window
{
    private readonly MainViewModel _main;

    public GameSelectorWindow(MainViewModel main)
    {
        InitializeComponent();
        _main = main;
        GameList.ItemsSource = main.Games;
    }

    private void SelectGame(object sender, RoutedEventArgs e)
    {
        // Clicks on buttons whose Tag is not a GameOption are ignored.
        if (sender is Button button && button.Tag is GameOption game)
        {
            _main.SelectedGame = game.Id;
            DialogResult = true;
        }
    }

    private void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
