/*
 * Immutable race inputs: race length as both laps and seconds, a reference lap time, and safety
 * fuel that defaults to 2 liters.
 */
namespace Minotra.Domain.Strategy;

public sealed record StrategyInput(
    string GameId,
    string CarKey,
    string TrackName,
    string ConditionName,
    TyreSetCondition TyreSet,
    float RaceLaps,
    float RaceTimeSeconds,
    float ReferenceLapTimeSeconds,
    float SafetyFuelLiters = 2f);
