namespace Minotra.Domain.Strategy;

/// <summary>Fuel figures under the race's fuel-use multiplier.</summary>
public static class FuelWin
{
    /// <summary>
    /// How far a liter goes against normal use: 1 at a multiplier of 1, 0.5 when the race burns
    /// fuel twice as fast. A multiplier of 0 or below counts as normal use.
    /// </summary>
    public static float Efficiency(float fuelMultiplier) => fuelMultiplier > 0f ? 1f / fuelMultiplier : 1f;
}
