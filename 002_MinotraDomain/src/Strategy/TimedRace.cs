using System;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Laps until the chequered flag in a timed race: own pace projected over what
/// the leader's pace leaves of the clock, hence "about".
/// </summary>
public static class TimedRace
{
    /// <summary>Whole laps left (>= 0), or -1 with no pace yet.</summary>
    public static int LapsRemaining(
        float timeLeft, float myPace, float myFrac,
        float? leaderPace, float leaderFrac, float pitSeconds = 0f)
    {
        if (timeLeft <= 0 || myPace <= 0) return -1;
        // Example: 100 s left, leader at 90 s/lap and 0.5 into a lap: ceil(1.61) = 2, so 2·90 − 45
        // = 135 s. The −0.001 keeps an exact boundary from adding a lap.
        var clock = timeLeft;
        // The leader finishes the lap in which the clock expires.
        if (leaderPace is { } lp && lp > 0)
            clock = MathF.Ceiling(timeLeft / lp + leaderFrac - 0.001f) * lp - leaderFrac * lp;
        // The planned stop costs its time straight off the clock.
        return (int)MathF.Ceiling((Math.Max(0f, clock - pitSeconds)) / myPace + myFrac - 0.001f);
    }
}
