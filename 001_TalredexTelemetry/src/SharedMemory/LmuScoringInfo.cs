namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// The session part of LMU's scoring block (ScoringInfoV01). Times are seconds, distances metres,
/// temperatures °C.
/// </summary>
public sealed record LmuScoringInfo
{
    public string TrackName { get; init; } = "";
    /// <summary>S397 session code: 0 test day, 1-4 practice, 5-8 qualifying, 9 warm-up, 10-13 race.</summary>
    public int Session { get; init; }
    public double CurrentET { get; init; }
    public double EndET { get; init; }
    public int MaxLaps { get; init; }
    /// <summary>Lap length in metres.</summary>
    public double LapDistM { get; init; }
    public int NumVehicles { get; init; }
    /// <summary>Game phase: 0-1 garage, 2 grid walk, 3 formation, 4 countdown, 5 green, 6 full-course yellow, 8 chequered.</summary>
    public byte GamePhase { get; init; }
    public sbyte YellowFlagState { get; init; }
    /// <summary>One flag per sector; 1 is a yellow in that sector.</summary>
    public sbyte[] SectorFlags { get; init; } = [];
    public double DarkCloud { get; init; }
    public double Raining { get; init; }
    public double AmbientTempC { get; init; }
    public double TrackTempC { get; init; }
    /// <summary>Seconds left in the session; 0 on builds before the 1.3 layout.</summary>
    public float SessionTimeRemaining { get; init; }
}
