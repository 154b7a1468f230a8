using System.Text.Json;

namespace Talredex.Telemetry;

/// <summary>
/// The settings file the suite's apps share on this PC (JSON under the user's application data).
/// The apps read it at start and follow its changes.
/// </summary>
public static class SuiteSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talredex", "suite-settings.json");

    /// <summary>The theme names a suite file may hold.</summary>
    public static readonly string[] Themes = ["WorkshopDark", "SuiteSlate", "SuitePaper", "SuiteLake", "SuiteSage",
        "SuiteSlateGreen", "SuiteSlateViolet", "SuiteSlateAmber", "SuiteLight", "SuiteDark"];

    /// <summary>The file's values; empty (all null) when the file is missing or unreadable.</summary>
    public static SuiteSettingsData Load(string? path = null) => TryRead(path ?? DefaultPath) ?? new();

    /// <summary>
    /// Calls <paramref name="onChange"/> with the new values each time the file is written, from a
    /// thread-pool thread. A write that can't be read yet is skipped. Dispose to stop.
    /// </summary>
    public static IDisposable Watch(Action<SuiteSettingsData> onChange, string? path = null)
    {
        string full = Path.GetFullPath(path ?? DefaultPath);
        string dir = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(dir);
        var watcher = new FileSystemWatcher(dir, Path.GetFileName(full))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
        };
        void Changed(object sender, FileSystemEventArgs e)
        {
            if (TryRead(full) is { } data) onChange(data);
        }
        watcher.Changed += Changed;
        watcher.Created += Changed;
        watcher.Renamed += Changed;
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    private static SuiteSettingsData? TryRead(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SuiteSettingsData>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
