using System;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Classifies an accumulated penalty time: at or above the drive-through threshold it is a
/// drive-through, below it a count of track-limit clusters.
/// </summary>
public static class PenaltyModel
{
    public const float TrackLimitClusterSeconds = 3f;
    public const float DriveThroughThresholdSeconds = 10f;

    public static PenaltyInfo? Classify(float penaltyTime)
    {
        // Readings of 0.05 s or less count as no penalty.
        if (penaltyTime <= 0.05f) return null;

        if (penaltyTime >= DriveThroughThresholdSeconds)
            return new PenaltyInfo("", penaltyTime, false, $"{penaltyTime}");

        // Each started 3-second block counts as a cluster. Example: 7 s / 3 = 2.33, rounded up to
        // 3 clusters.
        int clusters = (int)Math.Ceiling(penaltyTime / TrackLimitClusterSeconds);
        return new PenaltyInfo("", penaltyTime, false, $"{clusters}{penaltyTime}");
    }

    public static int Urgency(PenaltyInfo? info)
    {
        string? type = info?.Type;
        if (type == "") return 3;
        if (type == "") return 1;
        return 0;
    }
}
