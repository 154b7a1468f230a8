using System.Runtime.InteropServices;
using Talredex.Telemetry.Acc;
using Talredex.Telemetry.Hub;
using Talredex.Telemetry.SharedMemory;
using Talredex.Telemetry.SharedMemory.Structs;

namespace Telemetry.Core.Replay;

/// <summary>
/// ITelemetrySource phát lại fixture đúng nhịp ghi: so timestamp frame (chia theo tốc độ phát) với thời gian trôi qua,
/// feed byte buffers qua shared-memory parser + các gói UDP qua IngestPacket.
/// Headless, không delay thực.
/// </summary>
public sealed class ReplayTelemetrySource : ITelemetrySource, ITelemetrySourceError, IRawFrameSource
{
    private readonly string _fixturePath;
    private readonly AccBroadcastService _broadcast;
    private readonly double _speed;

    private TelemetryFrameDump[] _frames = Array.Empty<TelemetryFrameDump>();
    private int _index;
    private bool _connected;
    private SPageFileStaticEvo _lastStatic;

    private readonly System.Diagnostics.Stopwatch _clock = new();
    private TelemetrySourceFrame _lastFrame;

    public string GameId => "replay";
    public bool IsConnected => _connected;

    public string LastError { get; private set; } = "";
    public int FrameCount => _frames.Length;

    /// <summary>
    /// Frame timestamps are divided by playbackSpeed. Example: at 2.0, a frame at 1000 ms plays at
    /// 500 ms.
    /// </summary>
    public ReplayTelemetrySource(string fixturePath, double playbackSpeed = 1.0)
    {
        _fixturePath = fixturePath;
        _speed = playbackSpeed;
        _broadcast = new AccBroadcastService(true);
        _lastFrame = new TelemetrySourceFrame(null, null, null, null, default, false, null);
    }

    public bool TryConnect()
    {
        try
        {
            // Reloads the whole fixture and restarts the clock and index, so reconnecting always
            // replays from the start.
            var result = TelemetryFixture.Read(_fixturePath);
            var frameList = result.Frames;
            var corrupt = result.CorruptLines;

            _frames = frameList.ToArray();
            // Corrupt lines are skipped and reported, but the source still connects.
            LastError = corrupt > 0 ? $"Fixture loaded with {corrupt} corrupt line(s) skipped" : "";
            _index = 0;
            _lastStatic = default;
            _clock.Restart();
            _connected = true;
            return true;
        }
        catch (Exception ex)
        {
            LastError = $"Cannot load fixture '{_fixturePath}': {ex.Message}";
            _connected = false;
            return false;
        }
    }

    public void Disconnect()
    {
        _connected = false;
        _clock.Stop();
    }

    public TelemetrySourceFrame? TryReadFrame()
    {
        if (!_connected) return null;
        // Reaching the end disconnects, so every later call returns null.
        if (_index >= _frames.Length)
        {
            _connected = false;
            return null;
        }

        long elapsedMs = _clock.ElapsedMilliseconds;

        // Frame chưa tới timestamp → trả last đọc (IsNew=false)
        if (elapsedMs < _frames[_index].TMs / _speed)
            return _lastFrame with { IsNew = false };

        // Apply frames: gộp tất cả frame tới timestamp, giữ buffer cuối cùng
        SPageFilePhysicsEvo? physics = null;
        SPageFileGraphicEvo? graphics = null;
        AccGraphics? accGraphics = null;
        bool hadNewFrame = false;

        // Catch-up: every frame that is due is consumed. Physics and graphics come from the last
        // frame that had them, but broadcast packets from every consumed frame are ingested in
        // order.
        while (_index < _frames.Length)
        {
            var frame = _frames[_index];
            if (elapsedMs < frame.TMs / _speed) break;

            _index++;
            hadNewFrame = true;

            // Buffers that are too short are skipped, leaving the value from an earlier frame in
            // this batch, or null.
            if (frame.Physics is { } p && Convert.FromBase64String(p) is { Length: >= 800 } pb)
                physics = AccBufferParser.ParsePhysics(LastRawPhysics = pb);

            if (frame.Graphics is { } g && Convert.FromBase64String(g) is { Length: var gLen } gb && gLen >= Marshal.SizeOf<AccGraphics>())
            {
                var acc = AccBufferParser.ParseAccGraphics(LastRawGraphics = gb);
                accGraphics = acc;
                graphics = AccBufferParser.ToEvo(acc);
            }

            if (frame.Static is { } s && Convert.FromBase64String(s) is { Length: >= 512 } sb)
            {
                // Static persists across calls because it is sent far less often than physics and
                // graphics.
                _lastStatic = AccBufferParser.ParseStatic(LastRawStatic = sb);
            }

            if (frame.Broadcast is { Count: > 0 })
            {
                // Packet TMs is ignored; packets play out with their frame.
                foreach (var pkt in frame.Broadcast)
                    _broadcast.IngestPacket(pkt.Payload);
            }
        }

        if (!hadNewFrame)
            return _lastFrame with { IsNew = false };

        // ACC's static page has no session type: as the live ACC reader does, it comes from the
        // last graphics read.
        if (accGraphics is { } ag) _lastStatic.Session = (AcEvoSessionType)ag.Session;

        _lastFrame = new TelemetrySourceFrame(
            Physics: physics,
            Graphics: graphics,
            Static: _lastStatic.Track?.Length > 0 ? _lastStatic : null,
            AccGraphics: accGraphics,
            Timestamp: DateTime.UtcNow,
            IsNew: true,
            BroadcastPackets: CaptureRawBuffers ? _broadcast.DrainPackets() : null);

        return _lastFrame;
    }

    public AccBroadcastService Broadcast => _broadcast;

    /// <summary>While on, the ingested packets are kept and handed on with each frame, so a replay can be recorded.</summary>
    public bool CaptureRawBuffers { get => _broadcast.LogPackets; set => _broadcast.LogPackets = value; }

    /// <summary>The last frame's raw pages, as decoded from the fixture.</summary>
    public byte[]? LastRawPhysics { get; private set; }
    public byte[]? LastRawGraphics { get; private set; }
    public byte[]? LastRawStatic { get; private set; }

    public void Dispose() => Disconnect();
}
