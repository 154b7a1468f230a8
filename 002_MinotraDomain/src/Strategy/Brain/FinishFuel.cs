namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Last-stint fuel plan: the per-lap save that lifts a thin margin over the
/// reserve to half a lap's burn by the flag. No call when the margin is
/// negative or already comfortable, or without a measured burn.
/// </summary>
public static class FinishFuel
{
    public static float? SaveToFlag(int lapsRemaining, float fuel, float fuelPerLap,
        float reserve, float tightBelowLaps = 0.5f)
    {
        if (lapsRemaining <= 0 || fuelPerLap <= 0) return null;
        if (!float.IsFinite(fuel) || !float.IsFinite(fuelPerLap)
            || !float.IsFinite(reserve) || !float.IsFinite(tightBelowLaps))
            return null;
        // Fuel left at the flag beyond the reserve.
        var margin = fuel - reserve - lapsRemaining * fuelPerLap;
        if (margin < 0 || margin >= fuelPerLap * tightBelowLaps) return null;
        // Example: 10 laps, 2.0 burn, margin 0.2: (1.0 - 0.2) / 10 = 0.08 per lap. The 0.05 floor
        // also covers a tightBelowLaps above 0.5, where the margin can exceed half a lap.
        var save = Math.Max(0.05f, (fuelPerLap * 0.5f - margin) / lapsRemaining);
        return float.IsFinite(save) ? save : null;
    }
}
