using System;
using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Electric (and hybrid) energy per lap and laps left of charge, by deltas of
/// the running total. The per-lap figure is the <b>median</b> of the recent
/// deltas, not the max.
/// </summary>
public sealed class EnergyTracker
{
    readonly List<float> _samples = new();
    float _lastLeft = -1;
    int _lastLap = -1;

    /// <summary>Median of the recent per-lap charge deltas; null (--) while there are no samples.</summary>
    public float? PerLap =>
        _samples.Count == 0 ? null : _samples.OrderBy(x => x).ElementAt(_samples.Count / 2);

    /// <param name="energyLeft">Negative while the channel is missing (unknown, not empty).</param>
    public void Update(int completedLaps, float energyLeft, bool inPit)
    {
        if (energyLeft < 0) return; // a missing/unknown channel — keep the stale sample
        if (completedLaps != _lastLap)
        {
            if (_lastLap >= 0 && _lastLeft > 0 && !inPit)
            {
                // Drain is negative on pure-harvest laps and big after a pit —
                // only a sane per-lap figure becomes a sample.
                var drain = _lastLeft - energyLeft;
                // Example: 40 → 35 gives a sample of 5. 40 → 15 (a drain of 25, over half of 40)
                // and 40 → 42 (harvest) are both dropped.
                if (drain > 0 && drain < _lastLeft * 0.5f)
                {
                    _samples.Add(drain);
                    // Only the last 8 deltas count. With an even count the median is the upper
                    // middle one, so sorted 2, 3, 4, 5 gives 4.
                    if (_samples.Count > 8) _samples.RemoveAt(0);
                }
            }
            _lastLap = completedLaps;
            _lastLeft = energyLeft;
        }
        // This also runs on laps with no lap change, so the first lap after a stop only re-anchors
        // and gives no sample.
        if (inPit) _lastLeft = -1; // the pit charge is not this lap's delta
    }

    /// <summary>Laps left of charge, keeping ~2% of capacity in reserve; null with no data.</summary>
    public int? LapsLeft(float energyLeft, float capacity) =>
        PerLap is { } p && p > 0 && energyLeft >= 0
            ? (int)Math.Floor(Math.Max(0f, energyLeft - capacity * 0.02f) / p)
            : null;

    public void Reset()
    {
        _samples.Clear();
        _lastLeft = -1;
        _lastLap = -1;
    }
}
