namespace Minotra.Domain.Data;

/// <summary>
/// Groups one game's name with read-only lists of its cars, tracks and conditions.
/// </summary>
public sealed record GameData(
    string Game,
    IReadOnlyList<CarModelInfo> Cars,
    IReadOnlyList<TrackInfo> Tracks,
    IReadOnlyList<TrackCondition> Conditions);
