namespace Minotra.Domain.Strategy;

/// <summary>
/// Inputs for race strategy planning.
/// Units: seconds, liters, laps.
/// </summary>
public sealed record SimulationInput(
    float LapsRemaining,
    float TimeRemainingSeconds,
    float ReferenceLapSeconds,
    float FuelPerLap,
    float TankCapacity,
    float PitDeltaSeconds,
    float FuelEffectPer10Kg,
    float TyreFalloffPer10Laps,
    float SafetyFuelLiters = 2.0f,
    float DamagePenaltySeconds = 0f,
    float FuelOnBoard = 0f,
    bool RefuelAllowed = true,
    int MinStops = 0,
    // Hybrid/ERS
    float EnergyPerLap = 0f,
    float EnergyOnBoard = 0f,
    float EnergyCapacity = 0f,
    // Tyres
    float TyreCliffLap = 0f,
    float TyreCliffAcceleration = 2.0f,
    int TyreAgeLaps = 0,
    int MaxStintLaps = 0,
    float PitLaneLossSeconds = 0f,
    // Fuel refill rate
    float RefuelSecondsPerLiter = 0f,
    float TyreChangeSeconds = 0f);

/// <summary>
/// One stint: laps run and fuel on board in liters at its start and end.
/// </summary>
public sealed record SimStint(int Laps, float FuelStart, float FuelEnd)
{
    /// <summary>The driver of a plan that names drivers; empty when the plan names none.</summary>
    public string Driver { get; init; } = "";

    /// <summary>The stint's driving time, when the plan knows it; 0 otherwise.</summary>
    public double Seconds { get; init; }

    /// <summary>Run on intermediates.</summary>
    public bool OnIntermediate { get; init; }

    /// <summary>Run on a soft wet-weather tyre.</summary>
    public bool OnSoftWeather { get; init; }
}

/// <summary>
/// One planned strategy: stop count, its stints, fuel needed in liters and total time in seconds.
/// </summary>
public sealed record StrategyCandidate(
    int Stops,
    IReadOnlyList<SimStint> Stints,
    float FuelNeededLiters,
    float TotalTimeSeconds)
{
    /// <summary>The same as <see cref="TotalTimeSeconds"/>.</summary>
    public float TotalSeconds => TotalTimeSeconds;

    /// <summary>The same as <see cref="Stops"/>.</summary>
    public int StopCount => Stops;

    /// <summary>Time lost in the pits over all stops, in seconds; 0 when not worked out.</summary>
    public float InPitsSeconds { get; init; }

    /// <summary>Fuel left over at the end of each stint, in liters.</summary>
    public float[] FuelEnds => Stints.Select(s => s.FuelEnd).ToArray();
}
