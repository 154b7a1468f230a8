namespace Minotra.Desktop.Services;

/// <summary>
/// Post-lap review: what went well, what didn't, what to drop. A clean lap actually compares
/// its corners against the ideal; a dirty one says so and bases its speed estimate on what the
/// driver did right. Pure: data in, words out.
/// </summary>
public sealed record LapReview(
    int Lap,
    float LapS,
    float ReferenceS,
    IReadOnlyList<CornerCompare> Corners,
    float IdealS,
    bool Clean,
    IReadOnlyList<CornerNote> Notes,
    int CornerCount,
    bool FirstLap);
