namespace Minotra.Desktop.Services;

/// <summary>
/// One turn the coach follows, expressed as fractions (0..1) around the lap:
/// the turn starts at <see cref="StartFrac"/>, the apex is at
/// <see cref="ApexFrac"/>, and the turn ends at <see cref="EndFrac"/>.
/// <see cref="ApexSpeedKmh"/> is the target speed through the apex and
/// <see cref="Description"/> is an optional hint added when voicing the turn.
/// </summary>
public sealed record CoachCorner(int Number, float StartFrac, float ApexFrac,
    float EndFrac, float ApexSpeedKmh, string Description)
{
    /// <summary>Spoken phrase for this corner, with the description when there is one.</summary>
    public string Spoken => Description.Length <= 0
        ? "Turn " + VoiceLines.NumberWords(Number)
        : "Turn " + VoiceLines.NumberWords(Number) + ", " + Description;

    /// <summary>Short on-screen label for this corner.</summary>
    public string Short => "Turn " + VoiceLines.NumberWords(Number);
}

/// <summary>
/// What one driven pass did through a corner. <see cref="BrakeFrac"/> and
/// <see cref="FullGasFrac"/> are optional lap fractions.
/// </summary>
public sealed record CornerDrive(float TimeS, float? BrakeFrac, float MinSpeedKmh,
    float? FullGasFrac, float ExitSpeedKmh, bool WentOff,
    float CoastS = 0f, float PeakBrake = 0f);

/// <summary>
/// Field-by-field comparison of the user's corner against the coach's, for the
/// post-lap debrief.
/// </summary>
public sealed record CornerCompare(CoachCorner Corner, float LostS,
    float? BrakeDiffM, float MinSpeedDiffKmh, float? GasDiffM,
    float ExitSpeedDiffKmh, bool WentOff)
{
    /// <summary>The corner's number on the lap.</summary>
    public int Number => Corner.Number;

    /// <summary>How the car turned through the corner. The coach samples no steering, so
    /// nothing sets a verdict and it stays <see cref="SteeringVerdict.Neutral"/>.</summary>
    public SteeringVerdict Steering { get; init; }
}

/// <summary>How the car turned through a corner, for the lap debrief.</summary>
public enum SteeringVerdict { Neutral, Understeer, Oversteer }

/// <summary>
/// A short coaching line at <see cref="Corner"/>: <see cref="Cause"/> names
/// what the note is about and <see cref="Value"/> is the number behind it.
/// </summary>
public sealed record CornerNote(CoachCorner Corner, string Cause, float Value);
