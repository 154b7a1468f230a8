namespace Minotra.Domain.Strategy.Brain;

/// <summary>Caution response: box, stay out, or no call, with its reason and expected saving.</summary>
public sealed record CautionDecision(CautionAction Action, string Reason,
    float SavingSeconds = 0f);

/// <summary>
/// Stateless choice between boxing under a caution and staying out.
/// </summary>
public static class CautionPlanner
{
    public const string PitsClosed = "pits_closed";
    public const string NoStopNeeded = "no_stop_needed";
    public const string TooEarly = "too_early";
    public const string Policy = "policy";
    public const string Cheap = "cheap_stop";
    public const string NotWorth = "not_worth";

    /// <summary>Smallest saving that justifies spending a caution on a stop.</summary>
    public const float MinSavingSeconds = 5f;

    /// <summary>Pit-lane add per rival already boxed on this caution.</summary>
    public const float BusyLaneSecondsPerCar = 0.5f;

    /// <summary>
    /// Share of the green pit loss still paid under this flag; used when no
    /// measured ratio is given.
    /// </summary>
    public static float DefaultPaceRatio(string kind) => kind switch
    {
        Sc.Data.RawNames.SafetyCar => 0.45f,
        Sc.Data.RawNames.Vsc => 0.55f,
        Sc.Data.RawNames.FormationLap => 0.6f,
        _ => 1f,
    };

    /// <summary>
    /// Saving = pit loss minus what the window costs at this flag's pace,
    /// less the pit-lane add from rivalsPittingNow. Always boxes; Never
    /// stays out; otherwise boxes only when the stop fits and the saving
    /// clears MinSavingSeconds.
    /// </summary>
    public static CautionDecision Decide(string kind, int stopsOwed, int lapsRemaining,
        bool fits, bool justPitted, bool pitsClosed, float greenPitLossSeconds,
        float? measuredPaceRatio, CautionPolicy policy, int rivalsPittingNow = 0)
    {
        // Any other flag kind gets no call at all, not a stay-out.
        if (kind != Sc.Data.RawNames.SafetyCar
            && kind != Sc.Data.RawNames.Vsc
            && kind != Sc.Data.RawNames.FormationLap)
            return new(CautionAction.None, PaceAdvisor.None);

        // Closed pits and no owed stop answer before policy, so Always never boxes in those cases.
        if (pitsClosed) return new(CautionAction.StayOut, PitsClosed);
        if (stopsOwed <= 0) return new(CautionAction.StayOut, NoStopNeeded);
        // A fresh stop or the last laps (0 or 1 left) give no call; a negative lapsRemaining
        // passes this check.
        if (justPitted || lapsRemaining is >= 0 and <= 1)
            return new(CautionAction.None, PaceAdvisor.None);
        if (policy == CautionPolicy.Never) return new(CautionAction.StayOut, Policy);

        // A NaN or infinite measured ratio falls back to the flag default. The clamp keeps at
        // least 15% of the green loss paid.
        var ratio = measuredPaceRatio is float r && float.IsFinite(r)
            ? r : DefaultPaceRatio(kind);
        var pitLoss = float.IsFinite(greenPitLossSeconds)
            ? Math.Max(0f, greenPitLossSeconds) : 0f;
        // Example: a 22s green loss under the safety car (0.45) saves 12.1s. Two rivals boxing
        // take 1.0s, leaving 11.1s, over the 5s gate. At most three rivals count.
        var saving = Math.Max(0f, pitLoss * (1f - Math.Clamp(ratio, 0.15f, 1f))
            - Math.Min(3, Math.Max(0, rivalsPittingNow)) * BusyLaneSecondsPerCar);

        // Always boxes even when the stop doesn't fit or the saving is zero.
        if (policy == CautionPolicy.Always) return new(CautionAction.Box, Policy, saving);
        if (!fits) return new(CautionAction.StayOut, TooEarly, saving);
        return saving >= MinSavingSeconds
            ? new(CautionAction.Box, Cheap, saving)
            : new(CautionAction.None, NotWorth, saving);
    }
}
