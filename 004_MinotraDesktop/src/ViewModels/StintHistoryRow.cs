/*
 * Immutable row of per-stint figures, with the values other than the counts held as strings.
 */
namespace Minotra.Desktop.ViewModels;

public sealed record StintHistoryRow(int Number, int Laps, string FuelUsed, string AvgLap, string BestLap, string Falloff);
