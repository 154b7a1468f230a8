namespace Minotra.Desktop.Services;

/// <summary>
/// One corner against the target, live: how much it has cost this session, how the brake point
/// and minimum speed compare to the shape, and the corner's current best. Built from rows
/// already on screen. Pure: data in, words out.
/// </summary>
public sealed record CornerLive(
    CoachCorner Corner,
    float LostS,
    float? BrakeDiffM,
    float MinSpeedDiffKmh);
