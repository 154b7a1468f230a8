namespace Minotra.Domain.Strategy;

/// <summary>
/// Laps is a whole count, while fuel and times stay fractional.
/// </summary>
public sealed record StintPlan(
    int StintNumber,
    int Laps,
    float FuelLiters,
    float AvgLapTimeSeconds,
    float TyrePenaltySeconds)
{
    /// <summary>A stint with no set length: it runs to the flag.</summary>
    public bool OpenEnded => Laps <= 0;

    /// <summary>Stops made before this stint.</summary>
    public int Stops => StintNumber - 1;
}
