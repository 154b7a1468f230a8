/*
 * Records one lap's per-corner wear and remaining life, with a clean-lap flag.
 */
namespace Minotra.Domain.Strategy;

public sealed record TyreWearLap(int Lap, float[] Lost, bool Clean, float[] Life);
