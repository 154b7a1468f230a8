namespace Minotra.Domain.Strategy;

/// <summary>
/// Laps is a whole count, while fuel and times stay fractional.
/// </summary>
public sealed record StintPlan(
    int StintNumber,
    int Laps,
    float FuelLiters,
    float AvgLapTimeSeconds,
    float TyrePenaltySeconds);
