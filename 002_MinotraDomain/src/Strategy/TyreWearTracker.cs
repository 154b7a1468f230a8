using System;
using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Tracks per-lap tyre wear rate from the tyre life reading.
/// A lap counts as <see cref="TyreWearLap.Clean"/> only if a whole lap completed with no pit
/// stop, so its wear is the tyre's own wear (no fresh or scrubbed set mixed in).
/// </summary>
public sealed class TyreWearTracker
{
    public const int MaxLaps = 200;
    private readonly List<TyreWearLap> laps = [];
    private int lastLap = -1;
    private float[] lastLife;
    private bool sawPitThisSet;

    public IReadOnlyList<TyreWearLap> Laps => laps;
    public int SetFittedLap { get; private set; }

    public void Update(int completedLaps, float[] life, bool inPit)
    {
        // Only four finite fractions in [0, 1] are accepted, with a small rounding allowance;
        // anything else is ignored.
        if (life == null || life.Length != 4 || life.Any(l => !float.IsFinite(l) || l < 0f || l > 1.0001f))
            return;
        if (inPit) sawPitThisSet = true;

        if (lastLap < 0)
        {
            lastLap = completedLaps;
            lastLife = (float[])life.Clone();
            // The first reading may fall mid-lap, so its lap must not count as clean.
            sawPitThisSet = true;
            return;
        }
        // A falling lap count drops all history.
        if (completedLaps < lastLap)
        {
            Reset();
            return;
        }

        // tyre change, e.g. after a pit stop
        if (lastLife != null && life.Where((l, i) => l > lastLife[i] + 0.02f).Any())
        {
            // A rise above 0.02 on any corner means a new set, so wear is measured from it.
            sawPitThisSet = true;
            lastLife = (float[])life.Clone();
            SetFittedLap = completedLaps;
        }

        if (completedLaps > lastLap)
        {
            // exactly one lap finished with this tyre, and no pit happened during it: the wear is clean
            if (completedLaps == lastLap + 1 && lastLife != null)
            {
                // A life of 0.90 then 0.87 gives 0.03. Rises clamp to 0.
                var lost = life.Select((l, i) => Math.Max(0f, lastLife[i] - l)).ToArray();
                laps.Add(new TyreWearLap(completedLaps, lost, !sawPitThisSet, (float[])life.Clone()));
                if (laps.Count > MaxLaps) laps.RemoveAt(0);
            }
            lastLap = completedLaps;
            lastLife = (float[])life.Clone();
            // A pit on this reading marks the next lap unclean.
            sawPitThisSet = inPit;
        }
    }

    /// <summary>Mean wear (life fraction per lap) over the last clean laps. Null if there is nothing yet.</summary>
    public float[] Rate(int n = 5)
    {
        var recent = laps.Where(x => x.Clean).TakeLast(n).ToList();
        if (recent.Count == 0) return null;
        return Enumerable.Range(0, 4).Select(c => recent.Average(x => x.Lost[c])).ToArray();
    }

    /// <summary>
    /// Laps until the nearest corner gets below <paramref name="floor"/> life, given per-corner
    /// current life and per-corner wear rate. Null if no corner is wearing (rate ~0 for all).
    /// </summary>
    public static float? LapsToFloor(float[] life, float[] rate, float floor)
    {
        if (life == null || life.Length != 4 || rate == null || rate.Length != 4) return null;
        float? best = null;
        for (int c = 0; c < 4; c++)
        {
            // A corner that is not wearing is skipped. If all are skipped, the result is null.
            if (rate[c] <= 1e-5f) continue;
            // Life 0.80, floor 0.50 and rate 0.03 give 10 laps. A corner already below the floor
            // gives 0.
            float laps = Math.Max(0f, (life[c] - floor) / rate[c]);
            best = best == null ? laps : Math.Min(best.Value, laps);
        }
        return best;
    }

    public void Reset()
    {
        laps.Clear();
        lastLap = -1;
        lastLife = null;
        sawPitThisSet = false;
        SetFittedLap = 0;
    }
}
