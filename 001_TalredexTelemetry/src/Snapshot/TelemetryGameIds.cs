namespace Talredex.Telemetry.Snapshot;

/// <summary>The game ids the lap recorder checks; the same values as <see cref="GameIds"/>.</summary>
public static class TelemetryGameIds
{
    public const string Unknown = GameIds.Unknown;
    public const string Iracing = GameIds.Iracing;
}
