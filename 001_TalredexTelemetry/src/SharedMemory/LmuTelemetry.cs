/*
 * Defines two immutable snapshot shapes for Le Mans Ultimate telemetry, one for each vehicle's
 * scoring state and one for player-only extras. Both are sealed records with init-only properties,
 * so values are set once through object initializers and instances compare by value. Neither type
 * holds any logic.
 */
namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// Per-vehicle scoring data for Le Mans Ultimate.
/// Equivalent to rF2 rF2VehicleScoring.
/// </summary>
public sealed record LmuVehicleScoring
{
    public int Index { get; init; }
    public int Id { get; init; }
    /// <summary>
    /// The string properties default to empty rather than null, so an initializer that omits them
    /// still yields a non-null value.
    /// </summary>
    public string DriverName { get; init; } = "";
    public string VehicleName { get; init; } = "";
    public string VehicleClass { get; init; } = "";
    public short TotalLaps { get; init; }
    public sbyte FinishStatus { get; init; }
    public sbyte Sector { get; init; }
    public byte Flag { get; init; }
    public bool UnderYellow { get; init; }
    public short NumPenalties { get; init; }
    public double LapDist { get; init; }
    public double BestLapTime { get; init; }
    public double LastLapTime { get; init; }
    public double BestSector1 { get; init; }
    public double BestSector2 { get; init; }
    public double LastSector1 { get; init; }
    public double LastSector2 { get; init; }
    public short NumPitstops { get; init; }
    public bool IsPlayer { get; init; }
    public sbyte Control { get; init; }
    public bool InPits { get; init; }
    public bool InGarageStall { get; init; }
    /// <summary>
    /// As a byte, Place can only hold 0 to 255.
    /// </summary>
    public byte Place { get; init; }
    public double TimeBehindNext { get; init; }
    /// <summary>
    /// Gaps are kept as a time and a separate whole-lap count.
    /// </summary>
    public int LapsBehindNext { get; init; }
    public double TimeBehindLeader { get; init; }
    public int LapsBehindLeader { get; init; }
    public double PosX { get; init; }
    public double PosY { get; init; }
    public double PosZ { get; init; }
    public double TimeIntoLap { get; init; }
    public double EstimatedLapTime { get; init; }
}

/// <summary>
/// Player-specific telemetry extras.
/// </summary>
public sealed record LmuPlayerTelemetry
{
    public double ElapsedTime { get; init; }
    public double LapStartET { get; init; }
    public int LapNumber { get; init; }
    /// <summary>
    /// These gaps are float, while TimeBehindNext in the scoring record is double, so values copied
    /// between them lose precision.
    /// </summary>
    public float GapCarAhead { get; init; }
    public float GapCarBehind { get; init; }
    public double FuelCapacity { get; init; }
    public double EngineRpm { get; init; }
    public double EngineMaxRpm { get; init; }
}
