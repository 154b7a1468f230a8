namespace Minotra.Domain.Strategy;

/// <summary>
/// Re-plan suggestion. Fired when the simulator's recommended stop count
/// differs from the live plan's and beats it by more than the caller's
/// threshold. The engineer sees the proposal and decides whether to adopt —
/// adopting is the caller's job, not the replanner's.
/// </summary>
public sealed record ReplanAdvice(string FromStrategy, string ToStrategy, float ExpectedGainSeconds);

/// <summary>
/// Stateless re-plan check − compare a fresh simulation against the plan and
/// surface a proposal only when the gap is large enough to matter.
/// Deterministic.
/// </summary>
public static class StrategyReplanner
{
    /// <summary>
    /// Default trigger threshold. Exposed as a parameter so callers can tune it.
    /// </summary>
    public const float DefaultAdoptThresholdSeconds = 2f;

    /// <summary>
    /// Compare the simulator's best candidate against the caller's declared
    /// plan-stops count. Returns null when plans agree, when no candidate has
    /// the plan's stop count, or when the gain is not above
    /// <paramref name="thresholdSeconds"/>.
    /// </summary>
    public static ReplanAdvice Recommend(SimulationResult result, int planStops,
                                          float thresholdSeconds = DefaultAdoptThresholdSeconds)
    {
        if (result.Candidates.Count == 0 || planStops < 0) return null!;
        var best = result.Best;
        // Plans that already agree on the stop count give no advice.
        if (best.Stops == planStops) return null!;
        // No candidate at the plan's own stop count: nothing comparable, stay silent.
        var baseline = result.Candidates.FirstOrDefault(c => c.Stops == planStops);
        // The same instance as Best would mean no gain to compare.
        if (baseline == null || ReferenceEquals(baseline, best)) return null!;
        // Best is the fastest candidate, so for simulator output this gain is never negative.
        float gain = baseline.TotalTimeSeconds
                   - best.TotalTimeSeconds;
        // The gain must be strictly above the threshold: a gain of exactly 2.0 s against the 2 s
        // default stays silent.
        if (gain <= thresholdSeconds) return null!;
        return new ReplanAdvice(
            $"{planStops}",
            $"{best.Stops}",
            gain);
    }
}
