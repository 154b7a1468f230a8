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
public sealed class ReplayTelemetrySource : ITelemetrySource, ITelemetrySourceError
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
        _lastFrame = new TelemetrySourceFrame(null, null, null, null, default, false);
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
            if (frame.Physics is { Length: >= 800 } p)
                physics = AccBufferParser.ParsePhysics(p);

            if (frame.Graphics is { Length: var gLen } g && gLen >= Marshal.SizeOf<AccGraphics>())
            {
                graphics = AccBufferParser.ParseGraphics(g);
                accGraphics = AccBufferParser.ParseAccGraphics(g);
            }

            if (frame.Static is { Length: >= 512 } s)
            {
                // Static persists across calls because it is sent far less often than physics and
                // graphics.
                _lastStatic = AccBufferParser.ParseStatic(s);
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

        _lastFrame = new TelemetrySourceFrame(
            Physics: physics,
            Graphics: graphics,
            Static: _lastStatic.Track?.Length > 0 ? _lastStatic : null,
            AccGraphics: accGraphics,
            ReadTime: DateTime.UtcNow,
            IsNew: true);

        return _lastFrame;
    }

    public AccBroadcastService Broadcast => _broadcast;

    public void Dispose() => Disconnect();
}
