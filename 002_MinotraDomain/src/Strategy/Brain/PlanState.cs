namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// The driver's conditions on automatic planning, so the brain never silently changes
/// the goal and never acts against these. Null is free — the brain decides.
/// </summary>
/// <param name="Stops">exact number of stops to make</param>
/// <param name="BoxLap">box here (0 = stay out)</param>
/// <param name="FuelToAdd">exact fuel to add at every stop (L)</param>
/// <param name="ChangeTyres">force tyre change on/off at every stop; null = tyre-management rule decides</param>
/// <param name="Compound">force this compound at every tyre stop (soft/medium/hard)</param>
/// <param name="Repair">force bodywork repair on/off at every stop; null = used only when driving needs it</param>
/// <param name="Pace">force the driving pace</param>
/// <param name="FuelSave">force fuel-save driving on/off</param>
/// <param name="Caution">how safety cars and full-course yellows are assumed</param>
public sealed record PlanLocks(
    int? Stops = null,
    int? BoxLap = null,
    float? FuelToAdd = null,
    bool? ChangeTyres = null,
    string? Compound = null,
    bool? Repair = null,
    PaceMode? Pace = null,
    bool? FuelSave = null,
    CautionPolicy Caution = CautionPolicy.Auto)
{
    public static readonly PlanLocks None = new();

    /// <summary>
    /// Any lock set; a caution policy other than Auto counts as a lock.
    /// </summary>
    public bool Any =>
        Stops.HasValue || BoxLap.HasValue || FuelToAdd.HasValue || ChangeTyres.HasValue || Compound != null ||
        Repair.HasValue || Pace.HasValue || FuelSave.HasValue || Caution != CautionPolicy.Auto;
}

/// <summary>
/// The driver's settings on the strategy brain: its mode, how replans are applied,
/// and whether advisories are spoken.
/// </summary>
/// <param name="Mode">how far the brain may act on its own</param>
/// <param name="Replan">whether replans wait for confirmation or apply on their own</param>
/// <param name="SpeakAdvisories">speak advisory calls aloud</param>
public sealed record BrainSettings(
    BrainMode Mode = BrainMode.Auto,
    ReplanPolicy Replan = ReplanPolicy.Confirm,
    bool SpeakAdvisories = true)
{
    public static readonly BrainSettings Default = new();
}

/// <summary>
/// The brain's live plan state: its mode, the driver's locks, a replan waiting for
/// confirmation, and a trail of what the brain decided.
/// </summary>
public sealed class PlanState
{
    public BrainMode Mode { get; private set; } = BrainMode.Auto;

    /// <summary>The driver's locks, replaced wholesale by each <see cref="SetLocks"/>.</summary>
    public PlanLocks Locks { get; private set; } = PlanLocks.None;

    /// <summary>
    /// A recommended-but-not-yet-applied replanning change, surfaced as a confirmable
    /// advisory — never silently swapped underneath the driver, because in this
    /// product the plan is part of the experience, not a behind-the-scenes detail.
    /// Null when there's nothing pending.
    /// </summary>
    public BrainCall? PendingReplan { get; private set; }

    /// <summary>
    /// Locks count only outside Auto. In Auto they are kept but ignored, and they come back when
    /// the mode changes.
    /// </summary>
    public PlanLocks EffectiveLocks => Mode != BrainMode.Auto ? Locks : PlanLocks.None;

    /// <summary>
    /// The recent decision trail, oldest first — kept separate from the one spoken
    /// <see cref="BrainCall"/> so the session log shares one record of what the brain
    /// decided and why instead of re-deriving it.
    /// </summary>
    public IReadOnlyList<BrainEvent> History => _history;

    private readonly List<BrainEvent> _history = new();

    public void SetMode(BrainMode mode)
    {
        // Setting the same mode logs nothing and keeps any pending replan.
        if (mode == Mode)
        {
            return;
        }

        Mode = mode;
        // A replan proposed under the old mode is dropped without a history entry.
        PendingReplan = null;
        _history.Add(new BrainEvent(BrainEventKind.ModeChanged, BrainPriority.Info, mode.ToString()));
    }

    public void SetLocks(PlanLocks locks)
    {
        // Records compare by value, so setting equal locks logs nothing.
        if (locks == Locks)
        {
            return;
        }

        Locks = locks;
        _history.Add(new BrainEvent(BrainEventKind.PlanChanged, BrainPriority.Info, "driver set"));
    }

