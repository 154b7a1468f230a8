namespace Telemetry.Core.Replay;

/// <summary>
/// One fixture frame: its time from the start of the recording, the base64 of the raw physics,
/// graphics and static pages (null when not read) and the broadcast packets that came with it.
/// </summary>
public sealed record TelemetryFrameDump(
    long TMs,
    string? Physics,
    string? Graphics,
    string? Static,
    List<BroadcastPacketDump>? Broadcast);
