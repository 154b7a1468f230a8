/*
 * Declares the contracts between game telemetry readers and the hub: a source connects, yields
 * frames and can report its last error, raw byte buffers can optionally be captured, and a sink
 * accepts timestamped raw frames with broadcast packets while recording.
 */
namespace Talredex.Telemetry.Hub;

using System;
using System.Collections.Generic;

public interface IRawFrameSource {
    bool CaptureRawBuffers { get; set; }
    byte[]? LastRawPhysics { get; }
    byte[]? LastRawGraphics { get; }
    byte[]? LastRawStatic { get; }
}

public interface ITelemetryFrameSink {
    bool IsRecording { get; }
    void AddFrame(long timestampMs, byte[]? physics, byte[]? graphics, byte[]? staticData, IReadOnlyList<(DateTime ReceivedAt, byte[] Packet)>? broadcastPackets);
}

public interface ITelemetrySource : IDisposable {
    string GameId { get; }
    bool IsConnected { get; }
    bool TryConnect();
    void Disconnect();
    TelemetrySourceFrame? TryReadFrame();
}

public interface ITelemetrySourceError {
    string LastError { get; }
}

public enum OpponentSourceKind {
    None = 0,
    CoordsOnly = 1,
    Broadcast = 2,
    SharedMemory = 3
}
