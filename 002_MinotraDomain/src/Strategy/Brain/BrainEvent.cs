namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// A situation event recorded with a decision.
/// </summary>
public sealed record BrainEvent(
    BrainEventKind Kind,
    BrainPriority Priority,
    string Reason,
    BrainFacts? Facts = null);
