namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// One driver move from a <see cref="DriverRotation"/>: the lap the plan
/// wants the current stint to end on, the driver for the next one, and
/// whether that hand-off is forced by the drive-time limit rather than chosen.
/// </summary>
public sealed record DriverSwap(int Lap, string NextDriver, bool Limit);

/// <summary>
/// Maps the <see cref="DriverRotation"/> output — seconds of race
/// clock — onto a lap-based driver swap.
/// </summary>
public static class DriverSwapPlanner
{
    public static DriverSwap? Next(
        DriverRotation rotation,
        double elapsedSeconds,
        string currentDriver,
        double drivenSeconds,
        int currentLap,
        float lapSeconds)
    {
        // A lap time of zero or less would make the lap count below meaningless, and a plan with
        // one stint has no hand-off.
        if (lapSeconds <= 0f || elapsedSeconds < 0 || rotation.Stints.Count < 2)
        {
            return null;
        }

        if (rotation.Stints.Select(s => s.Driver).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
        {
            return null; // one driver drives it all — nothing to hand over
        }

        // Where the clock falls in the plan; outside it there is nothing to plan from.
        var now = rotation.Stints.FirstOrDefault(
            s => elapsedSeconds >= s.StartSeconds && elapsedSeconds < s.EndSeconds);
        if (now is null)
        {
            return null;
        }

        // An empty current driver falls back to whoever the plan has in this stint.
        var driver = currentDriver.Length > 0 ? currentDriver : now.Driver;

        // Later stints by the same driver are skipped, so the swap goes to the first different
        // driver after this stint.
        var next = rotation.Stints.FirstOrDefault(
            s => s.StartSeconds >= now.EndSeconds
                 && !string.Equals(s.Driver, driver, StringComparison.OrdinalIgnoreCase));
        var swapSeconds = next?.StartSeconds ?? double.MaxValue;
        var nextDriver = next?.Driver ?? "";

        // The limit wins when it comes first — that hand-off is the one the
        // rules force, and it may repeat a driver already out.
        var target = rotation.Totals.FirstOrDefault(t => string.Equals(t.Name, driver, StringComparison.OrdinalIgnoreCase));
        var limit = false;
        if (target is { MaxSeconds: > 0 })
        {
            // Time left is clamped at zero, so a driver already past the limit is due a swap now.
            // For example, at 3600 s with 5400 of 7200 s driven, the limit falls at 5400 s.
            var limitSeconds = elapsedSeconds + Math.Max(0, target.MaxSeconds - drivenSeconds);
            if (limitSeconds < swapSeconds)
            {
                swapSeconds = limitSeconds;
                limit = true;
                if (nextDriver.Length == 0)
                {
                    // With no planned driver left, the first other name in the totals takes over.
                    nextDriver = rotation.Totals.FirstOrDefault(
                        t => !string.Equals(t.Name, driver, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
                }
            }
        }

        if (swapSeconds == double.MaxValue || nextDriver.Length == 0)
        {
            return null;
        }

        // Floor, and at least one lap ahead.
        var lap = currentLap + Math.Max(1, (int)Math.Floor((swapSeconds - elapsedSeconds) / lapSeconds));
        return new DriverSwap(lap, nextDriver, limit);
    }
}
