namespace Minotra.Desktop.Services;

/// <summary>
/// Coalesces rapid settings edits (slider drags, typing) into a single
/// <see cref="SettingsStore.Save"/> after things settle. Flush() forces the
/// pending write before the app exits so nothing is lost.
/// </summary>
public static class SettingsSaveDebouncer
{
    private static System.Windows.Threading.DispatcherTimer? _timer;

    public static void RequestSave()
    {
        if (_timer is null)
        {
            _timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            _timer.Tick += (_, __) =>
            {
                _timer?.Stop();
                // Clearing the field lets the next request build a fresh timer and tells Flush
                // nothing is pending.
                _timer = null;
                AppServices.Instance?.Settings.Save();
            };
        }
        // Each request restarts the 400 ms wait, so a continuous stream of edits keeps postponing
        // the save.
        _timer.Stop();
        _timer.Start();
    }

    public static void Flush()
    {
        // With no pending request, Flush writes nothing.
        if (_timer is null) return;
        _timer.Stop();
        _timer = null;
        AppServices.Instance?.Settings.Save();
    }
}
