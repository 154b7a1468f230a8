using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>The Pit Wall's statics that the shell and the other live pages call.</summary>
public sealed partial class PitWallViewModel
{
    /// <summary>Whether the snapshot's session is a race; the same test as <see cref="IsRaceSession"/>.</summary>
    internal static bool IsRace(TelemetrySnapshot value) => IsRaceSession(value);

    /// <summary>Whether the snapshot comes from iRacing, whose timing board reads time behind the leader.</summary>
    internal static bool IsIracing(TelemetrySnapshot value) => value.GameId == GameConstants.IRacing;

    /// <summary>Whether the game is running live, so the race clock can be followed.</summary>
    internal static bool IsOnTrack(TelemetrySnapshot value) => value.Status == GameStatus.Running;

    /// <summary>Whether the chequered flag is out.</summary>
    internal static bool RaceOver(TelemetrySnapshot value) => value.Session.Phase == "Checkered";

    /// <summary>Appended to the session type where the undercut page has nothing to work out.</summary>
    internal const string SessionOnlyNote = " — the undercut applies in races";
}
