using System;
using System.Linq;

namespace Talredex.Telemetry.Snapshot;

/// <summary>
/// Immutable point-in-time capture of all telemetry data for one game instance.
/// Created by the reader/aggregation layer and consumed by adapters.
/// </summary>
/// <param name="GameId">Game identifier (matches GameDefinition.Id).</param>
/// <param name="Timestamp">UTC time when the snapshot was taken.</param>
/// <param name="Status">Current game lifecycle state.</param>
/// <param name="IsStale">True when data is from caches (frozen state).</param>
/// <param name="Player">Player position, orientation, and speed.</param>
/// <param name="Session">Chassis input telemetry (throttle, damage, etc.).</param>
/// <param name="Opponents">Nearby opponent entities.</param>
/// <param name="FrameNumber">Games.Common server frame number.</param>
public sealed record TelemetrySnapshot(
    string GameId,
    DateTime Timestamp,
    GameStatus Status,
    bool IsStale,
    PlayerSection Player,
    SessionSection Session,
    OpponentSection Opponents,
    long FrameNumber)
{
    /// <summary>True when in paused or replay state (game frozen).</summary>
    public bool IsFrozen => Status is GameStatus.Paused or GameStatus.Replay;

    /// <summary>
    /// Convert this snapshot to a flat dictionary with dotted-path keys
    /// compatible with BridgeState field names.
    /// </summary>
    public FlatTelemetrySnapshot ToFlat()
    {
        var d = FlatTelemetrySnapshot.Create(GameId, Timestamp, FrameNumber);
        Player.WriteFlat(d);
        Session.WriteFlat(d);
        // Opponents may be null, in which case no opponent keys are written; Player and Session
        // are called without a null check and must be set.
        Opponents?.WriteFlat(d);
        // Status is stored as its enum name, such as "Paused", rather than its number, so
        // consumers compare by name.
        d["_status"] = Status.ToString();
        // IsFrozen is not flattened; readers derive it from _status.
        d["_stale"] = IsStale;
        return d;
    }
}
