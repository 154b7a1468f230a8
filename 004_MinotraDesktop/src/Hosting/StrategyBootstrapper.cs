using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Telemetry.Core;

namespace Minotra.Desktop.Hosting;

/// <summary>
/// Builds, starts and stops the app's services for <see cref="App"/>: the one place that sets
/// <see cref="AppServices.Instance"/>.
/// </summary>
public static class StrategyBootstrapper
{
    /// <summary>
    /// Builds the services and makes them <see cref="AppServices.Instance"/>; the log level saved
    /// from the diagnostics window applies from the start.
    /// </summary>
    public static AppServices CreateServices()
    {
        var services = new AppServices();
        AppServices.Instance = services;
        AppLog.ApplyLevel(services.Settings.LogLevel);
        return services;
    }

    /// <summary>Applies the theme saved in the settings.</summary>
    public static void ApplyTheme(AppServices services) => services.Theme.Apply(services.Settings.ThemeName);

    /// <summary>
    /// Starts the hub and the embedded server. The app does not wait for this, so a failure is
    /// logged and not thrown.
    /// </summary>
    public static async Task StartServicesAsync(AppServices services)
    {
        try
        {
            await services.StartAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Services failed to start: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes a settings save still waiting in <see cref="SettingsSaveDebouncer"/>, disposes the
    /// view model, then the services within <paramref name="timeout"/>, and clears
    /// <see cref="AppServices.Instance"/>. Either may be null when the start stopped early.
    /// </summary>
    public static void Shutdown(MainViewModel? vm, AppServices? services, TimeSpan timeout)
    {
        SettingsSaveDebouncer.Flush();
        vm?.Dispose();
        if (services is not null && !Task.Run(services.Dispose).Wait(timeout))
            AppLog.Warn($"Services did not stop within {timeout.TotalSeconds:0} s.");
        AppServices.Instance = null;
    }
}
