using System.Threading.Channels;
using Talredex.Telemetry.Acc;
using Talredex.Telemetry.Hub;
using Talredex.Telemetry.Snapshot;
using Telemetry.Core.Replay;
using Telemetry.Core.Services;

namespace Telemetry.Core.Hub;

/// <summary>
/// The app's telemetry hub: 001's <see cref="TelemetryHub"/> plus the replay pseudo-game, frame
/// recording, raw data and the diagnostic logs. Standalone it owns its hub
/// (<see cref="ConfigureDiagnostics"/>, then <c>new()</c>); inside a host it wraps the host's hub
/// (<see cref="ForHostHub"/>), which the host keeps running and disposes.
/// </summary>
public sealed class AppTelemetryHub : IDisposable
{
    private readonly TelemetryHub _hub;
    private readonly object _recordingLock = new();
    private FrameRecorder? _recorder;

    /// <summary>A standalone hub with its own <see cref="TelemetryHub"/>.</summary>
    public AppTelemetryHub() : this(new TelemetryHub(), false) { }

    private AppTelemetryHub(TelemetryHub hub, bool hostManaged)
    {
        _hub = hub;
        IsHostManaged = hostManaged;
    }

    /// <summary>Standalone start: crashes and unobserved task faults go to <see cref="AppLog"/>.</summary>
    public static void ConfigureDiagnostics()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => AppLog.Error("Unhandled exception: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => AppLog.Warn("Unobserved task exception: " + e.Exception.GetBaseException().Message);
    }

    /// <summary>Wraps a host's hub; game choice then belongs to the host.</summary>
    public static AppTelemetryHub ForHostHub(TelemetryHub hostHub) => new(hostHub, true);

    /// <summary>True when the hub belongs to a host program.</summary>
    public bool IsHostManaged { get; }

    /// <summary>Raw data blocks of the games.</summary>
    public RawDataService Raw { get; } = new();

    /// <summary>Coverage, raw, mapped and reference dumps.</summary>
    public TelemetryLogService Logger { get; } = new();

    /// <summary>Where recorded and synthetic fixtures live.</summary>
    public string FixtureDirectory => Path.Combine(AppPaths.Root, "fixtures");

    public event Action<TelemetrySnapshot>? SnapshotPublished { add => _hub.SnapshotPublished += value; remove => _hub.SnapshotPublished -= value; }
    public event Action? StatusChanged { add => _hub.StatusChanged += value; remove => _hub.StatusChanged -= value; }
    public event Action? SessionChanged { add => _hub.SessionChanged += value; remove => _hub.SessionChanged -= value; }

    public bool AutoDetect { get => _hub.AutoDetect; set => _hub.AutoDetect = value; }
    public TelemetrySnapshot? Latest => _hub.Latest;
    public GameInfo? CurrentGame => _hub.CurrentGame;
    public string CurrentGameId => _hub.CurrentGameId;
    public bool IsConnected => _hub.IsConnected;
    public GameStatus Status => _hub.Status;
    public int ReadCount => _hub.ReadCount;
    public long FrameNumber => _hub.FrameNumber;
    public int SessionEpoch => _hub.SessionEpoch;
    public DateTime LastActivity => _hub.LastActivity;
    public AccBroadcastService? Broadcast => _hub.Broadcast;
    public string PlayerCarModel => _hub.PlayerCarModel;
    public int SubscriberCount => _hub.SubscriberCount;
    public bool IsRecording { get { lock (_recordingLock) return _recorder?.IsRecording ?? false; } }

    public void Start() => _hub.Start();

    /// <summary>
    /// Connects to a catalogue game, or to the replay of <paramref name="fixturePath"/> (default: the
    /// latest fixture) when <paramref name="gameId"/> is "replay".
    /// </summary>
    public (bool ok, string message) Connect(string gameId, string? fixturePath = null)
    {
        if (gameId != GameCatalog.ReplayId) return _hub.Connect(gameId);
        var path = fixturePath ?? FindLatestFixture();
        if (path is null) return (false, "No fixture in " + FixtureDirectory);
        var source = new ReplayTelemetrySource(path);
        return _hub.Connect(source, GameCatalog.Replay, source.Broadcast);
    }

    public void Disconnect() => _hub.Disconnect();

    /// <summary>The newest <c>.ndjson</c> fixture in <see cref="FixtureDirectory"/>, or null.</summary>
    public string? FindLatestFixture() =>
        Directory.Exists(FixtureDirectory)
            ? Directory.GetFiles(FixtureDirectory, "*.ndjson").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;

    public Guid Subscribe(Channel<string> channel) => _hub.Subscribe(channel);
    public void Unsubscribe(Guid id) => _hub.Unsubscribe(id);

    /// <summary>Starts recording the connected source's raw pages and packets under <paramref name="name"/>.</summary>
    public (bool ok, string message) StartRecording(string name)
    {
        lock (_recordingLock)
        {
            if (_recorder is { IsRecording: true }) return (false, "Already recording");
            if (!_hub.IsConnected) return (false, "Not connected");
            _recorder = new FrameRecorder();
            _recorder.Start(_hub.CurrentGameId, name);
            _hub.FrameSink = _recorder;
            // Raw pages and packets are only kept while capture is on.
            _hub.RawCapture = true;
            return (true, "Recording " + name);
        }
    }

    /// <summary>Stops recording and saves the fixture; returns its path, or "" when nothing was written.</summary>
    public string StopRecording()
    {
        lock (_recordingLock)
        {
            if (_recorder is not { IsRecording: true } recorder) return "";
            _hub.FrameSink = null;
            _hub.RawCapture = false;
            _recorder = null;
            return recorder.StopAndSave(FixtureDirectory);
        }
    }

    /// <summary>Disposes the hub unless it belongs to a host.</summary>
    public void Dispose()
    {
        if (!IsHostManaged) _hub.Dispose();
    }
}
