namespace Minotra.Domain.Stints;

/// <summary>One pit-to-pit stint (a run on a fixed fuel tank).</summary>
public sealed record Stint(
    int Number,
    int Laps,
    int FuelStart,
    int FuelEnd,
    float FuelUsed,
    float BestLapSeconds,
    float AvgLapSeconds,
    int LapTimeCount,
    bool InProgress,
    bool HadPitStop)
{
    /// <summary>
    /// Timed laps only: zero when no lap carried a positive time, so a stale average never shows.
    /// </summary>
    public float AvgLapSecondsOrZero => LapTimeCount > 0 ? AvgLapSeconds : 0f;
}
