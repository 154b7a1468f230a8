namespace Minotra.Domain.Strategy.Brain;

/// <summary>The outcome of a decision pass: what limited it.</summary>
public sealed record DecisionOutcome(string LimitedBy)
{
    /// <summary>No decision made yet; fuel is the default limiter.</summary>
    public static readonly DecisionOutcome None = new("fuel");
}
