/*
 * Handles keyboard page switching and tile clicks for the main shell. Every KeyDown goes to
 * Dispatch, which is internal static so other code can reuse it with its own MainViewModel.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

public partial class StrategyShellView : UserControl
{
    public StrategyShellView()
    {
        InitializeComponent();
        KeyDown += Shell_KeyDown;
    }

    internal static void Dispatch(MainViewModel? vm, KeyEventArgs e)
    {
        // Events already handled elsewhere, or a missing view model, are left untouched.
        if (e.Handled || vm is null)
            return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key >= Key.D1 && e.Key <= Key.D9)
        {
            // This relies on D1 to D9 being consecutive Key values: Ctrl+3 gives 3 - 1 = 2, which
            // selects the third page. A digit beyond the page count leaves the event unhandled.
            var i = e.Key - Key.D1;
            if (i < vm.Pages.Count)
            {
                vm.SelectedPage = vm.Pages[i];
                e.Handled = true;
            }
        }
    }

    private void Shell_KeyDown(object sender, KeyEventArgs e) =>
        Dispatch(DataContext as MainViewModel, e);

    private void LicenceTile_MouseDown(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            Minotra.Desktop.Services.LicenceUi.Show(System.Windows.Window.GetWindow(this), vm);
    }

    private void ConnectionTile_MouseDown(object sender, System.Windows.RoutedEventArgs e)
    {
        // Under the strategy host the game selector does not open; the click is only logged.
        if (Hosting.StrategyHostContext.IsHosted)
        {
            Telemetry.Core.AppLog.Info(Kiwi.U3ngnO49ygudo3wS5rwon());
            return;
        }

        if (DataContext is not MainViewModel vm) return;
        // ShowDialog blocks until the selector closes, with the shell's window as owner.
        new GameSelectorWindow(vm) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
    }
}
