namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// One thing the team is asked to do, with the reason and the facts it was
/// decided from.
/// </summary>
public sealed record BrainCall(
    BrainCallKind Kind,
    BrainPriority Priority,
    string Reason,
    int? TargetLap = null,
    BrainFacts? Facts = null,
    bool IsOverride = false,
    bool IsAdvisory = false)
{
    /// <summary>The facts this decision was made from; empty when none were recorded.</summary>
    public BrainFacts FactsOrNone => Facts ?? BrainFacts.None;
}
