/*
 * Samples player telemetry ten times a second into a fixed-size history for the Live Graphs
 * charts, and logs each completed lap time. Each tick reads the hub's latest snapshot. A missing
 * or frozen snapshot marks the feed not live and records nothing. In "Current lap" mode the sample
 * buffer is cleared whenever the completed-lap count moves on, so the charts show only the lap in
 * progress.
 */
using Telemetry.Core.Hub;
using Minotra.Domain.History;
using Talredex.Telemetry.Snapshot;
using System.Windows.Threading;

namespace Minotra.Desktop.ViewModels;

/// Backing for the Live Graphs page. Polls the telemetry hub at 10Hz and pushes a
/// sample into a ring buffer while the feed is live.
public sealed class LiveGraphsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// At the 100 ms tick, 600 samples cover 60 seconds.
    /// </summary>
    public const int Capacity = 600;
    /// <summary>
    /// At the same tick rate, 300 samples cover 30 seconds.
    /// </summary>
    public const int Capacity30s = 300;

    private readonly AppTelemetryHub _hub;
    private readonly DispatcherTimer _timer;
    private bool _isLive;
    private bool _showCurrentLapOnly;
    private int _currentLapNumber = -1;
    /// <summary>
    /// The lap count of the last logged lap time. -1 lets the first valid lap be logged.
    /// </summary>
    private int _lastRecordedLapCount = -1;
    private readonly TelemetryHistoryBuffer _samples;

    /// <summary>One sample per tick per channel — the buffer the Live Graphs charts read.</summary>
    public TelemetryHistoryBuffer Samples => _samples;

    /// <summary>Completed-lap times since the app started — what the lap-time Graph panel plots.</summary>
    public LapHistoryBuffer Laps { get; }

    /// Selectable history window for the telemetry charts.
    public IReadOnlyList<string> Windows { get; } = new[] { "All", "1m", "Current lap" };

    private string _window = "All";

    public string Window
    {
        get => _window;
        set
        {
            if (!Set(ref _window, value)) return;
            // Only the exact "Current lap" label switches on per-lap clearing.
            _showCurrentLapOnly = value == "Current lap";
            if (!_showCurrentLapOnly)
                _currentLapNumber = -1;
        }
    }

    public bool IsLive
    {
        get => _isLive;
        private set => Set(ref _isLive, value);
    }

    private string _graphStatus = "Waiting";

    public string GraphStatus
    {
        get => _graphStatus;
        private set => Set(ref _graphStatus, value);
    }

    /// <summary>
    /// "1m" shows all 600 buffered points. Every other window shows 300.
    /// </summary>
    public int VisiblePoints => _window == "1m" ? Capacity : Capacity30s;

    public LiveGraphsViewModel(AppTelemetryHub hub)
    {
        _hub = hub;
        _samples = new TelemetryHistoryBuffer(Capacity);
        Laps = new LapHistoryBuffer(400);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    private void Tick()
    {
        var snap = _hub.Latest;
        // GraphStatus is left as it was when the feed drops. Only IsLive reports the loss.
        if (snap is null || snap.IsFrozen) { IsLive = false; return; }

        IsLive = true;
        GraphStatus = "Recording";

        if (_showCurrentLapOnly)
        {
            if (snap.Player.CompletedLaps != _currentLapNumber)
            {
                // Clearing happens only when a lap was already being tracked, so the first change
                // from -1 keeps the existing samples.
                if (_currentLapNumber >= 0)
                    _samples.Clear();
                _currentLapNumber = snap.Player.CompletedLaps;
            }
        }
        else
            _currentLapNumber = snap.Player.CompletedLaps;

        var p = snap.Player;
        var t = p.Tyres;
        // Fields missing from a snapshot are recorded as 0 through Get, so every tick adds exactly
        // one complete sample.
        _samples.Add(new TelemetrySample(
            p.SpeedKmh,
            p.Rpms,
            p.Gas,
            p.Brake,
            p.Fuel,
            Get(t.TyreTempM, 0),
            Get(t.TyreTempM, 1),
            Get(t.TyreTempM, 2),
            Get(t.TyreTempM, 3),
            Get(t.WheelsPressure, 0),
            Get(t.WheelsPressure, 1),
            Get(t.WheelsPressure, 2),
            Get(t.WheelsPressure, 3),
            Get(p.BrakeTemp, 0),
            Get(p.BrakeTemp, 1),
            Get(p.BrakeTemp, 2),
            Get(p.BrakeTemp, 3),
            p.TrackPosition,
            DateTime.UtcNow));

        // A lap is logged once per change in CompletedLaps, and only with a positive last-lap
        // time. For example, 92345 ms is stored as 92.345 seconds.
        if (p.LastLapTimeMs > 0 && p.CompletedLaps != _lastRecordedLapCount)
        {
            _lastRecordedLapCount = p.CompletedLaps;
            Laps.AddLap(p.LastLapTimeMs / 1000f, snap.FrameNumber, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Returns 0 when the array is null, empty or too short for the index.
    /// </summary>
    private static double Get(float[]? arr, int i)
        => arr is { Length: > 0 } && i < arr.Length ? arr[i] : 0;

    public void Dispose() => _timer.Stop();
}
