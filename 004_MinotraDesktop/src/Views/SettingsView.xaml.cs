/*
 * Code-behind for the settings panel that passes button clicks to the SettingsViewModel in
 * DataContext; if DataContext holds anything else, the null-conditional calls and type checks turn
 * each click into a no-op. When the strategy host context reports hosting, the quit button caption
 * and the session hint are swapped for Kiwi strings. Handlers for buttons inside list rows take
 * the row item from the clicked element's own DataContext, not from the view's.
 */
using System.Windows.Controls;
using Minotra.Desktop.Hosting;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // This runs after InitializeComponent because QuitButton and SessionHint exist only once
        // the XAML has loaded.
        if (StrategyHostContext.IsHosted)
        {
            QuitButton.Content = Kiwi.Id4stS0_4nEfx6VfTkHud2B();
            SessionHint.Text = Kiwi.EnJ9o7aRFAzokG3iYnR4L();
        }
    }

    private void SavePort(object sender, System.Windows.RoutedEventArgs e) => (DataContext as SettingsViewModel)?.SavePort();
    private void Reset(object sender, System.Windows.RoutedEventArgs e) => (DataContext as SettingsViewModel)?.ResetLayouts();
    private void Bundle(object sender, System.Windows.RoutedEventArgs e) => (DataContext as SettingsViewModel)?.CreateDiagnosticsBundle();
    private void Refresh(object sender, System.Windows.RoutedEventArgs e) => (DataContext as SettingsViewModel)?.RefreshDiagnostics();
    /// <summary>
    /// Quit goes straight to the host context and does not need a view model.
    /// </summary>
    private void Quit(object sender, System.Windows.RoutedEventArgs e) => StrategyHostContext.Quit();

    private void PopOut(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        // The diagnostics window gets vm.Settings and is owned by the window that contains this
        // view. Show opens it without blocking, so the settings panel stays usable.
        new DiagnosticsWindow(vm.Settings)
        {
            Owner = System.Windows.Window.GetWindow(this)
        }.Show();
    }
    private void OpenFolder(object sender, System.Windows.RoutedEventArgs e) => (DataContext as SettingsViewModel)?.OpenVoiceFolder();

    private SettingsViewModel? Vm => DataContext as SettingsViewModel;

    /// <summary>
    /// A button in an item template inherits that item as its DataContext, so the row comes from
    /// the sender. A sender that is not a FrameworkElement, or that carries another item type,
    /// yields null, and the callers then do nothing.
    /// </summary>
    private static VoiceRecordingRow? RowOf(object sender) =>
        (sender as System.Windows.FrameworkElement)?.DataContext as VoiceRecordingRow;

    private void RecordClip(object sender, System.Windows.RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) Vm?.ToggleRecord(row);
    }

    private void PlayClip(object sender, System.Windows.RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) Vm?.PlayClip(row);
    }

    private void PreviewClip(object sender, System.Windows.RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) Vm?.PreviewClip(row);
    }

    private void OpenTerms(object sender, System.Windows.RoutedEventArgs e) => Vm?.OpenPocketTerms();

    private void CopyHfLogin(object sender, System.Windows.RoutedEventArgs e) => Vm?.CopyHfLoginCommand();

    private void RefreshHf(object sender, System.Windows.RoutedEventArgs e) => Vm?.RefreshHfStatus();

    private void PreviewVoice(object sender, System.Windows.RoutedEventArgs e) => (DataContext as SettingsViewModel)?.PreviewVoice();

    /// <summary>
    /// The view model and the RadioRoleRow must both be present before a role preview starts.
    /// </summary>
    private void PreviewRole(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        if ((sender as System.Windows.FrameworkElement)?.DataContext is RadioRoleRow row)
            vm.PreviewRole(row);
    }

    /// <summary>
    /// The handler is async void so the UI thread is released while the LLM test is awaited.
    /// </summary>
    private async void TestLlm(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            await vm.TestLlmAsync();
    }
}
