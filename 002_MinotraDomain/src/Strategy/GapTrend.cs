/*
 * Fits a least-squares line to a car's gap, keyed by lap, to estimate the gap change per lap. When
 * the gap is heading toward zero, it also estimates the laps until contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

public sealed record GapTrend(string Car, float CurrentGap, float RatePerLap, float? LapsToContact)
{
    /// <summary>
    /// True for a positive gap shrinking by more than 0.01 per lap.
    /// </summary>
    public bool IsClosing => CurrentGap > 0 && RatePerLap < -0.01f;

    public static GapTrend? Compute(
        string car,
        IReadOnlyDictionary<int, float> gaps,
        IReadOnlySet<int> pitLaps,
        int lookback = 5)
    {
        // Finds the latest pit lap not after the newest gap lap, or int.MinValue if there is none.
        int stintStart = pitLaps
            .Where(current => current <= (gaps.Count > 0 ? gaps.Keys.Max() : 0))
            .DefaultIfEmpty(int.MinValue)
            .Max();
        // Laps after the lap following that pit, so both the pit lap and the out lap are excluded.
        List<KeyValuePair<int, float>> clean = gaps
            .Where(kvp => kvp.Key > stintStart + 1)
            .ToList();
        // With fewer than three such laps, it falls back to every lap that is neither a pit lap
        // nor directly after one. It then keeps only the last lookback laps.
        List<KeyValuePair<int, float>> clean2 = (clean.Count >= 3
            ? clean
            : gaps.Where(kvp => !pitLaps.Contains(kvp.Key) && !pitLaps.Contains(kvp.Key - 1)).ToList())
            .OrderBy(kvp => kvp.Key)
            .TakeLast(lookback)
            .ToList();
        if (clean2.Count < 3 || gaps.Count == 0)
            return null;

        double meanLap = clean2.Average(current => (double)current.Key);
        double meanGap = clean2.Average(current => current.Value);
        double den = clean2.Sum(current => (current.Key - meanLap) * (current.Key - meanLap));
        if (den <= 0)
            return null;

        double num = clean2.Sum(kvp => (kvp.Key - meanLap) * (kvp.Value - meanGap));
        // Slope of gap against lap; gaps 2.0, 1.8, 1.6 on laps 1 to 3 give -0.2.
        double ratePerLap = num / den;

        float currentGap = gaps[gaps.Keys.Max()];
        float? lapsToContact = null;
        if (currentGap > 0 && ratePerLap < -0.01 || currentGap < 0 && ratePerLap > 0.01)
        {
            // A current gap of 1.6 closing at 0.2 per lap gives 8 laps.
            float lapsToContactValue = (float)(Math.Abs(currentGap) / Math.Abs(ratePerLap));
            // Estimates over 50 laps are left null.
            if (lapsToContactValue <= 50)
                lapsToContact = lapsToContactValue;
        }

        return new GapTrend(car, currentGap, (float)ratePerLap, lapsToContact);
    }
}
