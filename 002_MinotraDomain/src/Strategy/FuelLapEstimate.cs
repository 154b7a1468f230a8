namespace Minotra.Domain.Strategy;

/// <summary>The fuel burn the advisor plans with, resolved per lap.
///
/// A measured per-lap rate ALWAYS wins; after it come the game's own figure, the current
/// stint's average, the calibration profile, and finally fuel on board over estimated laps.</summary>
public static class FuelLapEstimate
{
    public static float Resolve(
        float gameFuelPerLap,
        int stintLaps,
        float stintFuelUsed,
        CalibrationProfile profile,
        float fuelOnBoard,
        float estimatedLaps,
        float? measuredPerLap = null)
    {
        // The pattern rejects null as well as zero and negative rates.
        if (measuredPerLap is > 0f) return measuredPerLap.Value;
        if (gameFuelPerLap > 0f) return gameFuelPerLap;
        // An average needs more than one lap: 3 laps and 7.5 L give 2.5 L per lap.
        if (stintLaps > 1 && stintFuelUsed > 0f) return stintFuelUsed / stintLaps;
        if (profile is { Samples: > 0, FuelPerLap: > 0f }) return profile.FuelPerLap;
        if (estimatedLaps > 0f && fuelOnBoard > 0f) return fuelOnBoard / estimatedLaps;
        // 0 means no source could give a rate.
        return 0f;
    }
}
