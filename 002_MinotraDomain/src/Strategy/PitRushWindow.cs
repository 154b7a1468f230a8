/*
 * Immutable record of a span of laps, with a count of rivals.
 */
namespace Minotra.Domain.Strategy;

public sealed record PitRushWindow(int OpenLap, int CloseLap, int RivalCount);
