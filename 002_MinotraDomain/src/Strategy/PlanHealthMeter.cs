namespace Minotra.Domain.Strategy;

/// <summary>
/// Plan health meter - the "is the run on schedule" line: the projected race
/// time against the pre-race strategy estimate. Negative delta = working ahead.
/// 
/// No estimate or no projection reads as a neutral UNKNOWN, never a
/// misleading "good".
/// </summary>
public sealed record PlanHealth(float DeltaSeconds, string Level)
{
    public const string Unknown = "unknown";
    public const string Ahead = "ahead";
    public const string Good = "good";
    public const string Warn = "warn";
    public const string Bad = "bad";
}

public static class PlanHealthMeter
{
    public const float WarnThresholdSeconds = 10f;
    public const float BadThresholdSeconds = 30f;

    public static PlanHealth Evaluate(float projectedTotalSeconds, float planEstimateSeconds)
    {
        // Zero or negative inputs mean no data, not a zero delta.
        if (projectedTotalSeconds <= 0 || planEstimateSeconds <= 0)
            return new PlanHealth(0, PlanHealth.Unknown);
        float delta = projectedTotalSeconds - planEstimateSeconds;
        // The bands are: below -10 s is ahead, -10 to 10 s is good, up to 30 s is warn, and more
        // is bad. A projection of 3620 s against an estimate of 3600 s is +20 s, so warn.
        string level = delta < -WarnThresholdSeconds ? PlanHealth.Ahead
                     : delta <= WarnThresholdSeconds ? PlanHealth.Good
                     : delta <= BadThresholdSeconds ? PlanHealth.Warn
                     : PlanHealth.Bad;
        return new PlanHealth(delta, level);
    }
}
