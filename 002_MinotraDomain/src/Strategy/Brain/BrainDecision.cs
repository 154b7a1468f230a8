namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// The outcome of one decision pass. <see cref="Call"/> is what the team
/// should do now; <see cref="Advisory"/> is an optional lookahead call.
/// </summary>
public sealed record BrainDecision(
    BrainCall Call,
    BrainCall? Advisory,
    IReadOnlyList<BrainEvent> Events,
    PaceMode Pace = PaceMode.Normal,
    string PaceReason = "")
{
    /// <summary>A decision with no events, at normal pace.</summary>
    public static BrainDecision Of(BrainCall call, BrainCall? advisory = null) =>
        new(call, advisory, Array.Empty<BrainEvent>());
}
