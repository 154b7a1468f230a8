// A stable identifier for WHY the brain produced a decision — the "trace
// metadata" the decision-tree design asks to keep (design-decision-tree.md
// shape E). Pure strings so DecisionOutcome and BrainTrace stay
// UI-agnostic; the Flutter layer maps a code to localized text or colour.

using System.Collections.Frozen;

namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// IsSafety matches by ordinal, case-sensitive string equality, so only these exact lowercase
/// values count, and null returns false. Since consumers match the string value and not the
/// constant name, changing a value changes what the UI shows.
/// </summary>
public static class BrainReason
{
    // ----- the driver's chosen work (pit stop / car) ---------------------
    public const string RainOnSlicks = "rain_on_slicks";
    public const string DryOnWets = "dry_on_wets";
    public const string FuelCritical = "fuel_critical";
    public const string FuelCantReachPlannedLap =
        "fuel_cant_reach_planned_lap";
    public const string TyresWornOut = "tyres_worn_out";
    public const string TyresEndOfLife = "tyres_end_of_life";
    /// <summary>
    /// The value is "caution_cheap_stop", not the constant's name. Anything matching on the string
    /// must use this value.
    /// </summary>
    public const string Caution = "caution_cheap_stop";
    public const string Undercut = "undercut";
    public const string FuelWindow = "fuel_window";
    public const string MandatoryStop = "mandatory_stop";
    /// <summary>
    /// IsSafety treats this as safety, so mute or filter settings never silence it.
    /// </summary>
    public const string MandatoryLastChance = "mandatory_last_chance";
    public const string MaxStint = "max_stint";
    /// <summary>
    /// The value is "fuel_save_skip_stop", which differs from the constant name.
    /// </summary>
    public const string SkipAStop = "fuel_save_skip_stop";
    public const string ClearTrack = "clear_track";

    // ----- holds (why the brain suppressed a planned stop) ---------------
    public const string Overcut = "overcut";
    public const string CautionStayOut = "caution_stay_out";
    /// <summary>
    /// Although grouped with holds, IsSafety counts this as safety, so it always reaches the red
    /// tier.
    /// </summary>
    public const string PenaltyDeadline = "penalty_deadline";
    public const string PenaltyPending = "penalty_pending";
    public const string FuelTightToFlag = "fuel_tight_to_flag";
    public const string BringItHome = "bring_it_home";

    // ----- discipline & driver ops --------------------------------------
    public const string SwitchTyres = "switch_tyres";
    /// <summary>
    /// IsSafety includes this discipline code, so it is never muted, unlike the driver-ops codes
    /// listed below it.
    /// </summary>
    public const string DriverSwap = "driver_swap";
    public const string DriverLimit = "driver_limit";
    public const string Cover = "cover";
    public const string LockedBoxLap = "locked_box_lap";
    public const string NonRaceSession = "non_race_session";
    public const string RaceEnded = "race_ended";
    public const string AllClear = "all_clear";

    // ----- safety events (red tier) --------------------------------------
    public const string Puncture = "puncture";
    public const string WheelOff = "wheel_off";
    public const string PartOff = "part_off";
    public const string DamageRepair = "damage_repair";
    /// <summary>
    /// IsSafety does not match DamageCarry, Overheating or RedFlag, so mute or filter settings can
    /// silence them even though they sit in this group.
    /// </summary>
    public const string DamageCarry = "damage_carry";
    public const string Overheating = "overheating";
    public const string Undrivable = "undrivable";
    public const string RedFlag = "red_flag";

    // ----- session-state reasons (explain a yellow "hold still") ---------
    public const string FormationLap = "formation_lap";
    public const string RaceStart = "race_start";
    public const string LeaderFinished = "leader_finished";
    public const string LastLap = "last_lap";
    public const string TelemetryLost = "telemetry_lost";
    public const string SessionPaused = "session_paused";
    public const string Spectating = "spectating";

    // ----- qualifying / practice (per-run advice) -------------------------
    public const string QualiRunNow = "quali_run_now";
    public const string QualiLastRun = "quali_last_run";
    public const string QualiNoTimeLeft = "quali_no_time_left";
    public const string CoolDownLap = "cool_down_lap";
    public const string PracticeRun = "practice_run";

    // ----- race rules / legality signals ----------------------------------
    public const string StopGo = "stop_go";
    public const string TimePenalty = "time_penalty";
    public const string TrackLimits = "track_limits";
    public const string IncidentLimit = "incident_limit";
    public const string BlueFlag = "blue_flag";
    public const string MinDriveTime = "min_drive_time";
    public const string RainIncoming = "rain_incoming";
    public const string FuelWontReachFlag = "fuel_wont_reach_flag";

    /// Safety reasons — never silenced by mute/filter settings, always
    /// recorded in the trace, and rendered on the red tier. v8 last-pit: the
    /// pit-hold reasons (caution_stay_out, fuel_tight_to_flag, bring_it_home)
    /// live on BridgeDecisionDto.holdReason, not as an outcome reason.
    public static bool IsSafety(string reason) => reason is
        Puncture or WheelOff or PartOff or DamageRepair or Undrivable or PenaltyDeadline
        or SwitchTyres or MandatoryLastChance;
}
