namespace Minotra.Domain.Strategy;

/// <summary>
/// Tyre degradation seen from the laps actually driven — the counterpart to the
/// static track- and wear-based projection, for owners who want numbers from
/// their own stints rather than the factory tables.
///
/// Degradation is the per-lap increase of lap time over the stint start:
/// t(n) = t(1) + fall-off(n). Within the useful life of a set it is close to
/// linear, so the model fits a straight line through the laps seen and reads
/// off where the fall-off crosses a time budget for losing the set's life.
/// </summary>
public sealed class TyreDegradationModel
{
    /// <summary>
    /// Seconds a set may have fallen off its opening laps when it is no longer
    /// worth keeping. Half a second is the usual line between "a stop would cost
    /// something" and "the set is gone".
    /// </summary>
    public const float DefaultFalloffBudgetSeconds = 0.50f;

    /// <summary>
    /// Below three laps no fit is returned.
    /// </summary>
    private const int MinSamples = 3;
    private readonly List<(float Lap, float Seconds)> _samples = [];

    public int SampleCount => _samples.Count;

    /// <summary>
    /// Feed the duration of a lap that counted toward tyre wear (lap started on
    /// the current set). Out/in laps, pit laps and laps at another corner's
    /// caution must not be fed in — they would read as performance.
    /// </summary>
    public void AddLap(int lapInStint, float lapSeconds)
    {
        // Non-positive lap numbers or durations are dropped silently.
        if (lapInStint <= 0 || lapSeconds <= 0f)
            return;

        // A sample for a lap at or before the last one seen is ignored.
        if (_samples.Count > 0 && _samples[^1].Lap >= lapInStint)
            return;

        _samples.Add((lapInStint, lapSeconds));
    }

    public DegradationFit Fit()
    {
        if (_samples.Count < MinSamples)
            return DegradationFit.None;

        // Least-squares line through the samples: laps 1, 2, 3 at 90.0, 90.2, 90.4 s give slope
        // 0.2 s/lap, intercept 89.8 s.
        var meanLap = _samples.Sum(static s => s.Lap) / _samples.Count;
        var meanTime = _samples.Sum(static s => s.Seconds) / _samples.Count;

        float covariance = 0f;
        float variance = 0f;
        foreach (var sample in _samples)
        {
            covariance += (sample.Lap - meanLap) * (sample.Seconds - meanTime);
            variance += (sample.Lap - meanLap) * (sample.Lap - meanLap);
        }

        // A zero spread of lap numbers would divide by zero.
        if (variance <= 0f)
            return DegradationFit.None;

        var slope = covariance / variance;
        var intercept = meanTime - slope * meanLap;
        // Fall-off per 10 laps is just the slope scaled by 10.
        return new DegradationFit(slope, slope * 10f, intercept, _samples.Count, true);
    }

    /// <summary>
    /// Laps of useful life left in this stint under the last fit — int.MaxValue
    /// when there is nothing to say (no fit yet, or no measurable fall-off).
    /// </summary>
    public static int LapsRemaining(DegradationFit fit, int lapInStint, float budgetSecondsPerLap = DefaultFalloffBudgetSeconds)
    {
        var eol = fit.EndOfLifeLapInStint(budgetSecondsPerLap);
        // Counted from the given lap, treated as at least 1, and never negative: end of life at
        // lap 4, now lap 2, leaves 2.
        return eol is not { } laps ? int.MaxValue : Math.Max(0, laps - Math.Max(1, lapInStint));
    }

    public void Reset() => _samples.Clear();
}

public sealed record DegradationFit(
    float SlopePerLap,
    float FalloffPer10Laps,
    float InterceptSeconds,
    int SampleCount,
    bool HasFit)
{
    public static readonly DegradationFit None = new(0f, 0f, 0f, 0, false);

    /// <summary>
    /// Lap in the stint at which the fitted fall-off reaches the given budget,
    /// or null when there is no fit or the trend is flat or backwards.
    /// Without a budget, the model's default fall-off budget applies.
    /// </summary>
    public int? EndOfLifeLapInStint(float budgetSecondsPerLap = TyreDegradationModel.DefaultFalloffBudgetSeconds)
    {
        if (!HasFit || SlopePerLap <= 0f)
            return null;

        // Laps until the budget is used, rounded up, plus one because fall-off is measured from
        // lap 1: 0.5 / 0.2 = 2.5 → 3 + 1 = lap 4.
        return (int)MathF.Ceiling(budgetSecondsPerLap / SlopePerLap) + 1;
    }
}
