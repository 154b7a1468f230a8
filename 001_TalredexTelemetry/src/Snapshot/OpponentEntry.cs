/*
 * Holds one car's immutable telemetry values, which OpponentSection.WriteFlat copies into flat
 * keys O_{i}_name, where i is the entry's position in the Entries list. Fields that are null are
 * left out of the flat dictionary.
 */
using System.Text.Json.Serialization;

namespace Talredex.Telemetry.Snapshot;

/// <summary>
/// Per-opponent telemetry fields, flattened as O_{i}_name in
/// the output dictionary.
/// </summary>
public sealed record OpponentEntry
{
    /// <summary>
    /// Written as O_{i}_index. The key's i is the list position, so this value may differ from i.
    /// </summary>
    public int Index { get; init; }
    /// <summary>
    /// Defaults to -1 rather than 0 when unset.
    /// </summary>
    public int CarId { get; init; } = -1;
    public string ClassName { get; init; } = "";
    public float[]? LastSectors { get; init; }
    public float[]? BestSectors { get; init; }
    /// <summary>
    /// Defaults to -1 when unset, unlike the zero-defaulted counts.
    /// </summary>
    public int Stops { get; init; } = -1;
    public int RaceNumber { get; init; }
    public string DriverName { get; init; } = "";
    public string ShortName { get; init; } = "";
    public string CarModel { get; init; } = "";
    public string TeamName { get; init; } = "";
    public int Position { get; init; }
    public int PositionInClass { get; init; }
    public string Flag { get; init; } = "";
    public int Laps { get; init; }
    public int Gear { get; init; }
    public float SpeedKmh { get; init; }
    public float GapToLeader { get; init; }
    public float GapToPlayer { get; init; }
    public float GapToAhead { get; init; }
    public bool HasGameTiming { get; init; }
    public float TrackPositionPercent { get; init; }
    public string PitStatus { get; init; } = "";
    public string ClassColor { get; init; } = "";
    public bool IsPlayer { get; init; }
    /// <summary>
    /// When null, the matching O_{i}_bestLapTime, lastLapTime or currentLapTime key is omitted
    /// rather than written.
    /// </summary>
    public float? BestLapTime { get; init; }
    public float? LastLapTime { get; init; }
    public float? CurrentLapTime { get; init; }
    public float PosX { get; init; }
    public float PosY { get; init; }
    public float PosZ { get; init; }
    public float? Heading { get; init; }
}
