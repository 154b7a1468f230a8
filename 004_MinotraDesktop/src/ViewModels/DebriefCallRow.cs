namespace Minotra.Desktop.ViewModels;

/// <summary>
/// Confidence defaults to empty, so calls without one can leave it out.
/// </summary>
public sealed record DebriefCallRow(string Laps, string Kind, string Message,
    string Outcome, string OutcomeColor, string Verdict, string Confidence = "");
