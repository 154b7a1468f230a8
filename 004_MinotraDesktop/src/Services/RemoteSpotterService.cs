/*
 * Turns each hub telemetry snapshot into a RemoteSpotterState and publishes it through Latest,
 * which readers poll rather than receive as an event. The constructor subscribes OnSnapshot and
 * OnSessionChanged to the hub, and Dispose removes both. OnSnapshot first handles the no-opponent
 * and near-origin cases. It then tracks the player's heading from position change, throttles the
 * radar work, has SpotterMath build blips and alerts, and keeps a six-entry alert history.
 * OnSessionChanged clears that tracked state so a new session starts from the disconnected state.
 */
using Minotra.Desktop.ViewModels;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>
/// Published state for the remote spotter view: connection, current alert,
/// recent alert history and radar blips.
/// </summary>
public sealed record RemoteSpotterState(
    bool Connected,
    string GameId,
    string CurrentAlert,
    string CurrentColor,
    IReadOnlyList<string> Alerts,
    IReadOnlyList<RemoteBlip> Blips)
{
    /// <summary>
    /// Initial value of Latest and the value restored on a session change; the empty arrays give
    /// the view zero blips and no alert history rather than null.
    /// </summary>
    public static readonly RemoteSpotterState Disconnected = new(
        Connected: false,
        GameId: "",
        CurrentAlert: "CLEAR",
        CurrentColor: "Clear",
        Alerts: Array.Empty<string>(),
        Blips: Array.Empty<RemoteBlip>());
}

/// <summary>
/// Service that listens to finalized telemetry snapshots from the hub,
/// mathematically recalculates relative radar coordinates using Minotra.Desktop.ViewModels.SpotterMath,
/// and publishes RemoteSpotterState for the remote surface.
/// </summary>
public sealed class RemoteSpotterService : IDisposable
{
    private readonly AppTelemetryHub _hub;
    private bool _disposed;

    public RemoteSpotterState Latest { get; private set; } = RemoteSpotterState.Disconnected;

    // Position-delta heading detection.
    private float _lastPosX = float.NaN;
    private float _lastPosZ = float.NaN;
    /// <summary>
    /// Unit vector of the last movement of more than 0.5 m, used instead of the game's heading
    /// angle once _movingHeadingDetected is set.
    /// </summary>
    private float _movingHeadingX = 0f;
    private float _movingHeadingZ = 0f;
    /// <summary>
    /// Sign from SpotterMath.HeadingFlipFactor, applied to the game heading's sine and cosine while
    /// no movement heading exists yet; starts at 1.
    /// </summary>
    private float _flipFactor = 1f;
    private bool _movingHeadingDetected = false;

    /// <summary>
    /// Most recent distinct top alerts, newest first, at most six.
    /// </summary>
    private readonly List<string> _alertHistory = new();
    private string _lastAlertText = "";
    /// <summary>
    /// Time of the last full radar pass; MinValue lets the first snapshot through.
    /// </summary>
    private DateTime _lastThrottleTime = DateTime.MinValue;
    private static readonly TimeSpan ThrottleInterval = TimeSpan.FromMilliseconds(100);

    public RemoteSpotterService(AppTelemetryHub hub)
    {
        _hub = hub;
        hub.SnapshotPublished += OnSnapshot;
        hub.SessionChanged += OnSessionChanged;
    }

    /// <summary>
    /// Clears position and alert tracking so heading detection restarts and the next movement must
    /// be measured again before the movement heading is used.
    /// </summary>
    private void OnSessionChanged()
    {
        _lastPosX = float.NaN;
        _lastPosZ = float.NaN;
        _movingHeadingDetected = false;
        _alertHistory.Clear();
        _lastAlertText = "";
        _lastThrottleTime = DateTime.MinValue;
        Latest = RemoteSpotterState.Disconnected;
    }

