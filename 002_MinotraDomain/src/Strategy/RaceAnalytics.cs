namespace Minotra.Domain.Strategy;

/// <summary>
/// The pit window for the rest of the stint: you can run until
/// <see cref="LatestLap"/> on the fuel you have, and stopping before
/// <see cref="EarliestLap"/> would mean having to stop an extra time.
/// </summary>
/// <param name="IsOpen">True when the current lap lies inside the window.</param>
/// <param name="OneStopPossible">True when at most one more stop is needed; false when the tank size is unknown.</param>
public sealed record FuelPitWindow(int EarliestLap, int LatestLap, bool IsOpen, bool NoStopNeeded, bool OneStopPossible);

/// <summary>What to do about the next stop, in numbers.</summary>
/// <param name="StopsNeeded">How many stops are still needed from now.</param>
/// <param name="SavePerLap">Fuel to save per lap to drop one of those stops. Null when no save is needed or no save gets there.</param>
/// <param name="TargetPerLap">What you're aiming to average per lap. Equal to the current average when no save is given.</param>
public sealed record FuelSaveTarget(int StopsNeeded, float? SavePerLap, float TargetPerLap);

/// <summary>Analysis of race timing snapshots.</summary>
public static class RaceAnalytics
{
    /// <summary>
    /// All other cars with gaps relative to the player, sorted by how far away
    /// they are (absolute gap, nearest first). Empty without a player.
    /// </summary>
    public static IReadOnlyList<RelativeCar> Relative(IReadOnlyList<CarTiming> cars)
    {
        var player = cars.FirstOrDefault(c => c.IsPlayer);
        if (player == null)
        {
            return Array.Empty<RelativeCar>();
        }
        // Gap to the player is the difference of the two gaps to the leader, so a car 3s ahead
        // gets -3 and one 3s behind gets +3; the nearest cars on either side come first.
        return cars
            .Where(c => !c.IsPlayer)
            .Select(c => new RelativeCar(c, c.GapToLeader - player.GapToLeader))
            .OrderBy(c => Math.Abs(c.GapSeconds))
            .ToList();
    }

    /// <summary>
    /// Where the player would emerge if they pitted now, with every gap
    /// shifted by <paramref name="pitLossSeconds"/>. Null without a player or
    /// without a positive pit loss.
    /// </summary>
    public static RejoinPrediction? PredictRejoin(IReadOnlyList<CarTiming> cars, float pitLossSeconds)
    {
        var player = cars.FirstOrDefault(c => c.IsPlayer);
        if (player == null || pitLossSeconds <= 0)
        {
            return null;
        }

        // Pitting costs the player pitLossSeconds, which is the same as every other car gaining
        // that much, so each gap drops by it: a car 15s behind with a 20s loss ends up 5s ahead
        // (-5).
        var all = cars.Where(c => !c.IsPlayer)
            .Select(c => new RelativeCar(c, c.GapToLeader - player.GapToLeader - pitLossSeconds))
            .ToList();
        // Counts cars that are level or behind now (raw gap zero or more) but ahead after the
        // stop; each one pushes the player down a place.
        var carsBetween = all.Count(c => c.GapSeconds < 0 && c.Car.GapToLeader - player.GapToLeader >= 0);
        // Ahead after the stop: the nearest car whose gap (relative to the
        // player's own) stays negative once the pit loss is factored in.
        var ahead = all.Where(c => c.GapSeconds < 0).OrderByDescending(c => c.GapSeconds).FirstOrDefault();
        // A car left exactly level after the stop counts as behind, not ahead.
        var behind = all.Where(c => c.GapSeconds >= 0).OrderBy(c => c.GapSeconds).FirstOrDefault();

        // The ahead gap is flipped so Ahead carries a positive distance to chase; Position
        // never drops below 1.
        return new RejoinPrediction(
            Position: Math.Max(1, player.Position + carsBetween),
            PositionsLost: carsBetween,
            Ahead: ahead is null ? null : ahead with { GapSeconds = -ahead.GapSeconds },
            Behind: behind,
            PitLossSeconds: pitLossSeconds);
    }

