namespace Minotra.Domain.Strategy;

/// <summary>Pure degradation math: turn a DegradationFit + DegradationFactors into the lap-by-lap
/// penalty curve, the estimated tyre life at this temp/fuel/compound, and the lap-in-stint at which
/// the rate has climbed past the budget, with the run-time factors folded in.</summary>
public static class DegradationModel
{
    /// <summary>Slope (s/lap) from the degradation fit, scaled by the run-time factors.
    /// Returns 0 when the fit doesn't exist yet.</summary>
    public static float AdjustedSlopePerLap(DegradationFit fit, DegradationFactors f)
        => !fit.HasFit
            ? 0f
            : fit.SlopePerLap * f.TempFactor() * f.FuelFactor() * f.CompoundModifier();

    /// <summary>Resolved tyre life in laps — supplied override wins,
    /// otherwise 0.5s budget / adjusted slope. 0 means "no useful estimate".</summary>
    public static float TyreLifeLaps(DegradationFit fit, DegradationFactors f, float suppliedLifeLaps = 0f)
    {
        if (suppliedLifeLaps > 0f) return suppliedLifeLaps;
        var adj = AdjustedSlopePerLap(fit, f);
        // A slope of 0.05 s/lap gives 0.5 / 0.05 = 10 laps.
        return adj <= 0f ? 0f : 0.5f / adj;
    }

    /// <summary>Lap-by-lap penalty so the driver can see the curve. Laps up to the cliff cost
    /// slope * lap; past the cliff each further lap costs CliffAcceleration times the slope.
    /// The cliff sits at the compound's cliff lap fraction of the tyre life (0.85 by default).</summary>
    public static float PenaltyAtLap(DegradationFit fit, DegradationFactors f, int lapInStint, float tyreLifeLaps = 0f)
    {
        if (lapInStint <= 0) return 0f;
        var adj = AdjustedSlopePerLap(fit, f);
        if (adj <= 0f) return 0f;
        var life = TyreLifeLaps(fit, f, tyreLifeLaps);
        var cliffLap = life * (f.Compound?.CliffLapFraction ?? 0.85f);
        // This is reached only when the cliff fraction is not positive, which leaves the curve
        // linear with no cliff.
        if (cliffLap <= 0f) return adj * lapInStint;
        if (lapInStint <= cliffLap) return adj * lapInStint;
        // Past the cliff the penalty grows CliffAcceleration times faster.
        var past = lapInStint - cliffLap;
        // With a slope of 0.05, life 10, the cliff at 8.5 and acceleration 2, lap 10 costs 0.05 *
        // (8.5 + 1.5 * 2) = 0.575 s.
        return adj * (cliffLap + past * f.CliffAcceleration);
    }

    /// <summary>Cumulative penalty (s) of running laps 1..stintLaps continuous — the strategist's
    /// "how bad is this stint by lap N" number. Walks PenaltyAtLap(1..N) and sums.</summary>
    public static float CumulativePenalty(DegradationFit fit, DegradationFactors f, int stintLaps, float tyreLifeLaps = 0f)
    {
        var sum = 0f;
        // A stintLaps of zero or less returns 0. Each lap recomputes the slope and the life.
        for (var i = 1; i <= stintLaps; i++) sum += PenaltyAtLap(fit, f, i, tyreLifeLaps);
        return sum;
    }

    /// <summary>Lap-in-stint at which the penalty has climbed past the pit budget — the
    /// "last lap on this tyre". Pre-cliff branch uses budget/rate; post-cliff adds the laps
    /// past the cliff at the accelerated rate, (budget - adj*cliff) / (adj*accel).
    /// Returns null when the rate is zero.</summary>
    public static int? EndOfLifeLapInStint(DegradationFit fit, DegradationFactors f, float budgetSecondsPerLap = 0f, float tyreLifeLaps = 0f)
    {
        var adj = AdjustedSlopePerLap(fit, f);
        if (adj <= 0f) return null;
        // The 0.5 s default matches the budget inside TyreLifeLaps. With that default and no
        // supplied life, natural equals life and always lies past the cliff.
        var budget = budgetSecondsPerLap > 0f ? budgetSecondsPerLap : 0.5f;
        var life = TyreLifeLaps(fit, f, tyreLifeLaps);
        var cliff = life * (f.Compound?.CliffLapFraction ?? 0.85f);
        var natural = budget / adj;

        if (cliff <= 0f || natural <= cliff)
            return (int)Math.Ceiling(natural);

        var p = cliff + (budget - adj * cliff) / (adj * f.CliffAcceleration);
        // A slope of 0.05, budget 0.5, cliff 8.5 and acceleration 2 give p = 8.5 + 0.075 / 0.1 =
        // 9.25, which returns 10.
        return (int)Math.Ceiling(p);
    }

}

/// <summary>Tracks the time each driver has spent as the CURRENT DRIVER,
/// accumulating only while that driver is actually driving.</summary>
public sealed class DriverTimeTracker
{
    /// <summary>
    /// Totals are keyed case-insensitively, but the change test on Current is ordinal. A change
    /// only in letter case restarts the clock and still adds to the same total.
    /// </summary>
    private readonly Dictionary<string, double> _drive =
        new(StringComparer.OrdinalIgnoreCase);
    private double _lastTime = double.NaN;

    public string Current { get; private set; } = "";

    public IReadOnlyDictionary<string, double> Seconds => _drive;

    /// <summary>
    /// Call every telemetry tick. <paramref name="driver"/> is the raw string from the game plugin;
    /// <paramref name="driving"/> is true when the car is on track (not in a pit box).
    /// A driver change only restarts the clock for the new driver.
    /// </summary>
    public void Update(string driver, double timeSeconds, bool driving)
    {
        if (string.IsNullOrWhiteSpace(driver))
        {
            // Current is kept. Clearing the time means the gap across blank ticks is never
            // counted.
            _lastTime = double.NaN;
            return;
        }

        if (driver != Current)
        {
            Current = driver;
            // The first tick for a driver only sets the baseline and adds no time.
            _lastTime = timeSeconds;
            return;
        }

        if (driving && !double.IsNaN(_lastTime))
        {
            // A gap over 2 s is a jump in the clock, not a real driving interval.
            var dT = timeSeconds - _lastTime;
            if (dT > 0 && dT <= 2.0)
                _drive[driver] = (_drive.TryGetValue(driver, out var prev) ? prev : 0.0) + dT;
        }

        // The time advances on non-driving ticks too, so pit-box time is never added later as one
        // interval.
        _lastTime = timeSeconds;
    }

    public double For(string driver) => _drive.TryGetValue(driver, out var s) ? s : 0.0;

    public void Reset()
    {
        _drive.Clear();
        _lastTime = double.NaN;
        Current   = "";
    }
}
