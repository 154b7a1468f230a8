namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// LMU session scoring — the native replacement for rF2ScoringInfo + players. Used for the
/// standings/timing groups (position, lap counts, sector times, opponent spacing, weather).
/// Parsed from the `LMU_Data` block.
/// </summary>
public sealed record LmuScoring
{
    /// <summary>
    /// Defaults keep Info and Vehicles non-null even for records built outside the parser.
    /// </summary>
    public LmuScoringInfo Info { get; init; } = new();
    public IReadOnlyList<LmuVehicleScoring> Vehicles { get; init; } = [];

    /// <summary>The player's slot in <see cref="Vehicles"/>, or null when not found.</summary>
    public LmuVehicleScoring? Player { get; init; }

    /// <summary>Per-slot dynamics for the player's car (only that one is published).</summary>
    public LmuPlayerTelemetry? PlayerTelemetry { get; init; }

    /// <summary>
    /// Holds the text derived from the rain and cloud values; it stays empty unless set.
    /// </summary>
    public string Weather { get; init; } = "";
}
