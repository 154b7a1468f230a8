namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// The live race facts the brain reads beside <see cref="CallInputs"/>: the rules, the
/// stint, the caution, the penalty, the car and the session, gathered by the engine each tick.
/// </summary>
public sealed record BrainContext(
    RaceRules Rules,
    bool RaceEnded,
    bool CautionActive,
    int StintLaps,
    float StintMinutes,
    int StopsOwed,
    BattleCall? Battle,
    int? CleanAirLap,
    bool JustPitted,
    CautionDecision? Caution,
    string CautionKind,
    PenaltyPlan? Penalty,
    bool RepairAtStop,
    int LapsRemaining,
    float? SaveToFlag,
    TyreKind? SwitchTyres,
    int FuelCriticalLaps,
    DriverSwap? Swap,
    int? TyreSetsLeft,
    FeedHealth Feed,
    CarTrouble? Trouble,
    TrackState? Track,
    PenaltyState? Penalties,
    RainForecast? Rain,
    SessionRun? Run,
    float? MinDriveMinutesLeft,
    bool FuelWontReachFlag);
