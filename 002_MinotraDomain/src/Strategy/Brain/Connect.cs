/*
 * Gives the brain's reason codes, compound facts, the pace limiter and the risk-call details as
 * string constants, so the code that writes a reason and the wording that reads it agree on one
 * spelling. The codes are compared as plain text. All 54 reason codes, from ReasonMust to
 * ReasonLimiter, hold distinct values, so no two reasons can be taken for one another.
 */
namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// The reason codes <see cref="BrainCallText"/> words, equal to the reasons
/// <see cref="StrategyBrain"/> writes into <see cref="BrainCall.Reason"/>, with the fact values
/// the wording tests. Codes the brain does not write yet keep a name of their own.
/// </summary>
public static class Connect
{
    /// <summary>
    /// Reason codes are bare snake_case words without the call_kind_ prefix that the call kinds in
    /// Lit and DebriefCallKind carry, so a reason never equals a kind.
    /// </summary>
    public const string ReasonMust = "mandatory_serve";
    public const string ReasonCrossover = "switch_compound";
    public const string ReasonDrying = "track_drying";
    public const string ReasonShort = "fuel_now";
    public const string ReasonRunsOut = "fuel_wont_reach";
    public const string ReasonDamage = "repair_now";
    public const string ReasonLoses = "stop_loses_time";
    public const string ReasonDeadline = "stint_limit";
    public const string ReasonSets = "set_gain";
    public const string ReasonRisk = "call_risk";
    public const string ReasonWatch = "watch_gap";
    /// <summary>
    /// Clear holds clear_track, while ReasonClearTrack holds cost_of_going_off; code that matches a
    /// reason must use the value, not guess it from the constant's name.
    /// </summary>
    public const string Clear = "clear_track";
    public const string ReasonSave = "hold_save_run";
    public const string ReasonRuns = "end_in_sight";
    public const string ReasonWins = "stop_worth";
    public const string ReasonRain = "rain_coming";
    public const string ReasonCaution = "caution_box";
    public const string ReasonConfirm = "limit_fix_now";
    public const string ReasonUndercut = "undercut";
    /// <summary>
    /// Window's value is window_open, the kind call_kind_window_open without its prefix; the two
    /// are different strings.
    /// </summary>
    public const string Window = "window_open";
    public const string ReasonCover = "cover";
    public const string ReasonOvercut = "overcut";
    /// <summary>
    /// ReasonWindowCloses holds mandatory_stop, unlike ReasonMust's mandatory_serve.
    /// </summary>
    public const string ReasonWindowCloses = "mandatory_stop";
    public const string ReasonSaves = "fuel_save";
    public const string ReasonClearTrack = "cost_of_going_off";
    public const string ReasonNoChange = "hold_hold";
    public const string ReasonTalk = "box_on_plan";
    public const string ReasonFork = "caution_stay_out";
    public const string ReasonRow = "field_bunched";
    public const string ReasonMonaco = "track_position";
    public const string ReasonNotEnough = "strategy_gain";
    public const string ReasonLast = "keep_it_clean";
    public const string ReasonMew = "leader_flag_soon";
    public const string ReasonFull = "full_tank";
    public const string ReasonDelay = "delay_stop";
    public const string ReasonProtect = "protect_tyres";
    public const string ReasonWait = "hold_stop_ahead";
    public const string ReasonFire = "tyre_now";
    public const string ReasonTransfer = "swap_due";
    public const string ReasonRelief = "leader_finished";
    public const string ReasonRaced = "race_around";
    public const string ReasonFinish = "return_last";
    public const string ReasonStay = "swap_min_drive";
    public const string ReasonFloor = "every_lap_counts";
    public const string ReasonStretch = "hold_out_lap_practice";
    public const string ReasonRun = "return_lane";
    public const string ReasonPenalty = "penalty_window";
    public const string ReasonOverlap = "time_loss_eaten";
    public const string ReasonGo = "lap_deleted";
    public const string ReasonLimits = "incidents_low";
    public const string ReasonBet = "safe_stay_out";
    public const string ReasonEnough = "race_done";
    public const string ReasonQuit = "clock_ends";
    public const string ReasonLimiter = "limiter_decides";

    /// <summary>Compound facts, as <see cref="TyreChoice.Name"/> writes them.</summary>
    public const string CompoundWet = "wet";
    /// <summary>
    /// These are the same texts as Lit's drying-advice values, wet and inter, so a compound name
    /// and a wanted compound compare equal as plain strings.
    /// </summary>
    public const string CompoundInter = "inter";

    /// <summary>The limiter when pace rather than fuel limits the stint.</summary>
    public const string LimiterPace = "pace";

    /// <summary>Details of a risk call.</summary>
    public const string DetWarnings = "warnings";
    /// <summary>
    /// Risk-call details are kept apart from reasons: DetKeep's keep_clean is a different string
    /// from ReasonLast's keep_it_clean.
    /// </summary>
    public const string DetLimits = "limits";
    public const string DetKeep = "keep_clean";
}
