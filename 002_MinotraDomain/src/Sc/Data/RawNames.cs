namespace Sc.Data;

/// <summary>
/// The raw caution and penalty type names as the telemetry hub writes them.
/// </summary>
public static class RawNames
{
    /// <summary>A full-course caution behind the safety car (written by the hub as "FCY").</summary>
    public const string SafetyCar = "FCY";

    /// <summary>A virtual safety car.</summary>
    public const string Vsc = "VSC";

    /// <summary>The formation lap, as the hub's session phase names it.</summary>
    public const string FormationLap = "Formation";

    /// <summary>A drive-through penalty.</summary>
    public const string PenaltyDriveThrough = "DriveThrough";
}
