/*
 * Holds the result of LiveStrategyMath.PitWindow, whose window laps are zero when no stop is
 * required.
 */
namespace Minotra.Domain.Strategy;

public readonly record struct PitWindow(
    bool PitRequired,
    float DeficitLiters,
    int LapsOfFuelLeft,
    int WindowOpenLap,
    int WindowCloseLap,
    int? PlannedLapsLeft);