    /// <summary>
    /// Where the next stop sits, given the fuel the player has: the latest
    /// lap the current stint reaches
    /// (<paramref name="currentLap"/> + <see cref="TankWindow.LapsOfFuel"/>),
    /// and the earliest lap that still leaves the remaining stops, each at
    /// most <c>floor((tankCapacity - reserve) / fuelPerLap)</c> laps long,
    /// enough to reach the finish.
    /// Returns null when <paramref name="fuelPerLap"/> is unknown (no lap timed yet)
    /// or <paramref name="lapsRemaining"/> is negative.
    /// </summary>
    public static FuelPitWindow? ComputePitWindow(int currentLap, int lapsRemaining, float fuel, float fuelPerLap,
        float tankCapacity, float reserve = 2f)
    {
        // Zero or less per lap means no timed lap yet, and the stint length below divides by it.
        if (fuelPerLap <= 0 || lapsRemaining < 0)
        {
            return null;
        }
        var window = TankWindow.Compute(lapsRemaining, fuel, fuelPerLap, tankCapacity, reserve);
        if (window.StopsNeeded == 0)
        {
            // The fuel on board reaches the finish: no stop to place.
            return new FuelPitWindow(currentLap, currentLap + lapsRemaining, false, true, true);
        }

        var latest = currentLap + window.LapsOfFuel;
        if (tankCapacity <= 0)
        {
            // No tank size to bound it - just the fuel-out cutoff, no window.
            return new FuelPitWindow(currentLap, latest, true, false, false);
        }
        // Longest stint on a full tank less the reserve, in whole laps: tank 100, reserve 2 and 3
        // per lap give floor(98 / 3) = 32. A reserve above the tank size gives 0 rather than a
        // negative stint.
        var stintLaps = (int)Math.Floor(Math.Max(0f, tankCapacity - reserve) / fuelPerLap);
        // Latest lap to start from that still lets the remaining stops cover the race: lap 10, 80
        // to go, 2 stops of 32 laps give 10 + 80 - 64 = 26. Clamped to no earlier than now and no
        // later than latest, so earliest never passes latest.
        var earliest = Math.Min(latest, Math.Max(currentLap, currentLap + lapsRemaining - window.StopsNeeded * stintLaps));
        var isOpen = currentLap >= earliest && currentLap <= latest;
        var oneStopPossible = window.StopsNeeded <= 1;
        return new FuelPitWindow(earliest, latest, isOpen, false, oneStopPossible);
    }

    /// <summary>
    /// How much fuel to save per lap to need one stop fewer, when a save
    /// still gets there - plus the per-lap fuel to aim for, whether or not
    /// there's a save to make. Null when <paramref name="fuelPerLap"/> is
    /// unknown or no laps remain.
    /// </summary>
    /// <param name="tankCapacity">Without a tank size (zero or less) no save is estimated.</param>
    public static FuelSaveTarget? ComputeFuelSave(int lapsRemaining, float fuel, float fuelPerLap, float tankCapacity,
        float reserve = 2f)
    {
        if (fuelPerLap <= 0 || lapsRemaining <= 0)
        {
            return null;
        }
        var window = TankWindow.Compute(lapsRemaining, fuel, fuelPerLap, tankCapacity, reserve);
        if (window.StopsNeeded == 0)
        {
            return new FuelSaveTarget(0, null, fuelPerLap);
        }
        if (tankCapacity <= 0)
        {
            // No tank size to aim the one-stop stint at - no save estimate.
            return new FuelSaveTarget(1, null, fuelPerLap);
        }

        var save = FuelSave.ToSkipAStop(lapsRemaining, fuel, fuelPerLap, tankCapacity, reserve, window.StopsNeeded);
        // Without a save from FuelSave the target stays at the current average.
        var target = save?.TargetPerLap ?? fuelPerLap;
        return new FuelSaveTarget(window.StopsNeeded, save?.SavePerLap, target);
    }
}
