namespace Minotra.Domain.Strategy;

/// <summary>
/// Given our advantage over the car ahead right now and a CANDIDATE stop lap for them, what's
/// the projected gap once BOTH cars have stopped? The crossover — the latest lap at which
/// boxing still wins — falls out of sweeping that candidate over every stop lap we could take.
/// Pure, so every caller asks the same question.
/// </summary>
public static class UndercutProjection
{
    /// <summary>
    /// Gap (seconds, positive = we lead) after BOTH stops. Laps spent on different tyres
    /// count at <paramref name="freshGainPerLap"/> each; the earlier stopper pays
    /// <paramref name="outLapPenalty"/> on top.
    /// </summary>
    public static float GapAfterStops(float advantageNow, int ourStopIn, int rivalStopIn,
        float freshGainPerLap, float outLapPenalty)
    {
        // Positive means we stop first and run that many laps on fresher tyres. Negative gain per
        // lap counts as zero.
        var ownLaps = rivalStopIn - ourStopIn;
        var gaps = ownLaps * Math.Max(0f, freshGainPerLap);
        // Example: −0.5 s now, we stop in 2 and the rival in 5, gain 0.8, penalty 1.5. That gives
        // −0.5 + 2.4 − 1.5 = +0.4. Equal stop laps pay no penalty.
        var penalty = ownLaps > 0 ? -outLapPenalty : ownLaps < 0 ? outLapPenalty : 0f;
        return advantageNow + gaps + penalty;
    }

    /// <summary>
    /// Latest stop lap for us (no later than <paramref name="rivalStopIn"/> or
    /// <paramref name="maxLaps"/>) at which the projected gap after both stops is still in
    /// our favour (null = none wins).
    /// </summary>
    public static int? LatestWinningStop(float advantageNow, int rivalStopIn, float freshGainPerLap,
        float outLapPenalty, int maxLaps = 15)
    {
        // The sweep runs downward, so the first winner found is the latest. A negative rival stop
        // skips the loop and returns null.
        for (var candidate = Math.Min(rivalStopIn, maxLaps); candidate >= 0; candidate--)
            if (GapAfterStops(advantageNow, candidate, rivalStopIn, freshGainPerLap, outLapPenalty) > 0f)
                return candidate;
        return null;
    }
}
