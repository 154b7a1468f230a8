namespace Minotra.Domain.Strategy;

public sealed record ConfidenceInfo(float Score, string Label);

/// <summary>Honest 0–1 confidence in the live plan, built from which of its inputs have
/// actually been measured. Every call earns its confidence as data fills in. No measurement = no score.</summary>
public static class ConfidenceMeter
{
    public const float HighThreshold = 0.75f;
    public const float MediumThreshold = 0.45f;

    public static ConfidenceInfo Evaluate(bool fuelMeasured, int degFitSamples, bool pitDeltaMeasured, bool hasGameTiming, bool hasPlan)
    {
        // The weights sum to 1.0, so a plan with every input measured and a full fit scores
        // exactly 1.
        float score = 0f;
        if (fuelMeasured) score += 0.35f;
        // The fit's 0.25 share grows linearly and caps at 10 samples, so 4 samples add 0.10.
        if (degFitSamples > 0) score += 0.25f * Math.Min(1f, degFitSamples / 10f);
        if (pitDeltaMeasured) score += 0.15f;
        if (hasGameTiming) score += 0.15f;
        if (hasPlan) score += 0.10f;
        var label = score >= HighThreshold ? ConfidenceLabels.High
            : score >= MediumThreshold ? ConfidenceLabels.Medium : ConfidenceLabels.Low;
        return new ConfidenceInfo((float)Math.Round(score, 2), label);
    }
}
