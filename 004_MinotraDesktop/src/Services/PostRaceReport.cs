using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>The facts of a finished race that the post-race report uses, gathered at the flag.</summary>
public sealed record PostRaceFacts(
    int Position, int StartPosition, int BestLapMs, int Laps,
    int Stops, int Contacts, int Spins);

/// <summary>One notable incident seen during a race, captured at the moment it happened.</summary>
/// <param name="Kind">What happened, in plain language.</param>
/// <param name="Car">Who it involved, from the relative table.</param>
/// <param name="CarPosition">Their position then.</param>
/// <param name="LapFrac">Where on track it happened, 0..1; negative when unknown.</param>
public sealed record RaceIncident(string Kind, OpponentEntry Car, int CarPosition, float LapFrac = -1f);
