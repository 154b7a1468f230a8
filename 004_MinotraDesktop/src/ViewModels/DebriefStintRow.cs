namespace Minotra.Desktop.ViewModels;

/// <summary>
/// Every column is a string, so formatting happens before the row is built.
/// </summary>
public sealed record DebriefStintRow(string Name, string Laps, string Average,
    string Best, string Clean);
