namespace Talredex.Telemetry.Snapshot;

/// <summary>
/// The game's lifecycle state, numbered as the games' own status field (0 off, 1 replay, 2 live,
/// 3 pause). The other names are aliases of the same values; the hub names come first, so
/// <c>ToString()</c> and JSON give them.
/// </summary>
public enum GameStatus
{
    Disconnected = 0,
    Replay = 1,
    Live = 2,
    Paused = 3,
    Off = Disconnected,
    NotRunning = Disconnected,
    Running = Live,
    Racing = Live,
    Attached = Live,
    Connected = Live,
}
