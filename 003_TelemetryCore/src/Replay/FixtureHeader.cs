namespace Telemetry.Core.Replay;

/// <summary>First line of a fixture: format version, game id, name, local time recorded and source ("live" or "synthetic").</summary>
public sealed record FixtureHeader(int Version, string Game, string Name, string RecordedAt, string Source);
