// Table of named radio call kinds.
namespace Minotra.Desktop.Services;

/// <summary>Kinds of the lap-by-lap calls: damage, pit, sector and battle calls.</summary>
public static class InGameLapFeed
{
    /// <summary>
    /// Kinds are matched by these string values; names may differ from values, for example
    /// KeepingIt2Gether.
    /// </summary>
    public const string DamagePuncture = "damage_puncture";
    public const string DamageAero = "damage_aero";
    public const string DamageEngine = "damage_engine";
    public const string DamageGearbox = "damage_gearbox";
    public const string DamageGeneric = "damage_generic";
    public const string DamageMinorAero = "damage_minor_aero";
    public const string DamageClear = "damage_clear";
    /// <summary>
    /// A value distinct from DamageClear; each kind stands for its own call.
    /// </summary>
    public const string DamageClearUnderline = "damage_clear_underline";
    public const string DriveLineFailed = "drive_line_failed";
    public const string PitMistake = "pit_mistake";
    public const string PitNotInWindow = "pit_not_in_window";
    public const string PitTyreChange = "pit_tyre_change";
    public const string YMinus = "y_minus";
    public const string OvertakeOpportunity = "overtake_opportunity";
    public const string DefendPosition = "defend_position";
    public const string NextVsMe = "next_vs_me";
    public const string BehindVsMe = "behind_vs_me";
    public const string GapToAheadUp = "gap_to_ahead_up";
    public const string GapToBehindDown = "gap_to_behind_down";
    public const string BestSector = "best_sector";
    public const string SectorOwn = "sector_own";
    public const string FastestLapCall = "fastest_lap";
    public const string TyreBubble = "tyre_bubble";
    public const string ReDeposit = "re_deposit";
    public const string CarUnfolding = "car_unfolding";
    public const string SlowDownTheTurns = "slow_down_the_turns";
    public const string KeepingIt2Gether = "keeping_it_together";
    public const string OlderRpm = "older_rpm";
    public const string BrakeEmergency = "brake_emergency";
}

/// <summary>Kinds of the race-control and engineer calls.</summary>
public static class InGameRaceRadio
{
    /// <summary>
    /// No value here repeats one in InGameLapFeed, so a kind string points to a single table.
    /// </summary>
    public const string Danger = "danger";
    public const string SafetyCarGreen = "safety_car_green";
    public const string SafetyCarIn = "safety_car_in";
    public const string CautionEnd = "caution_end";
    public const string Blue = "blue";
    public const string FullCourseYellow = "full_course_yellow";
    public const string EngineerPitNow = "engineer_pit_now";
    public const string EngineerPitConfirm = "engineer_pit_confirm";
    public const string EngineerBox = "engineer_box";
    public const string EngineerPlenty = "engineer_plenty";
    public const string EngineerConserve = "engineer_conserve";
}
