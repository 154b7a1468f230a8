namespace Minotra.Desktop.Services;

/// <summary>The race briefing form — persisted so the user only fills it
/// once. Times are carried as the form's raw strings ("6h00m", "6:00") and
/// parsed by the existing Incidents strategy parsers when the agent runs.</summary>
public sealed class RaceSetupSettings
{
    /// <summary>
    /// Every field is stored as the form's raw string, so text the parsers can't read still
    /// survives a save and reload unchanged.
    /// </summary>
    public string Game { get; set; } = alz.asu.Eq();
    public string Car { get; set; } = alz.asu.I();
    public string Track { get; set; } = alz.asu.I();
    public string Condition { get; set; } = alz.asu.ER();
    public string TyreSet { get; set; } = alz.asu.Er();
    /// <summary>Timed vs lap-count race format.</summary>
    public bool IsTimeRace { get; set; } = true;
    /// <summary>
    /// RaceLaps and RaceMinutes are both kept whatever IsTimeRace says, so switching the race
    /// format brings back the other field's last value.
    /// </summary>
    public string RaceLaps { get; set; } = alz.asu.ES();
    public string RaceMinutes { get; set; } = alz.asu.ES();
    public string LapTime { get; set; } = alz.asu.Es();
    public string FuelPerLap { get; set; } = alz.asu.I();
    public string TankCapacity { get; set; } = alz.asu.I();
    public string StintStrategy { get; set; } = alz.asu.ET();
    public string FuelOverride { get; set; } = alz.asu.I();
    public string TankOverride { get; set; } = alz.asu.I();
    /// <summary>Your signed on-grid pre-race ballast as the raw field
    /// value — "62kg" today, the number "62" if iRacing ever exports bare.
    /// Days apart on-grid, multi-driver efforts compared blind; this carries
    /// the number between sessions so the head-to-head accounts for it.
    /// Empty = unknown — the client says "no ballast captured", never 0 kg.</summary>
    public string BopBallast { get; set; } = alz.asu.BZ();
}
