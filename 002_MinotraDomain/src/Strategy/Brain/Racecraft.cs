namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Timing moves that decide a race without needing a pace edge. An overcut
/// stays out while the car ahead makes its stop, so its out-lap lands in clean
/// air; a cover closes visibly on a car and takes the next lap to stop under
/// it, killing that rival's overcut while the gap is already there to cover.
/// Pure calculators.
/// </summary>
public static class Racecraft
{
    public const float TrafficGapSeconds = 1.5f;
    public const float TrafficCostPerCar = 1f;

    /// <summary>
    /// Only a car ahead (negative GapToMe) predicted to stop this lap or next qualifies, and the
    /// call boxes the lap after it. Example: rival 1.0s ahead with a 20s pit loss rejoins at gap
    /// 19. Two other cars within 1.5s of 19, a 1.5s warm-up and a 0.8s/lap tyre gain give 1.5 + 2 -
    /// 0.8 - 1.0 = 1.7s.
    /// </summary>
    public static BattleCall? Overcut(int currentLap, RivalCar ahead, float pitLossSeconds,
        float freshTyreGainPerLap, float warmupCostSeconds, IReadOnlyList<RivalCar> field)
    {
        int rivalPitLap;
        if (ahead.GapToMe >= 0 || ahead.PredictedPitLap is not int p || p > currentLap + 1 || p < currentLap)
            return null;
        rivalPitLap = p;

        var rivalUnderMe = -ahead.GapToMe;
        var aheadLoss = -rivalUnderMe + pitLossSeconds;
        // Cars near the rival's rejoin point cost it time; at most three count.
        var behind = field.Count(c => c.Name != ahead.Name
            && Math.Abs(c.GapToMe - aheadLoss) < TrafficGapSeconds);
        var gain = warmupCostSeconds
            + Math.Min(3, behind) * TrafficCostPerCar
            - freshTyreGainPerLap
            - rivalUnderMe;
        return gain > 0 && float.IsFinite(gain)
            ? new(BattleKind.Overcut, ahead.Name, rivalPitLap + 1, gain)
            : null;
    }

    public static BattleCall? Cover(int currentLap, RivalCar behind, int myPlannedLap,
        int? windowOpen, int? windowClose, float freshTyreGainPerLap,
        float outLapCostSeconds)
    {
        if (behind.GapToMe <= 0 || behind.PredictedPitLap is not int rivalLap
            || rivalLap <= currentLap || rivalLap >= myPlannedLap)
            return null;
        // Each lap between the rival's stop and mine earns the fresh-tyre gain. Example: rival
        // stops lap 20, mine lap 25, 0.6s/lap, 1.2s gap, 1s out-lap: 3 - 1.2 - 1 = 0.8s.
        var gain = (myPlannedLap - rivalLap) * freshTyreGainPerLap
            - behind.GapToMe - outLapCostSeconds;
        if (gain <= 0 || !float.IsFinite(gain)) return null;
        // rivalLap already exceeds currentLap, so this is the rival's stop lap. A null window
        // bound leaves that side open.
        var lap = Math.Max(currentLap + 1, rivalLap);
        if (windowOpen is int open && lap < open) return null;
        if (windowClose is int close && lap > close) return null;
        return new(BattleKind.Cover, behind.Name, lap, gain);
    }

    /// <summary>
    /// Later lap in the window whose projected out-lap clears every rival not
    /// yet pitted by then; null when the earliest lap is already clear or no
    /// later lap in [windowOpen, windowClose] is.
    /// </summary>
    public static int? CleanAirLap(int currentLap, int windowOpen, int windowClose,
        float pitLossSeconds, IReadOnlyList<RivalCar> field)
    {
        if (field.Count == 0 || windowClose < windowOpen) return null;

        var first = Math.Max(windowOpen, currentLap + 1);
        if (Clear(first)) return null;
        for (var lap = first + 1; lap <= windowClose; lap++)
            if (Clear(lap)) return lap;
        return null;

        bool Clear(int lap)
        {
            var offset = lap - currentLap;
            // A rival predicted to pit on this very lap is not traffic. Others count when their
            // gap, moved by pace delta over the offset, lands within 1.5s of the pit loss.
            return !field.Any(r => (r.PredictedPitLap is not int pl || pl > lap)
                && Math.Abs(r.GapToMe + r.PaceDeltaPerLap * offset - pitLossSeconds)
                    < TrafficGapSeconds);
        }
    }
}