    /// <summary>
    /// Proposes a replanning change. A safety reason, or Auto mode under
    /// <see cref="ReplanPolicy.AutoApply"/>, applies it at once and returns true.
    /// Otherwise the change is held pending for the driver's confirmation and false is
    /// returned; proposing the same pending change again records nothing new.
    /// </summary>
    public bool ProposeReplan(BrainCall replan, ReplanPolicy policy)
    {
        // A safety reason applies the change in every mode and under either policy.
        bool autoApply = BrainReason.IsSafety(replan.Reason) ||
                         (Mode == BrainMode.Auto && policy == ReplanPolicy.AutoApply);

        if (autoApply)
        {
            // Applying drops any pending replan, even one for a different change.
            PendingReplan = null;
            _history.Add(new BrainEvent(BrainEventKind.ReplanApplied, replan.Priority, replan.Reason, replan.Facts));
            return true;
        }

        // Duplicates are matched on Reason and Kind only. The older pending call, with its facts,
        // stays in place.
        if (PendingReplan?.Reason == replan.Reason && PendingReplan.Kind == replan.Kind)
        {
            return false;
        }

        PendingReplan = replan;
        // A proposal is logged at Advisory priority, whatever the call's own priority.
        _history.Add(new BrainEvent(BrainEventKind.ReplanProposed, BrainPriority.Advisory, replan.Reason, replan.Facts));
        return false;
    }

    public BrainCall? AcceptReplan()
    {
        var pending = PendingReplan;
        if (pending is null)
        {
            return null;
        }

        PendingReplan = null;
        _history.Add(new BrainEvent(BrainEventKind.ReplanApplied, pending.Priority, pending.Reason, pending.Facts));
        return pending;
    }

    public void DeclineReplan()
    {
        var pending = PendingReplan;
        if (pending is null)
        {
            return;
        }

        PendingReplan = null;
        _history.Add(new BrainEvent(BrainEventKind.ReplanDeclined, BrainPriority.Info, pending.Reason, pending.Facts));
    }

    /// <summary>
    /// Unlike a decline, withdrawing leaves no history entry.
    /// </summary>
    public void WithdrawReplan() => PendingReplan = null;

    public void Reset()
    {
        // Mode and Locks survive a reset.
        PendingReplan = null;
        _history.Clear();
    }
}

#region Tyre choice (brain)
/// <summary>
/// Which kind of tyre a compound name denotes, which kind the conditions want,
/// and whether a switch between them is worth making.
/// </summary>
public static class TyreChoice
{
    public static TyreKind Fitted(string compound, int rainTyres)
    {
        // Inter is checked first, so a name containing "inter" stays Inter even when rainTyres is
        // positive.
        if (compound.Contains("inter", StringComparison.OrdinalIgnoreCase))
        {
            return TyreKind.Inter;
        }

        if (compound.Contains("wet", StringComparison.OrdinalIgnoreCase)
            || compound.Contains("rain", StringComparison.OrdinalIgnoreCase) || rainTyres > 0)
        {
            return TyreKind.Wet;
        }

        return TyreKind.Dry;
    }

    /// <summary>
    /// The kind the recommendation names; an inter falls back to a wet when inters
    /// are not available.
    /// </summary>
    public static TyreKind Wanted(string? recommended, bool intersAvailable)
    {
        // The match is exact and case-sensitive; null or any other text means Dry.
        return recommended == "wet" ? TyreKind.Wet
            : recommended == "inter" ? (intersAvailable ? TyreKind.Inter : TyreKind.Wet)
            : TyreKind.Dry;
    }

    /// <summary>
    /// The switch to make, if any: none when the fitted kind is already wanted, none
    /// towards a drier tyre while it is raining, and none towards a wetter tyre while
    /// it is not.
    /// </summary>
    /// <returns>The kind to switch to, or null to stay on the fitted tyre.</returns>
    public static TyreKind? SwitchTo(TyreKind fitted, TyreKind wanted, bool raining)
    {
        // The comparisons treat a lower TyreKind value as the drier tyre, so the enum order has to
        // run from dry to wet.
        return fitted == wanted ? null
            : raining && wanted < fitted ? null
            : !raining && wanted > fitted ? null
            : wanted;
    }

    public static string Name(TyreKind k)
    {
        return k switch { TyreKind.Inter => "inter", TyreKind.Wet => "wet", _ => "dry" };
    }
}
#endregion

#region Track-temperature trend
/// <summary>
/// The race's running track-temperature trend, fitted over the last laps.
/// </summary>
public sealed class TrackTempTrend
{
    private const int Window = 8;
    public const float FalloffPerDegree = 0.02f;

    private readonly List<float> _recent = new();

    /// <summary>Call on every committed lap; readings of zero or below are ignored.</summary>
    public void LapCompleted(float roadTempC)
    {
        // Non-positive readings are treated as missing, so they neither enter the window nor push
        // old readings out.
        if (roadTempC <= 0f)
        {
            return;
        }

        _recent.Add(roadTempC);
        // Only the last Window readings are kept, and the oldest is dropped first, so index 0 is
        // always the oldest reading in the fit.
        while (_recent.Count > Window)
        {
            _recent.RemoveAt(0);
        }
    }

