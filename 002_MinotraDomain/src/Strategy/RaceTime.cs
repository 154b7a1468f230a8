using System.Globalization;

namespace Minotra.Domain.Strategy;

/// <summary>Race times in display form.</summary>
public static class RaceTime
{
    /// <summary>A race-clock time: "1:02:05" from an hour on, "42:07" below.</summary>
    public static string Wall(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>A signed difference in seconds with one decimal, e.g. "+12.3s".</summary>
    public static string Delta(double seconds) =>
        (seconds < 0 ? "-" : "+") + Math.Abs(seconds).ToString("0.0", CultureInfo.InvariantCulture) + "s";
}
