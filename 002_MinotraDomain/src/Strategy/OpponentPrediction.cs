using System;

namespace Minotra.Domain.Strategy;

/// <summary>
/// A null PredictedPitLap or StopsLeft leaves that value unset.
/// </summary>
public sealed record OpponentPrediction(
    int Index,
    string Name,
    int Position,
    int Laps,
    int? PredictedPitLap,
    int ObservedStints,
    string StrategyClass,
    float? PaceGapToPlayerSeconds,
    bool InPitRush,
    int RaceNumber = 0,
    int CarId = -1,
    bool Estimated = false,
    int? StopsLeft = null)
{
    /// <summary>The same as <see cref="PredictedPitLap"/>.</summary>
    public int? PitLap => PredictedPitLap;

    /// <summary>The same as <see cref="Name"/>: the driver's name.</summary>
    public string DriverName => Name;
}
