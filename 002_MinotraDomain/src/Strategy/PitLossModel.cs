using System;
using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Measured pit economics: lane loss, refuel speed, and tyre-change time from observed
/// player stops rather than static tables. Lane loss is a stop's total loss minus its
/// stationary time; the refuel rate comes from stops that took a meaningful amount of fuel,
/// the tyre-change time from stops that took next to none.
/// </summary>
public sealed class PitLossModel
{
    private const int Window = 5;
    private const float MinFuelLitres = 5f;            // below this the refuel term is lost in noise
    private const float TyreDominantMaxLitres = 1f;    // at or below this the stop counts as tyres only

    private readonly List<float> laneLoss = new();
    private readonly List<float> refuelRate = new();
    private readonly List<float> tyreStationary = new();

    /// <summary>Stops with a usable lane-loss reading held (0..<see cref="Window"/>).</summary>
    public int Stops => laneLoss.Count;

    /// <summary>Lane loss — entry to exit of the pit lane, excluding service time — averaged
    /// over the retained stops, or null before the first usable stop.</summary>
    public float? LaneLossSeconds => laneLoss.Count > 0 ? laneLoss.Average() : null;

    /// <summary>Seconds per litre — the best (fastest) retained rate.</summary>
    public float? RefuelSecondsPerLiter => refuelRate.Count > 0 ? refuelRate.Min() : null;

    /// <summary>Tyre-change stationary, mean over the retained tyre-dominant stops.</summary>
    public float? TyreChangeSeconds => tyreStationary.Count > 0 ? tyreStationary.Average() : null;

    /// <summary>True once both terms have a reading — without it the caller falls back to
    /// the static lane-loss table.</summary>
    public bool CanPriceFuel => LaneLossSeconds is > 0f && RefuelSecondsPerLiter is > 0f;

    /// <summary>One completed player stop: the total time lost, the stationary service
    /// reading, and the litres taken. Stops without a positive lane loss feed nothing.</summary>
    public void AddStop(
        float totalLossSeconds,		// whole time lost to the stop, service included
        double stationarySeconds,	// the box-wall reading; below zero feeds nothing
        float fuelAdded)			// litres taken
    {
        // A negative stationary reading or a non-positive total drops the whole stop.
        if (totalLossSeconds <= 0f || stationarySeconds < 0d) return;

        float service = (float)stationarySeconds;
        // Example: 28 s lost in total with 9 s stationary leaves 19 s of lane loss.
        float lane = totalLossSeconds - service;
        // A stationary time at or above the total loss also drops the fuel and tyre readings for
        // that stop.
        if (lane <= 0f) return;
        Lost(laneLoss, lane);

        // Example: 9 s for 30 L gives 0.3 s/L. A stop taking between 1 and 5 litres feeds neither
        // the refuel nor the tyre list.
        if (fuelAdded >= MinFuelLitres && service > 0f) Lost(refuelRate, service / fuelAdded);
        if (fuelAdded <= TyreDominantMaxLitres && service > 0f) Lost(tyreStationary, service);
    }

    /// <summary>
    /// Appends and trims to the newest five values, dropping the oldest first.
    /// </summary>
    private static void Lost(List<float> list, float value)
    {
        list.Add(value);
        while (list.Count > Window) list.RemoveAt(0);
    }

    /// <summary>Fuel-aware stop cost: the measured lane loss plus whichever takes longer —
    /// the tyre change or the litres at the measured rate. Until both lane loss and refuel
    /// rate are measured the fallback total decides, untouched.</summary>
    public float StopCost(float litres, bool changeTyres, float fallbackTotal)
    {
        if (!CanPriceFuel) return fallbackTotal;
        // Uses the fastest retained rate, not the mean.
        float fuel = Math.Max(0f, litres) * RefuelSecondsPerLiter!.Value;
        // Tyres cost nothing extra until a tyre-only stop has been measured.
        float tyres = changeTyres ? TyreChangeSeconds ?? 0f : 0f;
        // Refuel and tyre change are treated as overlapping, so only the longer counts. Example:
        // lane 19 s, 40 L at 0.3 s/L = 12 s, tyres 8 s gives 31 s.
        return LaneLossSeconds!.Value + Math.Max(fuel, tyres);
    }

    public void Reset()
    {
        laneLoss.Clear();
        refuelRate.Clear();
        tyreStationary.Clear();
    }
}
