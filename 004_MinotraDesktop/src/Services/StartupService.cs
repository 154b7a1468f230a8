using Minotra.Desktop.Hosting;
using Microsoft.Win32;
using Telemetry.Core;

namespace Minotra.Desktop.Services;

/// <summary>
/// Manages HKCU Software\Microsoft\Windows\CurrentVersion\Run\DefinitiveSimRacingStrategy on this machine's
/// profile (no admin required).
/// </summary>
public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DefinitiveSimRacingStrategy";

    /// <summary>
    /// A missing or empty value, or any failure reading the registry, is reported as disabled.
    /// </summary>
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string cmd && cmd.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Write the HKCU Run value, or remove it when disabled.
    /// The process path is quoted.
    /// Returns whether the registry call succeeded.
    /// </summary>
    public static bool SetEnabled(bool enabled)
    {
        // A hosted instance never writes the Run key and reports failure.
        if (StrategyHostContext.IsHosted)
        {
            AppLog.Warn("startup registration skipped for hosted desktop instance");
            return false;
        }

        try
        {
            // CreateSubKey also creates the Run key if it is absent. The quotes keep a path
            // containing spaces as one command. Disabling succeeds even when the value is missing.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
                key.SetValue(ValueName, "\"" + Environment.ProcessPath + "\"");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception e)
        {
            AppLog.Error("startup registration failed: " + e.Message);
            return false;
        }
    }
}
