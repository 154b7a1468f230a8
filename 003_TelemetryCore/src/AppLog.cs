namespace Telemetry.Core;

/// <summary>
/// The app's log. Each line goes to <c>AppPaths.LogsDir/minotra.log</c> as
/// <c>[HH:mm:ss]¦LEVEL¦message</c> and is raised through <see cref="Logged"/>.
/// </summary>
public static class AppLog
{
    /// <summary>Size at which minotra.log is rotated.</summary>
    public const long MaxBytes = 1_000_000;

    private static readonly object _lock = new();
    private static int _minLevel;

    /// <summary>The levels a user can pick, lowest first; each shows itself and those after it.</summary>
    public static IReadOnlyList<string> Levels { get; } = ["Information", "Warning", "Error"];

    /// <summary>Raised with (local time, level, message) for every line written.</summary>
    public static event Action<DateTime, string, string>? Logged;

    /// <summary>Full path of the log file.</summary>
    public static string FilePath => Path.Combine(AppPaths.LogsDir, "minotra.log");

    public static void Info(string message) => Write(0, "INFO", message);
    public static void Warn(string message) => Write(1, "WARN", message);
    public static void Error(string message) => Write(2, "ERROR", message);

    /// <summary>Start, exit and other landmarks: written whatever the level.</summary>
    public static void Milestone(string message) => Write(int.MaxValue, "MILESTONE", message);

    /// <summary>Sets the lowest level written; a name not in <see cref="Levels"/> is ignored.</summary>
    public static void ApplyLevel(string level)
    {
        int i = Levels.ToList().IndexOf(level);
        if (i >= 0) _minLevel = i;
    }

    private static void Write(int rank, string level, string message)
    {
        if (rank < _minLevel) return;
        var now = DateTime.Now;
        lock (_lock)
        {
            // Logging never throws into the caller: a locked or read-only file only loses the line.
            try
            {
                Directory.CreateDirectory(AppPaths.LogsDir);
                File.AppendAllText(FilePath, $"[{now:HH:mm:ss}]¦{level}¦{message}{Environment.NewLine}");
                LogRotation.RotateIfNeeded(FilePath, MaxBytes);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        Logged?.Invoke(now, level, message);
    }
}
