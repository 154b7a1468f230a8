using System.Windows;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Hosting;

/// <summary>
/// What the app knows of a suite host around it: whether there is one, how to quit, and the
/// licence-changed signal.
/// </summary>
public static class StrategyHostContext
{
    /// <summary>True when the services run on a host's telemetry hub rather than their own.</summary>
    public static bool IsHosted => AppServices.Instance?.Hub.IsHostManaged ?? false;

    /// <summary>Raised after the licence window closes, so a host can re-read the licence.</summary>
    public static Action? LicenceChanged { get; set; }

    /// <summary>Quits the app for real, past close-to-tray.</summary>
    public static void Quit()
    {
        App.QuitRequested = true;
        Application.Current.Shutdown();
    }
}
