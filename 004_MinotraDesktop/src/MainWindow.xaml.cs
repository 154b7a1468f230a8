/*
 * Runs the main window's update flow and key handling: key presses go to the strategy shell view,
 * and after loading the window checks for an update after eight seconds and then every six hours
 * while it stays loaded. A non-null result is kept in _pending and shown in a banner. Update Now
 * downloads it with percent progress in the banner text, then shuts the app down; on failure it
 * shows the error and allows a retry.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Minotra.Desktop.Services;
using Minotra.Desktop.Views;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop
{
    public partial class MainWindow : Window
    {
        private AppUpdate? _pending;

        public MainWindow()
        {
            InitializeComponent();
            KeyDown += (_, e) => StrategyShellView.Dispatch(DataContext as MainViewModel, e);
            Loaded += async (_, __) => await PollForUpdatesAsync();
        }

        private async Task PollForUpdatesAsync()
        {
            // Give the app a moment to fully start before contacting the update server.
            await Task.Delay(TimeSpan.FromSeconds(8));
            while (IsLoaded)
            {
                var info = await UpdateService.CheckAsync();
                // A visible banner is never replaced, so a newer result waits until the banner is
                // dismissed and the next poll runs.
                if (info is not null && UpdateBanner.Visibility != Visibility.Visible)
                {
                    _pending = info;
                    UpdateBannerText.Text =
                        $"A new version is available - v{info.Version.ToString(3)} (you have v{UpdateService.CurrentVersion.ToString(3)}).";
                    UpdateBanner.Visibility = Visibility.Visible;
                }

                await Task.Delay(TimeSpan.FromHours(6));
            }
        }

        private async void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            // The local copy keeps the progress text tied to this update even if a later poll
            // overwrites _pending.
            var pending = _pending;
            if (pending is null) return;
            UpdateNowButton.IsEnabled = false;
            var progress = new Progress<int>(percent => UpdateBannerText.Text =
                $"Downloading MINOTRA v{pending.Version.ToString(3)}... {percent}%");
            try
            {
                await UpdateService.DownloadAndRunAsync(pending, progress);
                App.QuitRequested = true;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                UpdateBannerText.Text = "Update failed: " + ex.Message;
                UpdateNowButton.IsEnabled = true;
            }
        }

        private void DismissUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
        }
    }
}