    private void OnSnapshot(TelemetrySnapshot snapshot)
    {
        var player = snapshot.Player;
        var opponents = snapshot.Opponents;

        // No opponent data yet: report reconnecting.
        if (opponents == null || opponents.Entries.Count == 0)
        {
            // Keeps the previous alert history but drops blips; with returns a copy, so Latest is
            // replaced rather than changed in place.
            Latest = Latest with
            {
                Connected = true,
                GameId = snapshot.GameId,
                CurrentAlert = "Reconnecting…",
                CurrentColor = "Clear",
                Blips = Array.Empty<RemoteBlip>()
            };
            return;
        }

        // Both coordinates within 0.1 of zero count as no usable position. Returning here leaves
        // _lastPosX and _lastPosZ untouched, so the next delta is measured from the last good
        // position.
        if (!(Math.Abs(player.PosX) > 0.1 || Math.Abs(player.PosZ) > 0.1))
        {
            Latest = Latest with
            {
                Connected = true,
                GameId = snapshot.GameId,
                CurrentAlert = "Direction unknown — reset position in the shed",
                CurrentColor = "Clear",
                Blips = Array.Empty<RemoteBlip>()
            };
            return;
        }

        // Heading from position delta
        if (!float.IsNaN(_lastPosX))
        {
            float dx = player.PosX - _lastPosX;
            float dz = player.PosZ - _lastPosZ;
            double d = Math.Sqrt((double)(dx * dx + dz * dz));
            // Moves of 0.5 m or less keep the previous heading, so jitter while stationary doesn't
            // turn the radar. Example: dx 3 and dz 4 give d 5 and a heading of (0.6, 0.8).
            if (d > 0.5)
            {
                _movingHeadingX = (float)(dx / d);
                _movingHeadingZ = (float)(dz / d);
                _movingHeadingDetected = true;
                _flipFactor = (float)SpotterMath.HeadingFlipFactor(player.Heading, _movingHeadingX, _movingHeadingZ);
            }
        }

        // Stored on every snapshot that reaches here, including ones the throttle drops, so each
        // delta spans consecutive snapshots.
        _lastPosX = player.PosX;
        _lastPosZ = player.PosZ;

        // Heading and flip factor to pass to build blips
        float headingX = _movingHeadingDetected ? _movingHeadingX : (_flipFactor * (float)Math.Sin(player.Heading));
        float headingZ = _movingHeadingDetected ? _movingHeadingZ : (_flipFactor * (float)Math.Cos(player.Heading));

        // Throttle heavy math updates to ~100ms / 10Hz
        if (_hub.CurrentGameId != LowRateSnapshotMapper.IracingGameId)
        {
            if ((DateTime.Now - _lastThrottleTime) < ThrottleInterval)
                return;
        }
        _lastThrottleTime = DateTime.Now;

        // Build radar blips
        var radarBlips = SpotterMath.BuildBlips(
            opponents.Entries,
            player.PosX, player.PosZ,
            headingX, headingZ,
            player.SpeedKmh,
            name => name);

        // Build alerts and keep a short history
        var alerts = SpotterMath.BuildAlerts(radarBlips);
        // The first real alert wins; with none near, BuildAlerts gives the single "Clear" line.
        string topAlert = alerts.FirstOrDefault(a => a != UnicodePositions.Clear) ?? UnicodePositions.Clear;

        // History only grows when the top alert changes, so a steady alert appears once; when a
        // seventh entry arrives, the oldest one at the end is removed.
        if (topAlert != _lastAlertText)
        {
            _lastAlertText = topAlert;
            _alertHistory.Insert(0, topAlert);
            if (_alertHistory.Count > 6)
            {
                _alertHistory.RemoveAt(_alertHistory.Count - 1);
            }
        }

        // The tag is Clear when there is no alert, TrafficCaution for any alert containing TRAFFIC
        // in any case, and StandbyLeft for every other alert.
        string colorTag = topAlert == UnicodePositions.Clear
            ? "Clear"
            : topAlert.Contains("TRAFFIC", StringComparison.OrdinalIgnoreCase)
                ? "TrafficCaution"
                : "StandbyLeft";

        // History and blips are copied into new lists so the published state doesn't share the
        // mutable _alertHistory.
        Latest = new RemoteSpotterState(
            Connected: true,
            GameId: snapshot.GameId,
            CurrentAlert: topAlert,
            CurrentColor: colorTag,
            Alerts: _alertHistory.ToList(),
            Blips: radarBlips.Select(b => new RemoteBlip(
                b.RightM,
                b.AheadM,
                b.DistanceM,
                b.CarName,
                b.IsClosing)).ToList());
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the handlers are removed only once.
        if (_disposed) return;
        _disposed = true;
        _hub.SnapshotPublished -= OnSnapshot;
        _hub.SessionChanged -= OnSessionChanged;
    }
}
