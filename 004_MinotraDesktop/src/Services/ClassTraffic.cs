using Talredex.Telemetry;
using Snapshot = Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>Per-class pace facts off the opponent grid, for multi-class races.</summary>
public static class ClassTraffic
{
    /// <summary>True when the grid holds more than one named class.</summary>
    public static bool IsMultiClass(IEnumerable<Snapshot.OpponentEntry> cars) =>
        cars.Select(c => c.ClassName).Where(n => n.Length > 0).Distinct().Count() > 1;

    /// <remarks>
    /// Track position may come as a fraction or as a percentage; either is returned as a fraction.
    /// </remarks>
    public static float Fraction(float trackPosition) =>
        trackPosition > 1.0001f ? trackPosition / 100f : trackPosition;

    /// <summary>
    /// The nearest faster class closing from behind within <paramref name="withinSeconds"/>: its name, how many of its cars, and the soonest arrival in seconds.
    /// </summary>
    public static (string ClassName, int Count, float Seconds)? FasterClassBehind(
        IReadOnlyList<Snapshot.OpponentEntry> cars,
        float playerTrackPosition,
        float trackLengthM,
        float withinSeconds,
        Func<Snapshot.OpponentEntry, float?>? speedOf = null,
        float playerKmh = 0f)
    {
        // Returns null without a player, a player class, a positive track length, or a second
        // named class.
        var player = cars.FirstOrDefault(c => c.IsPlayer);
        if (player is null || player.ClassName.Length == 0 || trackLengthM <= 0f || !IsMultiClass(cars))
        {
            return null;
        }

        // Only cars with a positive best lap count toward the median of their class.
        var classPace = cars
            .Where(c => c.ClassName.Length > 0 && c.BestLapTime is > 0f)
            .GroupBy(c => c.ClassName)
            .ToDictionary(g => g.Key, g => Median(g.Select(c => c.BestLapTime!.Value)));

        // Returns null when the player's class has no lap time.
        if (!classPace.TryGetValue(player.ClassName, out var myPace))
        {
            return null;
        }

        float me = Fraction(playerTrackPosition);
        string className = "";
        int count = 0;
        float soonest = float.MaxValue;
        foreach (var car in cars)
        {
            if (car.IsPlayer || car.ClassName == player.ClassName)
            {
                continue;
            }

            // A faster class needs a median at least 1% quicker: with the player on 100 s, it must
            // be 99 s or less.
            if (car.PitStatus is Telemetry.PitStatus.InLane or Telemetry.PitStatus.InBox
                || car.Flag == Flags.Yellow
                || !classPace.TryGetValue(car.ClassName, out var pace)
                || pace > myPace * 0.99f)
            {
                continue;
            }

            // The lap fraction from the car forward to the player, wrapped across the line: player
            // 0.05, car 0.95 gives 0.1.
            float gap = me - Fraction(car.TrackPositionPercent);
            if (gap < 0f)
            {
                gap += 1f;
            }

            if (gap <= 0f || gap > 0.5f)
            {
                continue;
            }

            // A null speed skips the car, and so does any speed under 60 km/h or under 95% of the
            // player's.
            float? kmh = speedOf is null ? car.SpeedKmh : speedOf(car);
            if (kmh is not { } speed || speed < Math.Max(60f, playerKmh * 0.95f))
            {
                continue;
            }

            // Time for the car to cover the gap at its own speed: 0.02 of 5000 m is 100 m, and at
            // 180 km/h (50 m/s) that is 2 s.
            float seconds = gap * trackLengthM / (speed / 3.6f);
            if (seconds > withinSeconds)
            {
                continue;
            }

            // The first qualifying car in list order fixes the class; later cars of other classes
            // are not counted.
            if (className.Length == 0 || car.ClassName == className)
            {
                className = car.ClassName;
                count++;
                soonest = Math.Min(soonest, seconds);
            }
        }

        return count > 0 ? (className, count, soonest) : null;
    }

    private static float Median(IEnumerable<float> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        // With an even count this takes the upper middle: 1, 2, 3, 4 gives 3.
        return sorted.Length != 0 ? sorted[sorted.Length / 2] : 0f;
    }
}
