/*
 * Turns an opponent section into display rows ordered by position, each with a gap to the car
 * ahead and a formatted last lap.
 */
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

public static class OpponentRows
{
    /// <summary>The text of an empty cell.</summary>
    public const string Dash = UiText.Dash;

    public static List<DriverRow> Build(OpponentSection opp, float trackLength)
    {
        var all = opp.Entries.Where(x => x.Position > 0).OrderBy(x => x.Position).ToList();
        if (all.Count == 0) return new();

        // Duplicate positions would make ToDictionary throw.
        var byPosition = all.ToDictionary(x => x.Position);
        const float mps = 41.666668f;
        float length = trackLength > 0 ? trackLength : 5891f;
        var rows = new List<DriverRow>(all.Count);
        foreach (var e in all)
        {
            string gap;
            // If there is no car one place ahead, or either track percentage is not positive, the
            // gap shows an ellipsis.
            if (e.Position == 1) gap = "Leader";
            else if (byPosition.TryGetValue(e.Position - 1, out var ahead)
                && e.TrackPositionPercent > 0 && ahead.TrackPositionPercent > 0)
            {
                float frac = (ahead.TrackPositionPercent - e.TrackPositionPercent) / 100f;
                // Wraps across the line: with the car ahead at 10 and this car at 90, frac is -0.8
                // + 1 = 0.2, and 0.2 × 5891 / 41.666668 ≈ 28.3 s.
                if (frac < 0) frac += 1.0f;
                gap = $"+{frac * length / mps:F1} s";
            }
            else gap = "…";

            string last = e.LastLapTime is { } l && l > 0 ? LapStr(l) : "-";
            rows.Add(new DriverRow(e.Position, e.DriverName, gap, last, IsLeader: e.Position == 1, IsPlayer: false));
        }
        return rows;
    }

    public static string LapStr(float seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        // Hours are dropped, so 65.5 seconds gives 1:05.500.
        return $"{t.Minutes}:{t.Seconds:00}.{t.Milliseconds:000}";
    }
}
