namespace Talredex.Telemetry;

/// <summary>
/// The suite-wide settings file's values. A null value means the suite holds no opinion, and each
/// app keeps its own setting.
/// </summary>
public sealed record SuiteSettingsData
{
    public bool? AutoDetectGame { get; init; }
    /// <summary>A catalogue game id.</summary>
    public string? GameId { get; init; }
    public bool? VoiceEnabled { get; init; }
    /// <summary>"kmh" or "mph".</summary>
    public string? SpeedUnit { get; init; }
    /// <summary>"c" or "f".</summary>
    public string? TempUnit { get; init; }
    public bool? MinimiseOnClose { get; init; }
    /// <summary>One of <see cref="SuiteSettings.Themes"/>.</summary>
    public string? Theme { get; init; }
}
