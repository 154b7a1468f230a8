namespace Minotra.Desktop.ViewModels;

/// <summary>
/// One stint in the live driver panel.
/// </summary>
public sealed record StintRow(
    int    Number,
    int    Laps,
    string AvgLap,
    string BestLap,
    double FuelUsed,
    bool   InProgress);

/// <summary>
/// One driver's standing in the live panel; callers may omit PitIn and IsPlayer.
/// </summary>
public sealed record DriverRow(
    int    Position,
    string Name,
    string Gap,
    string LastLap,
    bool   IsLeader,
    string PitIn = "",
    bool   IsPlayer = false);
