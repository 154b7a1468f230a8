namespace Telemetry.Core;

/// <summary>Where the app keeps its data: settings, logs, fixtures and the other run-time files.</summary>
public static class AppPaths
{
    /// <summary>The one data root: <c>%LOCALAPPDATA%/MINOTRA</c>.</summary>
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MINOTRA");

    /// <summary>The logs folder under <see cref="Root"/>.</summary>
    public static string LogsDir { get; } = Path.Combine(Root, "logs");
}
