/*
 * Measured fuel and race-length inputs for CalculateTelemetryDriven, with a 2-litre default safety
 * reserve.
 */
namespace Minotra.Domain.Strategy;

public sealed record TelemetryStrategyInput(
    float FuelPerLap,
    float CurrentFuel,
    float? TankCapacity,
    float RaceLaps,
    float RaceTimeSeconds,
    float ReferenceLapTimeSeconds,
    float SafetyFuelLiters = 2f);
