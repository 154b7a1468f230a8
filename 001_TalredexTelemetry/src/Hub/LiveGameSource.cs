using Talredex.Telemetry.Acc;
using Talredex.Telemetry.SharedMemory;
using Talredex.Telemetry.SharedMemory.Structs;

namespace Talredex.Telemetry.Hub;

/// <summary>
/// Live adapter: wraps an existing <see cref="SharedMemoryReader"/> and translates its
/// Evo-shaped reads into <see cref="TelemetrySourceFrame"/>. No behavior change — live
/// capture through the hub is byte-identical to the pre-hub path.
/// </summary>
public sealed class LiveGameSource : ITelemetrySource, IRawFrameSource
{
    /// <summary>How often static data is re-read (same cadence as the pre-hub producer).</summary>
    static readonly TimeSpan StaticRefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>Consecutive all-timestamps-unchanged reads before the game is declared
    /// gone (TryConnect treats "segment exists" as proof, but other processes map the
    /// same file pattern — e.g. the ACC*CM* Content Manager bridge maps a STALE
    /// ACPMF_PHYSICS that never updates after ACC closes, so `record acc` hung on it
    /// forever). At the producer's 33ms read period this is ~1.6s.</summary>
    public const int StaleReadLimit = 50;
    readonly ISharedMemoryReader _reader;
    readonly AccBroadcastService? _broadcast;
    /// <summary>
    /// MinValue makes the first TryReadFrame attempt a static read at once, because now minus
    /// MinValue exceeds any interval.
    /// </summary>
    DateTime _lastStaticRead = DateTime.MinValue;
    SPageFileStaticEvo _lastStaticData;
    bool _hasStaticData;
    int _staleReadCount;
    /// <summary>
    /// All fields are null and IsNew is false, so a failed read before any good one repeats this
    /// empty frame instead of returning null.
    /// </summary>
    TelemetrySourceFrame _lastFrame = new(null, null, null, null, default, false, null);
    bool _connected;
    bool _recording;

    /// <summary>Packet recording on/off — when off, queued packets are not materialized
    /// (no per-packet array copy), so telemetry without --record costs nothing.</summary>
    public bool Recording
    {
        get => _recording;
        set
        {
            // CaptureRawBuffers is an alias of this property, so setting either one switches raw
            // buffer capture and broadcast logging together.
            _recording = value;
            if (_reader is IRawFrameSource raw)
                raw.CaptureRawBuffers = value;
            // Raw .bin dumps only pay their defensive copies per frame while recording.
            if (_broadcast is not null)
                _broadcast.LogPackets = value;
        }
    }

    /// <summary>The wrapped reader's last raw physics page, if it keeps one.</summary>
    public byte[]? LastRawPhysics => (_reader as IRawFrameSource)?.LastRawPhysics;

    /// <summary>The wrapped reader's last raw graphics page, if it keeps one.</summary>
    public byte[]? LastRawGraphics => (_reader as IRawFrameSource)?.LastRawGraphics;

    /// <summary>The wrapped reader's last raw static page, if it keeps one.</summary>
    public byte[]? LastRawStatic => (_reader as IRawFrameSource)?.LastRawStatic;

    /// <summary>Raw buffer capture follows <see cref="Recording"/>.</summary>
    public bool CaptureRawBuffers
    {
        get => Recording;
        set => Recording = value;
    }

    public LiveGameSource(string gameId, ISharedMemoryReader reader,
                          AccBroadcastService? broadcast = null)
    {
        GameId = gameId;
        _reader = reader;
        _broadcast = broadcast;
    }

    public string GameId { get; }

    public ISharedMemoryReader Reader => _reader;

    /// <summary>
    /// Both flags must hold. The stale check clears _connected while the reader may still report
    /// itself connected.
    /// </summary>
    public bool IsConnected => _connected && _reader.IsConnected;

    public bool TryConnect()
    {
        var ok = _reader.TryConnect();
        if (ok) _connected = true;
        return ok;
    }

    public void Disconnect()
    {
        _connected = false;
        _reader.Disconnect();
    }

