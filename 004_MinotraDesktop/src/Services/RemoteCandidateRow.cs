using Minotra.Domain.Strategy;

namespace Minotra.Desktop.Services;

/// <summary>One simulated candidate in display form.</summary>
/// <param name="InPitsText">Time lost in the pits over all stops, or "-".</param>
/// <param name="StintBlocks">The stints of a plan that names drivers: length, on a wet-weather tyre, driver, laps and a trace; null when it names none.</param>
/// <param name="Drivers">Each named driver's total time.</param>
/// <param name="FuelEnds">Fuel left at the end of each stint.</param>
public sealed record RemoteCandidateRow(
    int Stops, string Stints, string Fuel, string Time, string Delta, bool IsBest,
    string InPitsText = "-",
    IReadOnlyList<(TimeSpan Length, bool Wet, string Driver, int Laps, float[]? Trace)>? StintBlocks = null,
    IReadOnlyList<DriverTotal>? Drivers = null,
    float[]? FuelEnds = null)
{
    /// <summary>The candidate by its stop count, e.g. "2-stop".</summary>
    public string Name => $"{Stops}-stop";
}
