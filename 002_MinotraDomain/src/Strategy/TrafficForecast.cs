namespace Minotra.Domain.Strategy;

/// <summary>One rival that will meet the player on track within the forecast horizon.</summary>
/// <param name="CatchesYou">True: they come up from behind and pass; false: you catch and pass them.</param>
/// <param name="InLaps">Player laps from now until the meeting.</param>
/// <param name="AtPercent">Lap position where it happens.</param>
/// <param name="Lapping">Same class, but more than half a lap apart on race distance.</param>
public sealed record TrafficEvent(CarTiming Car, bool CatchesYou, double InLaps, double AtPercent,
    bool Lapping = false);

/// <summary>
/// Where the field meets you on track. Paces come from LastLapTime, falling back to
/// BestLapTime for cars whose last lap isn't representative.
/// </summary>
public static class TrafficForecast
{
    /// <summary>A last lap must not be more than this factor over the car's best lap to count as
    /// representative pace.</summary>
    const double TimedInLap = 1.07;

    public static List<TrafficEvent> Forecast(IReadOnlyList<CarTiming> cars,
        double horizonLaps = 5, int max = 8, bool isRace = true)
    {
        var me = cars.FirstOrDefault(c => c.IsPlayer);
        var laps = new List<TrafficEvent>();
        // Without the player's position or pace there is nothing to measure against, so the list
        // is empty.
        if (me is null || me.InPit || PaceSeconds(me) is not { } myPace || me.TrackPercent <= 0)
            return laps;

        var myPos = me.TrackPercent / 100.0;
        var myTotal = me.Laps + myPos;
        foreach (var c in cars)
        {
            if (c.IsPlayer || c.InPit || c.TrackPercent <= 0) continue;
            if (PaceSeconds(c) is not { } pace) continue;

            // A rival counts if he's in another class or more than half a lap off us on race
            // distance.
            var classApart = !string.IsNullOrEmpty(c.ClassName) && !string.IsNullOrEmpty(me.ClassName)
                ? c.ClassName != me.ClassName
                : !string.IsNullOrEmpty(c.ClassColor) && !string.IsNullOrEmpty(me.ClassColor) &&
                  c.ClassColor != me.ClassColor;
            var cPos = c.TrackPercent / 100.0;
            // Lap distance only matters in a race; elsewhere only other classes are listed.
            var lapped = isRace && Math.Abs(c.Laps + cPos - myTotal) > 0.5;
            if (!classApart && !lapped) continue;

            // Relative closing speed in track-fraction per second decides the meeting point.
            var rel = ((cPos - myPos) % 1 + 1) % 1;
            // Positive means the rival is faster. With paces of 90 s and 100 s, dv ≈ 0.00111/s; at
            // rel 0.25 he closes 0.75 lap in 675 s, which is 6.75 player laps.
            var dv = 1 / pace - 1 / myPace;
            if (Math.Abs(dv) < 1e-9) continue;                 // parallel, no meeting
            var seconds = (dv > 0 ? (1 - rel) / dv : rel / -dv);
            var inLaps = seconds / myPace;
            if (inLaps > horizonLaps) continue;

            var at = ((myPos + inLaps) % 1) * 100;
            // Lapping is set only for same-class cars, so another-class car a lap away is not
            // flagged.
            laps.Add(new TrafficEvent(c, dv > 0, inLaps, at, !classApart));
        }
        return laps.OrderBy(e => e.InLaps).Take(max).ToList();
    }

    /// <summary>The last lap, unless it's more than <see cref="TimedInLap"/> over the car's best;
    /// then the best lap plus 1 %. Null when the car has no lap time at all.</summary>
    static double? PaceSeconds(CarTiming c) => c.LastLapSeconds > 0 &&
        (c.BestLapSeconds <= 0 || c.LastLapSeconds <= c.BestLapSeconds * TimedInLap)
        ? c.LastLapSeconds
        : c.BestLapSeconds > 0 ? c.BestLapSeconds * 1.01 : (double?)null;
}
