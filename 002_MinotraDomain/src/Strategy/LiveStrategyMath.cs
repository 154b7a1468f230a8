using System;
using System.Collections.Generic;

namespace Minotra.Domain.Strategy;

public static class LiveStrategyMath
{
    // Reserve kept in the tank on top of the fuel needed to finish.
    public const float DefaultSafetyFuelLiters = 2f;
    // Tyre wear at which a set counts as finished.
    public const float TyreWearLimitPercent = 90f;

    public static float FuelToFinish(int lapsRemaining, float fuelPerLap, float safetyLiters = DefaultSafetyFuelLiters)
    {
        // With no laps left or no known burn rate the result is 0, and the reserve is not added.
        if (lapsRemaining <= 0 || fuelPerLap <= 0f) return 0f;
        // For example, 10 laps at 2.5 L per lap plus a 2 L reserve needs 27 L.
        return lapsRemaining * fuelPerLap + safetyLiters;
    }

    public static float FuelSurplus(float fuelOnBoard, float fuelToFinish) => fuelOnBoard - fuelToFinish;

    public static int LapsOfFuel(float fuelOnBoard, float fuelPerLap, float safetyLiters = DefaultSafetyFuelLiters)
    {
        if (fuelPerLap <= 0f) return 0;
        // The reserve is excluded and partial laps are dropped, so 20 L at 2.5 L per lap with a 2
        // L reserve gives 7. Fuel below the reserve gives 0, never a negative count.
        return Math.Max(0, (int)Math.Floor((fuelOnBoard - safetyLiters) / fuelPerLap));
    }

    public static PitWindow PitWindow(int lapsRemaining, float fuelOnBoard, float fuelPerLap,
                                      float safetyLiters = DefaultSafetyFuelLiters,
                                      int? plannedLapsLeft = null, int windowWidth = 3)
    {
        int lapsOfFuel = LapsOfFuel(fuelOnBoard, fuelPerLap, safetyLiters);
        if (fuelPerLap <= 0f || lapsRemaining <= 0)
            return new PitWindow(false, 0f, lapsOfFuel, 0, 0, plannedLapsLeft);

        float toFinish = FuelToFinish(lapsRemaining, fuelPerLap, safetyLiters);
        float surplus = FuelSurplus(fuelOnBoard, toFinish);
        // An exact fit (surplus 0) needs no stop.
        if (surplus >= 0f)
            return new PitWindow(false, 0f, lapsOfFuel, 0, 0, plannedLapsLeft);

        // The window closes when the fuel runs out, or earlier at a planned stop.
        int closeLap = Math.Max(1, lapsOfFuel);
        if (plannedLapsLeft is { } planned && planned > 0) closeLap = Math.Min(closeLap, planned);
        // Lap counts here run from now. A close of 5 with width 3 opens at 2, and the window never
        // opens before lap 1.
        int openLap = Math.Max(1, closeLap - windowWidth);
        // The deficit is positive: litres short of finishing.
        return new PitWindow(true, -surplus, lapsOfFuel, openLap, closeLap, plannedLapsLeft);
    }

    // Average tyre wear per lap over the laps driven on the current set.
    public static float TyreWearPerLap(float maxWearPct, int lapsOnTyres)
    {
        if (lapsOnTyres <= 0 || maxWearPct <= 0f) return 0f;
        return maxWearPct / lapsOnTyres;
    }

    // Laps left until the set is worn past the limit, at the current per-lap rate.
    // 0 means already over it; null means the rate is unknown.
    public static int? TyreEndOfLifeLap(int lapsOnTyres, float maxWearPct, float wearLimitPct = TyreWearLimitPercent)
    {
        if (lapsOnTyres <= 0 || maxWearPct <= 0f) return null;
        if (maxWearPct >= wearLimitPct) return 0;
        float rate = TyreWearPerLap(maxWearPct, lapsOnTyres);
        if (rate <= 0f) return null;
        // For example, 30% wear after 4 laps is 7.5% per lap, so (90 - 30) / 7.5 gives 8 laps.
        return (int)Math.Floor((wearLimitPct - maxWearPct) / rate);
    }

    // Change of the gap per lap, from the first to the last sample.
    // A shrinking gap gives a negative value.
    public static float? GapTrendPerLap(IReadOnlyList<float> samples)
    {
        if (samples.Count < 2) return null;
        // Only the end samples count. For [3.0, 2.5, 1.8], (1.8 - 3.0) / 2 gives -0.6 per lap.
        return (samples[^1] - samples[0]) / (samples.Count - 1);
    }
}
