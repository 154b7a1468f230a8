namespace Minotra.Domain.Strategy;

/// <summary>Result of the repair-vs-continue gate.</summary>
public sealed record RepairAdvice(string Kind, float LossToFlagS, float BreakEvenRepairS);

/// <summary>
/// Repair / continue advisory. The loss rate is the time lost per lap to
/// damage; the worst-part share is the most damaged part's wear.
///
/// Worth-it math: lapsLeft × lossPerLapS is what the damage costs to the
/// flag; the break-even is that loss minus the pit loss of a repair stop
/// (nothing is subtracted when a stop is planned anyway).
/// </summary>
public static class RepairDecision
{
    public const float MinLossPerLapS = 0.2f;
    public const float MinGainS = 5f;
    /// <summary>Worst-part share from which a large enough break-even calls
    /// for a repair stop; below it the advice is to continue.</summary>
    public const float BoxPart = 0.5f;
    public const float BoxBreakEvenS = 30f;
    /// <summary>Worst-part share past which an unplanned car is called in
    /// regardless of the time math.</summary>
    public const float SeverePart = 0.7f;

    public static RepairAdvice Evaluate(float lossPerLapS, int lapsLeft,
                                        float pitLossS, bool stopPlannedAnyway,
                                        float worstPart)
    {
        // No laps left gives no advice.
        if (lapsLeft <= 0) return null!;
        // Severe damage without a planned stop: call the repair outright.
        if (worstPart >= SeverePart && !stopPlannedAnyway)
            return new RepairAdvice(RepairKind.Box, Math.Max(0, lossPerLapS) * lapsLeft, 0);
        // Checked only after the severe-damage call, so a severely damaged car with no planned
        // stop is called in even at a low loss rate.
        if (lossPerLapS < MinLossPerLapS) return null!;
        float lossToFlag = lossPerLapS * lapsLeft;
        // At 0.8 s per lap over 40 laps, the loss is 32 s. With a 25 s pit loss the break-even is
        // 7 s. That clears MinGainS but not BoxBreakEvenS, so the advice is to continue.
        float breakEven = Math.Max(0, lossToFlag - (stopPlannedAnyway ? 0 : pitLossS));
        if (breakEven < MinGainS) return new RepairAdvice(RepairKind.NotWorth, lossToFlag, 0);
        // A stop that happens anyway adds no pit loss, so any worthwhile repair goes there.
        if (stopPlannedAnyway) return new RepairAdvice(RepairKind.AtPlannedStop, lossToFlag, breakEven);
        if (worstPart >= BoxPart && breakEven >= BoxBreakEvenS)
            return new RepairAdvice(RepairKind.Box, lossToFlag, breakEven);
        return new RepairAdvice(RepairKind.Continue, lossToFlag, breakEven);
    }
}
