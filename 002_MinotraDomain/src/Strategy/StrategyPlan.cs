/*
 * Holds one computed race strategy as an immutable record.
 */
using System.Collections.Generic;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Race-wide totals sit alongside the per-stint breakdown in Stints; LapsPerStint is a float while
/// TotalLaps is a whole number.
/// </summary>
public sealed record StrategyPlan(
    float FuelPerLap,
    float LapsPerStint,
    int Stops,
    int TotalLaps,
    float TotalFuel,
    float TotalTyrePenaltySeconds,
    float TotalPitDeltaSeconds,
    float EstimatedRaceTimeSeconds,
    IReadOnlyList<StintPlan> Stints,
    string Note);
