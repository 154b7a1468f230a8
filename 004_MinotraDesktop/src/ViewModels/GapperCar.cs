using Minotra.Domain.Strategy;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// One line on the gap chart: a driver's session-cumulative seconds-down-the-leader per lap,
/// with that driver's stop laps. <c>Points</c> are (lap, gapToLeader) for laps actually
/// completed; <c>Stops</c> are (lap, gapToLeader at the time of the stop) for stop laps —
/// the small marker on the line. <c>LineColor</c> is the hex for the WPF brush.
/// </summary>
public sealed record GapperCar(
    string Name,
    string LineColor,
    IReadOnlyList<(int Lap, float Gap)> Points,
    IReadOnlyList<(int Lap, float Gap)> Stops,
    GapTrend Trend);
