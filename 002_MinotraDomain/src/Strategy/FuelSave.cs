using System;

namespace Minotra.Domain.Strategy;

/// <summary>
/// The fuel-save bar — "save is what it takes to skip a stop". Turning the minimum
/// stop count down by one means the fuel on board plus one tank fewer must last until
/// the flag, every tank keeping the reserve. A race that already needs no stop
/// reads <see cref="ToSkipAStop"/> null.
/// </summary>
public static class FuelSave
{
    /// <summary>Cap on the trusted save — past it the sample isn't trusted either way.</summary>
    public const float MaxSaveFraction = 0.12f;

    /// <summary>
    /// The save (L/lap) and average burn (L/lap) behind the one-stop-down count, or
    /// null when no stop is needed or no save within the cap skips one.
    /// </summary>
    public static (float SavePerLap, float TargetPerLap)? ToSkipAStop(
        int lapsRemaining, float fuel, float fuelPerLap, float tank, float reserve, int stopsNeeded)
    {
        if (stopsNeeded <= 0 || lapsRemaining <= 0 || fuelPerLap <= 0) return null;
        // This is the usable fuel with one stop fewer, spread over the laps left. Example: fuel
        // 25, tank 21, reserve 1, 2 stops, 23 laps → 44/23 ≈ 1.91 L/lap.
        var avg = (Math.Max(0f, fuel - reserve)
            + Math.Max(0, stopsNeeded - 1) * Math.Max(0f, tank - reserve)) / lapsRemaining;
        var save = fuelPerLap - avg;
        // At 2 L/lap a save of 0.09 is within the 12% cap (0.24). A save of zero or less also
        // reads null.
        return save > 0 && save <= fuelPerLap * MaxSaveFraction ? (save, avg) : null;
    }
}
