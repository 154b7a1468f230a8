using Talredex.Telemetry.Hub;

namespace Telemetry.Core.Replay;

/// <summary>
/// Ghi lại telemetry thật + các gói broadcast sống thành fixture .ndjson.
/// </summary>
public sealed class FrameRecorder : ITelemetryFrameSink
{
    private long _startMs;
    private FixtureHeader? _header;
    private readonly List<TelemetryFrameDump> _frames = new();

    public bool IsRecording { get; private set; }

    /// <summary>
    /// Calling Start again discards any frames not yet saved.
    /// </summary>
    public void Start(string gameId, string name, string source = "live")
    {
        _frames.Clear();
        _startMs = -1;
        _frameCount = 0;
        _header = new FixtureHeader(
            1,
            gameId,
            name,
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            source);
        IsRecording = true;
    }

    private int _frameCount;

    public void AddFrame(
        long tMs,
        byte[]? physics,
        byte[]? graphics,
        byte[]? staticData,
        IReadOnlyList<(DateTime ReceivedAt, byte[] Packet)>? packets)
    {
        // Frames arriving while not recording are dropped.
        if (!IsRecording) return;
        // The hub passes its loop's uptime; the first frame becomes 0 so replay starts at once.
        if (_startMs < 0) _startMs = tMs;
        tMs -= _startMs;

        List<BroadcastPacketDump>? dump = null;
        if (packets != null && packets.Count > 0)
        {
            // Re-calc offset relative to recording tMs so replayed packets shift correctly
            dump = packets
                .Select(p => new BroadcastPacketDump(
                    TMs: (long)(p.ReceivedAt - DateTime.UtcNow).TotalMilliseconds + tMs,
                    Payload: Convert.ToHexString(p.Packet)))
                .ToList();
        }

        _frames.Add(new TelemetryFrameDump(
            TMs: tMs,
            Physics: physics == null ? null : Convert.ToBase64String(physics),
            Graphics: graphics == null ? null : Convert.ToBase64String(graphics),
            Static: staticData == null ? null : Convert.ToBase64String(staticData),
            Broadcast: dump));

        // Logs progress every 600 frames.
        if (++_frameCount % 600 == 0)
            Console.WriteLine($"[recorder] {_frameCount} frames captured");
    }

    /// <summary>Dừng ghi và lưu fixture vào thư mục chỉ định. Dùng tên <c>{Game}_{Name}_{timestamp}.ndjson</c>.</summary>
    public string StopAndSave(string fixtureDir)
    {
        // Cleared first, so later frames are ignored even if the next line throws.
        IsRecording = false;
        // Throws if Start was never called.
        var header = _header ?? throw new InvalidOperationException("No active recording");

        // Nothing is written when no frames were captured. Callers receive an empty string instead
        // of a path.
        if (_frames.Count == 0)
            return "";

        // Millisecond timestamp keeps repeated saves of the same game and name from sharing a file
        // name.
        var fileName = $"{header.Game}_{header.Name}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.ndjson";
        var path = Path.Combine(fixtureDir, fileName);
        TelemetryFixture.Write(path, header, _frames);
        Console.WriteLine($"[recorder] saved {_frames.Count} frames to {path}");
        return path;
    }
}
