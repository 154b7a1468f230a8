namespace Minotra.Domain.Localization;

/// <summary>
/// The debrief's notes, its signed-time wording and the pattern that reads a pit-window call.
/// </summary>
public static class Strings
{
    /// <summary>Note when fewer than three laps were recorded.</summary>
    public const string DebriefTooFewLaps = "Too few laps to analyse";

    /// <summary>Note when fewer than three laps on the main lane give a reference pace.</summary>
    public const string DebriefTooFewPaceLaps = "Too few clean laps for a reliable reference pace";

    /// <summary>Note when the fitted pace line gets faster with tyre age and is clamped to zero.</summary>
    public const string DebriefPaceLineCounterPositive = "The pace got faster with tyre age; falloff taken as zero";

    /// <summary>Note when no pit stop was found in the laps.</summary>
    public const string DebriefNoStopDetected = "No pit stop detected";

    /// <summary>A time mark too small to count.</summary>
    public const string DebriefNoGain = "no gain";

    /// <summary>Sign of a time gained.</summary>
    public const string DebriefPlus = "+";

    /// <summary>Sign of a time lost.</summary>
    public const string DebriefMinus = "-";

    /// <summary>Unit after a time mark.</summary>
    public const string DebriefSecondUnit = "s";

    /// <summary>Reads the open and close laps from a pit-window call ("laps 12 to 18").</summary>
    public const string DebriefPositionPitWindowPattern = @"laps (\d+) to (\d+)";
}
