using System.Text.Json.Serialization;

namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Per-call priority. Arbitration order: lower numeric value wins. Safety is
/// emitted only by universal-invariant rules; Critical from
/// driver-capability (LOW_FUEL, LOW_BATTERY); Strategic for plan-arc
/// decisions; Advisory for tactical fills/report; Info for narration.
/// </summary>
public enum BrainPriority
{
    /// <summary>
    /// Lower wins, so a zeroed or defaulted priority becomes Safety and outranks every other call.
    /// </summary>
    Safety = 0,
    Critical = 1,
    Strategic = 2,
    Advisory = 3,
    Info = 4,
}

/// <summary>
/// The driver's currently-running pace mode. Vertical axis: Normal is the
/// default; Save policies may mandate; Push is driver-initiable;
/// TargetLap is reserved for future use.
/// </summary>
public enum PaceMode
{
    Normal = 0,
    /// <summary>
    /// Push, Save and TargetLap are implicitly 1, 2 and 3; inserting before them renumbers.
    /// </summary>
    Push,
    Save,
    TargetLap,
}

/// <summary>
/// Brain-side tyre compound for the stint vocabulary. Distinct from
/// the YAMS core TyreCompound, which wire-couples to the YAMS enum
/// upstream — conflating the two would force the YAMS WAV pack to own a
/// non-YAMS concept.
/// </summary>
public enum TyreKind
{
    Dry = 0,
    Inter = 1,
    Wet = 2,
    /// <summary>A dry tyre; the same as <see cref="Dry"/>.</summary>
    Slick = Dry,
}

/// <summary>
/// Cross-plugin replan policy. Confirm presents the driver with an accept/
/// decline prompt; AutoApply lets trusted partners (e.g. iSessionMINOTRA)
/// silently accept.
/// </summary>
public enum ReplanPolicy
{
    /// <summary>
    /// Confirm is 0, so an unset policy prompts instead of auto-applying.
    /// </summary>
    Confirm = 0,
    AutoApply,
    /// <summary>Replans never apply on their own; the same as <see cref="Confirm"/>.</summary>
    Never = Confirm,
    /// <summary>A deviation from the plan is offered for confirmation; the same as <see cref="Confirm"/>.</summary>
    Deviation = Confirm,
    /// <summary>Replans apply on their own; the same as <see cref="AutoApply"/>.</summary>
    Auto = AutoApply,
    /// <summary>The same as <see cref="AutoApply"/>.</summary>
    Automatic = AutoApply,
    /// <summary>Replans apply after a caution, safety car, stop or red flag; the same as <see cref="AutoApply"/>.</summary>
    SignificantEvent = AutoApply,
}

/// <summary>
/// Active-mode event-log entry kind.
/// </summary>
public enum BrainEventKind
{
    PlanChanged = 0,
    /// <summary>
    /// Implicit numbering: appending keeps existing values, inserting shifts them.
    /// </summary>
    ReplanProposed,
    ReplanApplied,
    ReplanDeclined,
    LockOverridden,
    ModeChanged,
}

/// <summary>
/// Rolling-window signal-health summary surfaced on PlayerCarState.FeedHealth.
/// Live = nominal; Stale = source jitter above threshold (engine prefers
/// the synthetic path); Paused = engine time halted, fuel/energy projections
/// are no-ops; Spectating = CarIdx context switched, role is non-Active.
/// </summary>
public enum FeedHealth
{
    /// <summary>
    /// Live is 0, so a defaulted health reads as nominal.
    /// </summary>
    Live = 0,
    Stale = 1,
    Paused = 2,
    Spectating = 3,
    /// <summary>The game froze its readings, as while paused.</summary>
    Frozen = 4,
    /// <summary>No feed: the game is off or its readings stopped moving.</summary>
    Off = 5,
}

/// <summary>
/// Qualitative battle-pressure signal. Used for the cover/overcut
/// UX and arbitration hints.
/// </summary>
public enum BattleKind
{
    /// <summary>
    /// None is 0, the value when no battle is signalled.
    /// </summary>
    None = 0,
    Overcut,
    Cover,
}
