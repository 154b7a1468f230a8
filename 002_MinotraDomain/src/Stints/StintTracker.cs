namespace Minotra.Domain.Stints;

/// <summary>A frame-driven update carrying the in-progress stint and the closed history.</summary>
public sealed record StintUpdate(Stint Current, IReadOnlyList<Stint> History);

/// <summary>
/// Tracks the player's stints: starts a new stint after a pit stop, accumulates laps/fuel/lap times,
/// and closes the current stint into the history. Pure; feed it per-frame telemetry.
/// </summary>
public sealed class StintTracker
{
    private readonly List<Stint> history = new();
    /// <summary>
    /// Stint numbering starts at 1; this stint is open before any telemetry arrives.
    /// </summary>
    private Stint current = new(1, 0, 0, 0, 0f, 0f, 0f, 0, true, false);
    private int lastLapCount;
    private int stintFuelBaseline;
    /// <summary>
    /// -1 means no positive fuel reading yet, so burn is not accumulated until one arrives.
    /// </summary>
    private float initialFuel = -1;
    private bool wasPitLane;

    public bool Enabled { get; set; } = true;

    /// <summary>Closed stints in order (the current, in-progress stint is in <see cref="OnFrame"/>'s Current).</summary>
    public IReadOnlyList<Stint> History => history;

    public StintUpdate OnFrame(int completedLaps, float fuel, bool inPitLane, int lastLapTimeMs)
    {
        // Disabled frames update nothing, including the lap count and pit flag seen.
        if (!Enabled) return new StintUpdate(current, history);
        var laps = Math.Max(0, completedLaps);

        // A new lap completed => count it and its time.
        if (laps > lastLapCount)
        {
            // A lap with a non-positive time still counts, but leaves best and average untouched.
            var secs = lastLapTimeMs > 0 ? lastLapTimeMs / 1000f : 0f;
            var c = current;
            if (secs > 0f)
            {
                // Running mean over timed laps, e.g. avg 90 over 2 laps plus 93 gives (180 + 93) /
                // 3 = 91.
                var avg = c.LapTimeCount > 0 ? (c.AvgLapSeconds * c.LapTimeCount + secs) / (c.LapTimeCount + 1) : secs;
                c = c with
                {
                    Laps = c.Laps + 1,
                    LapTimeCount = c.LapTimeCount + 1,
                    AvgLapSeconds = avg,
                    BestLapSeconds = c.BestLapSeconds == 0f || secs < c.BestLapSeconds ? secs : c.BestLapSeconds
                };
            }
            else
            {
                // Laps rises by one per frame, however far the completed count jumps.
                c = c with { Laps = c.Laps + 1 };
            }

            current = c;
            stintFuelBaseline = (int)fuel; // refresh baseline while rolling
        }

        // Entering the pit lane => close the stint, open a new refuel stint.
        if (inPitLane && !wasPitLane)
        {
            current = current with { FuelEnd = (int)fuel, HadPitStop = true };
            Close();
            // Numbered from the recorded history, so a stint dropped by Close does not use up a
            // number.
            current = new Stint(history.Count + 1, 0, (int)fuel, (int)fuel, 0f, 0f, 0f, 0, true, false);
        }
        // Leaving the pit lane => fresh tank baseline.
        else if (!inPitLane && wasPitLane)
        {
            current = current with { FuelStart = (int)fuel };
            stintFuelBaseline = (int)fuel;
        }

        // Pit entry and exit are edges, so the previous frame's flag must be kept.
        wasPitLane = inPitLane;

        // Accumulate off-track burn while driving (between pit visits).
        if (initialFuel > 0 && fuel > 0f && fuel < initialFuel && !inPitLane)
            current = current with { FuelUsed = current.FuelUsed + (initialFuel - fuel), FuelEnd = (int)fuel };

        // Holds the last positive reading, so the next frame's burn is measured from
        // it, e.g. 50 then 49.6 adds 0.4.
        if (fuel > 0f)
            initialFuel = fuel;

        lastLapCount = laps;
        return new StintUpdate(current, history);
    }

    public void Reset()
    {
        history.Clear();
        current = new Stint(1, 0, 0, 0, 0f, 0f, 0f, 0, true, false);
        lastLapCount = 0;
        initialFuel = -1;
        wasPitLane = false;
    }

    /// <summary>
    /// Stints with no laps and no burn are not recorded.
    /// </summary>
    private void Close()
    {
        if (current.Laps > 0 || current.FuelUsed > 0f)
            history.Add(current);
    }
}
