using Minotra.Domain.Catalog;

namespace Minotra.Domain.Strategy;

/// <summary>Run-time degradation context one step above the bare OLS fit: a catalog tyre
/// compound profile (temperature factor and wear modifier), the live road temperature, and
/// the fuel-on-board weight relative to tank capacity. Multiplicative.</summary>
public sealed record DegradationFactors(
    float RoadTempC = 20f,
    CompoundProfile? Compound = null,
    float FuelOnBoardLiters = 0f,
    float FuelCapacityLiters = 0f,
    float FuelWeightPenaltyFraction = 0.15f,
    float CliffAcceleration = 2.0f)
{
    /// <summary>
    /// With no compound, every factor is 1 and the slope is left unchanged.
    /// </summary>
    public float TempFactor() => Compound?.TempFactor(RoadTempC) ?? 1f;
    /// <summary>
    /// The negated comparisons make a NaN load or capacity give 1 too. Half of a 100 L tank at 0.15
    /// gives 1 + 0.5 * 0.15 = 1.075.
    /// </summary>
    public float FuelFactor() =>
        !(FuelCapacityLiters > 0f) || !(FuelOnBoardLiters > 0f) ? 1f
            : 1f + (FuelOnBoardLiters / FuelCapacityLiters) * FuelWeightPenaltyFraction;
    public float CompoundModifier() => Compound?.WearModifier ?? 1f;
}
