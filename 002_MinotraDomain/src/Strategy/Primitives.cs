namespace Minotra.Domain.Strategy;

/// <summary>
/// One car on track, as a driver recognises it - the number on it,
/// the place it's running and what the class is called - rather
/// than rFactor's slot indexing.
/// </summary>
/// <param name="Index">rFactor's slot index.</param>
/// <param name="Name">Driver name.</param>
/// <param name="Number">Car number.</param>
/// <param name="Position">Overall position, 1-based.</param>
/// <param name="ClassPosition">Position within <paramref name="ClassName"/>, 1-based.</param>
/// <param name="ClassColor">The colour of the car's class.</param>
/// <param name="Laps">Completed laps.</param>
/// <param name="GapToLeader">Seconds behind the overall leader.</param>
/// <param name="LastLapSeconds">Last completed lap.</param>
/// <param name="BestLapSeconds">Best lap so far this session, per car.</param>
/// <param name="InPit">Whether the car is in the pits.</param>
/// <param name="IsPlayer">Whether this is the player's own car.</param>
/// <param name="TrackPercent">Fraction of the lap, <c>0</c> to <c>1</c>.</param>
/// <param name="CarId">
/// rFactor's car id. Unlike <paramref name="Index"/> it isn't a
/// position in the list.
///
/// <c>-1</c> from callers that don't carry it.
/// </param>
/// <param name="ClassName">What rFactor calls the class; empty when not given.</param>
public sealed record CarTiming(
    int Index,
    string Name,
    int Number,
    int Position,
    int ClassPosition,
    string ClassColor,
    int Laps,
    float GapToLeader,
    float LastLapSeconds,
    float BestLapSeconds,
    bool InPit,
    bool IsPlayer,
    float TrackPercent,
    int CarId = -1,
    string ClassName = "");

/// <summary>
/// A neighbour as the player would see it on screen - the car and how
/// far from them it is in time.
/// </summary>
/// <param name="GapSeconds">Gap from the player, in seconds.</param>
public sealed record RelativeCar(CarTiming Car, float GapSeconds);

/// <summary>
/// Where the player would come out on track after a service.
/// </summary>
/// <param name="Position">Predicted field position on rejoining.</param>
/// <param name="PositionsLost">How many positions the service costs.</param>
/// <param name="Ahead">The car just ahead on rejoining.</param>
/// <param name="Behind">The car just behind on rejoining.</param>
/// <param name="PitLossSeconds">The time lost to the stop that the prediction was built from.</param>
public sealed record RejoinPrediction(
    int Position,
    int PositionsLost,
    RelativeCar? Ahead,
    RelativeCar? Behind,
    float PitLossSeconds);
