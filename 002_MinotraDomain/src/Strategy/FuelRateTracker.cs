namespace Minotra.Domain.Strategy;

/// <summary>The car's own fuel burn, measured lap by lap: a rolling window of kept lap burns,
/// an outlier test against their median, the median as the per-lap rate and a robust
/// sigma estimate.</summary>
/// <remarks>Not threadsafe by design: one per session.</remarks>
public sealed class FuelRateTracker
{
    /// <summary>Keep this many lap burns at most.</summary>
    public const int MaxSamples = 10;

    /// <summary>Three laps kept before the rate settles.</summary>
    public const int MinSamples = 3;

    /// <summary>Outlier fraction. A lap whose burn differs from the median by more than
    /// this fraction of it, in either direction, reads as an outlier.</summary>
    public const float OutlierFraction = 0.30f;

    private readonly List<float> _laps = [];
    private int _rejected;
    private float _reading = float.NaN;

    /// <summary>How many lap burns the estimate rests on.</summary>
    public int Count => _laps.Count;

    /// <summary>How many lap readings the outlier test refused.</summary>
    public int Rejected
    {
        get => _rejected;
        private set => _rejected = value;
    }

    /// <summary>The median of the kept laps, in the same units as the readings. NULL until
    /// <see cref="MinSamples"/> kept.</summary>
    public float? PerLap => _laps.Count < MinSamples ? null : Median(_laps);

    /// <summary>Median absolute deviation of the kept laps, scaled by 1.4826 — an
    /// outlier-robust sigma. Zero until <see cref="MinSamples"/> kept.</summary>
    public float Sigma
    {
        get
        {
            if (_laps.Count < MinSamples) return 0f;
            var m = Median(_laps);
            // For laps of 2.0, 2.1 and 2.3 the median is 2.1 and the deviations are 0.1, 0 and
            // 0.2, so sigma = 1.4826 * 0.1 ≈ 0.148.
            return 1.4826f * Median(_laps.Select(v => Math.Abs(v - m)).ToList());
        }
    }

    /// <summary>Feed one completed lap. <paramref name="fuelNow"/> is the car's current fuel
    /// reading; <paramref name="clean"/> is whether this lap counts. A lap that does not
    /// count adds no burn. The reading becomes the start of the next lap, unless it is not
    /// positive fuel, in which case the next lap has no start reading.</summary>
    public void LapCompleted(float fuelNow, bool clean)
    {
        // With no start reading, as after a reset or Invalidate, the lap only sets the baseline.
        if (clean && !float.IsNaN(_reading) && fuelNow > 0f)
        {
            var burnt = _reading - fuelNow;
            // A burn of 0.01 or less, including a negative one after refuelling, is dropped
            // without counting as rejected.
            if (burnt > 0.01f) Add(burnt);
        }
        // No start-of-lap reading when this lap does not end on positive fuel.
        _reading = fuelNow > 0f ? fuelNow : float.NaN;
    }

    /// <summary>Drop the start-of-lap reading WITHOUT counting a lap: nothing completed
    /// (a pit stop, a reset), so the next <see cref="LapCompleted"/> opens fresh.</summary>
    public void Invalidate()
    {
        _reading = float.NaN;
    }

    /// <summary>baseReserve + min(2*sigma*sqrt(lapsAhead), perLap) — a fuel margin that
    /// widens as the horizon gets longer, capped at one lap's burn.
    /// Returns <paramref name="baseReserve"/> until sigma is known.</summary>
    public float Reserve(float baseReserve, int lapsAhead)
    {
        var sigma = Sigma;
        // Sigma is also 0 when most of the kept burns are equal, such as 2, 2 and 3. Only the base
        // reserve is returned then.
        if (sigma <= 0f || lapsAhead <= 0) return baseReserve;
        var growth = 2f * sigma * MathF.Sqrt(lapsAhead);
        // PerLap is set whenever sigma is positive, since both need MinSamples. A sigma of 0.1
        // over 4 laps adds min(0.4, perLap).
        return baseReserve + Math.Min(growth, PerLap ?? growth);
    }

    /// <summary>Forget everything: a new session is a new car and a new fuel load.</summary>
    public void Reset()
    {
        _laps.Clear();
        _reading = float.NaN;
        Rejected = 0;
    }

    private void Add(float burnt)
    {
        // The first three burns are kept without any outlier test.
        if (_laps.Count >= MinSamples)
        {
            var median = Median(_laps);
            // With a median of 2.0, burns from 1.4 to 2.6 are kept.
            if (Math.Abs(burnt - median) > median * OutlierFraction)
            {
                Rejected++;
                return;
            }
        }

        // The oldest burn is dropped first, so the window holds the 10 most recent kept laps.
        _laps.Add(burnt);
        while (_laps.Count > MaxSamples) _laps.RemoveAt(0);
    }

    /// <summary>Median of the values: the middle value for an odd count, the average of
    /// the two middle values for an even count.</summary>
    private static float Median(List<float> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var middle = sorted.Count / 2;
        return sorted.Count % 2 == 0 ? (sorted[middle - 1] + sorted[middle]) / 2f : sorted[middle];
    }
}
