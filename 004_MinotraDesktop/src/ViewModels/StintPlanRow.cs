namespace Minotra.Desktop.ViewModels;


/// <summary>
/// Fuel, lap time, pace and tyre fields are text, so equality compares strings.
/// </summary>
public sealed record StintPlanRow(int Number, int Laps, string Fuel, string AvgLap, string Pace, string Tyres, string TyrePenalty);