    /// <summary>The most recent full LMU scoring block (null off-LMU or before the
    /// first read) — exposed for the recorder's .lmu.jsonl sidecar so the parsed
    /// score != score-0 outage is verifiable offline, not only by eye.</summary>
    public LmuScoring? LastLmuScoring { get; private set; }

    /// <summary>LMU's current track weather tag ("DRY"/"WET"), or "" off LMU / unread.</summary>
    public string PlayerWeather =>
        (_reader as LmuSharedMemoryReader)?.Weather ?? "";

    public TelemetrySourceFrame? TryReadFrame()
    {
        // After the stale limit, this returns null on every call until TryConnect succeeds again.
        if (!IsConnected) return null;

        var now = DateTime.UtcNow;

        var physicsOk = _reader.TryReadPhysics(out var p);

        var graphicsOk = false;
        var g = default(SPageFileGraphicEvo);
        AccGraphics? accGraphics = null;
        // Only the ACC reader yields AccGraphics. Every other source leaves it null, as the frame
        // contract requires.
        if (_reader is AccSharedMemoryReader accReader)
        {
            if (accReader.TryReadGraphicsBoth(out g, out var acc))
            {
                graphicsOk = true;
                accGraphics = acc;
            }
        }
        else
        {
            graphicsOk = _reader.TryReadGraphics(out g);
        }

        // Static data — re-read infrequently
        if (now - _lastStaticRead >= StaticRefreshInterval)
        {
            if (_reader.TryReadStatic(out var s))
            {
                _lastStaticData = s;
                _hasStaticData = true;
                // The timestamp advances only on success, so a failing static read is retried
                // every frame rather than every 5 s.
                _lastStaticRead = now;
            }
        }

        // LMU: overlay live opponent standings onto graphics.
        // LMU keeps participant info in its scoring buffer (rF2-derived), not in the
        // Evo-shaped graphics page — without this overlay the recorder's lap counting
        // always sees 0 opponents for LMU captures. Same mechanism for car speed
        // classes: the vehicle filename is static per car and lives in scoring.
        if (_reader is LmuSharedMemoryReader lmu && physicsOk)
        {
            // Scoring is read only on frames with good physics. The static overlay writes back
            // into the cache, so it is applied to the already-overlaid copy each frame until a
            // refresh replaces it.
            var lmuScoring = lmu.ReadScoring();
            if (lmuScoring is not null)
            {
                LastLmuScoring = lmuScoring;
                if (graphicsOk)
                    g = LmuScoringParser.ApplyToGraphics(g, lmuScoring);
                if (_hasStaticData)
                    _lastStaticData = LmuScoringParser.ApplyToStatic(_lastStaticData, lmuScoring);
            }
        }

        // Reports the cached static page, not whether this frame's static read succeeded.
        var staticOk = _hasStaticData; // always report available once read
        var sd = _lastStaticData;

        // Stale-frame detection: when every read fails — ACC game closed while
        // the mapping lives on (observed in the wild: the Content Manager ACC-CM
        // bridge) — emit nothing new and eventually declare the source lost, so the
        // recorder finalizes and telemetry-start keeps waiting for a real game.
        if (!physicsOk && !graphicsOk)
        {
            // Counts consecutive all-failed frames, and any frame with data resets it below. After
            // 50 in a row, the source drops itself.
            if (++_staleReadCount >= StaleReadLimit)
            {
                _connected = false; // IsConnected → false; poll loops detect the loss
                return null;
            }
            // Repeats the last payload with a fresh timestamp, and IsNew false tells consumers
            // nothing changed.
            return _lastFrame with { Timestamp = now, IsNew = false };
        }
        _staleReadCount = 0;

        IReadOnlyList<(DateTime, byte[])>? packets = null;
        // Packets are drained only while recording, and never on stale frames.
        if (_broadcast is not null && _recording)
            packets = _broadcast.DrainPackets();

        _lastFrame = new TelemetrySourceFrame(
            physicsOk ? p : null,
            graphicsOk ? g : null,
            staticOk ? sd : null,
            accGraphics,
            now,
            physicsOk || graphicsOk || staticOk,
            packets);

        return _lastFrame;
    }

    public void Dispose()
    {
        Disconnect();
        _reader.Dispose();
    }
}
