namespace Minotra.Domain.Data;

/// <summary>
/// Represents a track surface condition with its multiplier.
/// </summary>
public sealed record TrackCondition(
    string Name,
    float Multiplier
);
