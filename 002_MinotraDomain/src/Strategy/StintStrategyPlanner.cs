namespace Minotra.Domain.Strategy;

/// <summary>The ways the stint plan can be split; the strategy run puts the hard tyre on every stint.</summary>
public static class StintStrategyPlanner
{
    public const string Balanced = "Balanced stints";
    public const string Front = "Strategy run (front-loaded)";
}
