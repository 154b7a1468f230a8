using Minotra.Domain.Strategy;

namespace Minotra.Desktop.Services;

/// <summary>Deterministic inputs for one planning run.</summary>
public sealed record StrategyInputs(float FuelPerLap, float TankCapacity, float PitLossSeconds, bool PitLossMeasured,
    int LapsRemaining, float ReferenceLapSeconds, float FalloffPer10Laps = 0f, float FuelEffectPer10Kg = 0f,
    float DamagePenaltySeconds = 0f, float FuelOnBoard = 0f, bool RefuelAllowed = true, int MinStops = 0,
    int MaxStintLaps = 0);
