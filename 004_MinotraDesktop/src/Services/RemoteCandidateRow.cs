namespace Minotra.Desktop.Services;

/// <summary>One simulated candidate in display form.</summary>
public sealed record RemoteCandidateRow(
    int Stops, string Stints, string Fuel, string Time, string Delta, bool IsBest);