    /// <summary>
    /// Least-squares slope in degrees per lap (negative = cooling); null until
    /// four laps are in window.
    /// </summary>
    public float? PerLap
    {
        get
        {
            int n = _recent.Count;
            if (n < 4)
            {
                return null;
            }

            // The x values are the window indices 0..n-1, so their mean is (n-1)/2. Readings 30,
            // 29.5, 29, 28.5 give a slope of -0.5.
            float meanX = (n - 1) / 2f;
            float meanY = _recent.Average();
            float num = 0f, den = 0f;
            for (int i = 0; i < n; i++)
            {
                num += (i - meanX) * (_recent[i] - meanY);
                den += (i - meanX) * (i - meanX);
            }

            return den > 0f ? num / den : null;
        }
    }

    /// <summary>
    /// Multiplier the falloff model takes for laps ahead: shallower on a
    /// cooling read, steeper on a warming one, clamped.
    /// </summary>
    public float FalloffScale(int lapsAhead)
    {
        float slope = PerLap ?? 0f;
        // With no trend yet, or no laps ahead, the scale is neutral.
        if (lapsAhead <= 0 || PerLap is null)
        {
            return 1f;
        }

        // Worked example: cooling at 1 °C/lap, 10 laps ahead gives 1 + 0.02 * -1 * 10 / 2 = 0.9.
        // The result always lies within 0.7 to 1.3.
        return Math.Clamp(1f + FalloffPerDegree * slope * lapsAhead / 2f, 0.7f, 1.3f);
    }

    /// <summary>
    /// PerLap is null again until four new readings arrive.
    /// </summary>
    public void Reset() => _recent.Clear();
}
#endregion

#region Finish projection and rivals
/// <summary>
/// One competitor's standing and pace, for <see cref="FinishProjection"/>.
/// </summary>
/// <param name="Name">driver name</param>
/// <param name="GapToMe">how far behind the player, seconds (ahead cars read as negative)</param>
/// <param name="PaceDeltaPerLap">seconds per lap this driver's gap to the player changes by</param>
/// <param name="PredictedPitLap">rough lap this driver is expected to box at, if known</param>
/// <param name="Observed">true once the rival's data is captured rather than predicted</param>
/// <param name="StopsLeft">the rival's stops remaining, when known</param>
public sealed record RivalCar(
    string Name,
    float GapToMe,
    float PaceDeltaPerLap,
    int? PredictedPitLap,
    bool Observed,
    int? StopsLeft = null);

/// <summary>A direct fight worth committing to, named to the driver as it develops.</summary>
/// <param name="Kind">what to do</param>
/// <param name="Rival">the other driver</param>
/// <param name="BoxLap">lap to commit on</param>
/// <param name="GainSeconds">rough time gained over staying out, if nothing happens</param>
public sealed record BattleCall(BattleKind Kind, string Rival, int BoxLap, float GainSeconds);

/// <summary>
/// Where the player finishes if everything predictable plays out — the race-level
/// version of the per-lap call.
/// <para>
/// <paramref name="myTimePenaltySeconds"/> is the player's own pending penalty, added to
/// the player's race time as positive seconds.
/// </para>
/// </summary>
public static class FinishProjection
{
    /// <summary>Position by projected race time: each rival projected ahead adds one.</summary>
    /// <param name="field">everyone there are standings for, player excluded</param>
    /// <param name="lapsRemaining">race distance from now, counting the player's own</param>
    /// <param name="myStopsLeft">stops the player has left; also used for rivals whose count is unknown</param>
    /// <param name="pitLossSeconds">the loss per stop</param>
    /// <param name="myTimePenaltySeconds">the player's pending penalty, seconds (see above)</param>
    public static int Position(
        IReadOnlyList<RivalCar> field, int lapsRemaining, int myStopsLeft, float pitLossSeconds,
        float myTimePenaltySeconds = 0f)
    {
        // A negative distance returns 0, which is never a real position. Zero laps still ranks on
        // the current gaps and stop counts.
        if (lapsRemaining < 0)
        {
            return 0;
        }

        int passes = 0;
        foreach (var rival in field)
        {
            // A rival with an unknown stop count is assumed to match the player's, so it adds no
            // pit loss. Only the difference in stops counts; one extra rival stop adds one
            // pitLossSeconds to its gap.
            float ownSchedule = (rival.StopsLeft ?? myStopsLeft) - myStopsLeft;
            // Worked example: gap 5 s, pace delta -0.2 s/lap over 20 laps gives -4 s, and one
            // extra stop at 22 s gives 5 - 4 + 22 = 23 s, so the rival finishes behind.
            float projected = rival.GapToMe + (rival.PaceDeltaPerLap * lapsRemaining) + (ownSchedule * pitLossSeconds);
            // The player's penalty moves every rival closer. A rival 3 s behind, against a 5 s
            // penalty, reads -2 s and counts as ahead. A result of exactly zero counts as behind.
            if (projected - myTimePenaltySeconds < 0)
            {
                passes++;
            }
        }

        // An empty field gives position 1.
        return passes + 1;
    }
}
#endregion
