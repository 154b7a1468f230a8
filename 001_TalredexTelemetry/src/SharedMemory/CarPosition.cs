namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// One car of a coordinates-only opponent source: its id, place, name and world position. Filled
/// in place by <see cref="ICarPositionSource.ReadCarPositions"/>.
/// </summary>
public sealed class CarPosition
{
    public int Id { get; set; }
    /// <summary>Race position; 0 when the source has none.</summary>
    public int Place { get; set; }
    public string Name { get; set; } = "";
    public bool InPits { get; set; }
    public bool IsPlayer { get; set; }
    /// <summary>Lap fraction, 0..1.</summary>
    public float Npos { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}
