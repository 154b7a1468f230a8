namespace Telemetry.Core.Replay;

/// <summary>One recorded broadcast packet: its time and the hex of the type byte plus body.</summary>
public sealed record BroadcastPacketDump(long TMs, string Payload);
