/*
 * Turns telemetry snapshots from the hub into view state for a spotter screen: radar blips around
 * the player, a short proximity alert log and a relative timing table. Snapshots arrive on the
 * publisher's thread. OnSnapshot keeps only the newest one and schedules a UI-thread refresh only
 * when none is pending and at least 100 ms have passed, so snapshots in between are dropped.
 * Refresh works out the player's travel direction from position changes, builds blips and alerts
 * through SpotterMath, and rebuilds each collection only when a string signature of its content
 * changes. Dispose unsubscribes from the hub.
 */
using System.Collections.ObjectModel;
using Minotra.Desktop.ViewModels;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

public sealed class SpotterViewModel : ObservableObject, IDisposable
{
    private readonly AppTelemetryHub _hub;
    private readonly ObservableCollection<RadarBlip> _radarBlips = new();
    private readonly ObservableCollection<SpotterRow> _relative = new();
    private readonly ObservableCollection<AlertItem> _alerts = new();
    private bool _disposed;
    private bool _hasData;
    private string _banner = "";
    private string _gameName = "";
    /// <summary>
    /// Signature of the blip set last copied into RadarBlips; an identical set skips the clear, the
    /// refill and the RadarUpdated event.
    /// </summary>
    private string _lastRadarSig = "";
    private bool _radarAvailable;
    private string _radarNote = "";
    private bool _isStale;

    // ── Relative/radar geometry: track heading + player orientation ──
    private float _trackLength = 5891f;
    /// <summary>
    /// Unit vector of the player's travel direction, taken from the last position change longer
    /// than 0.5 m.
    /// </summary>
    private float _trackHeadX;
    private float _trackHeadZ;
    private bool _hasTruthHeading;
    /// <summary>
    /// NaN until the first usable position arrives, so the first sample only records a position and
    /// gives no heading.
    /// </summary>
    private float _prevPosX = float.NaN, _prevPosZ = float.NaN;
    private float _headingFlipX = 1f;
    private DateTime _lastTrackCaptureUtc = DateTime.MinValue;
    /// <summary>
    /// Holds the local time each alert text was last shown, for the 3-second throttle in
    /// DetectAlerts.
    /// </summary>
    private readonly Dictionary<string, DateTime> _alertCooldown = new();

    public ObservableCollection<RadarBlip> RadarBlips => _radarBlips;
    public ObservableCollection<SpotterRow> Relative => _relative;
    public ObservableCollection<AlertItem> Alerts => _alerts;

    // ── Relative: rows are rebuilt only when the signature of the window changes.
    private readonly object _relSortLock = new();
    /// <summary>
    /// Signature of the rows last shown in Relative; only position, name, gap and laps down go into
    /// it.
    /// </summary>
    private string _lastRelativeSig = "";

    // SpotterViewModel.cs — RADAR Tab Data Properties
    public bool HasData
    {
        get => _hasData;
        private set => Set(ref _hasData, value);
    }

    public bool IsStale
    {
        get => _isStale;
        private set => Set(ref _isStale, value);
    }

    public string Banner
    {
        get => _banner;
        private set => Set(ref _banner, value);
    }

    public string GameName
    {
        get => _gameName;
        private set => Set(ref _gameName, value);
    }

    public bool RadarAvailable
    {
        get => _radarAvailable;
        private set => Set(ref _radarAvailable, value);
    }

    public string RadarNote
    {
        get => _radarNote;
        private set => Set(ref _radarNote, value);
    }


    // Subscribers (view code-behind — decoupled) re-draw the Canvas on signature change.
    public event Action? RadarUpdated;

    public SpotterViewModel(AppTelemetryHub hub)
    {
        _hub = hub;
        _hub.SnapshotPublished += OnSnapshot;
    }

    // Snapshot lands on the producer thread — hop to the UI at most ≤10 Hz.
    private TelemetrySnapshot? _pendingSnapshot;
    private int _refreshPending;
    private long _lastRefreshTicks;

    private void OnSnapshot(TelemetrySnapshot s)
    {
        // Stored before the throttle checks, so a refresh that is already queued still renders
        // this newer snapshot.
        _pendingSnapshot = s;
        var now = DateTime.UtcNow.Ticks;
        // Skips scheduling when the last refresh was scheduled less than 100 ms ago.
        if (now - Interlocked.Read(ref _lastRefreshTicks) < TimeSpan.FromMilliseconds(100).Ticks) return;
        // Exchange returns the old flag, so only the caller that turns it from 0 to 1 schedules a
        // refresh.
        if (Interlocked.Exchange(ref _refreshPending, 1) == 1) return;
        Interlocked.Exchange(ref _lastRefreshTicks, now);
        System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)RefreshLocked);
    }

    private void RefreshLocked()
    {
        // Cleared before reading the snapshot, so a snapshot that arrives while Refresh runs can
        // queue another pass.
        Interlocked.Exchange(ref _refreshPending, 0);
        var s = _pendingSnapshot;
        if (s is not null)
            Refresh(s);
    }

    private void Refresh(TelemetrySnapshot s)
    {
        GameName = s.GameId == GameCatalog.Ids.RF2 ? "rFactor 2" : GameCatalog.DisplayName(s.GameId);
        if (s.Session.TrackLengthM > 0) _trackLength = s.Session.TrackLengthM;
        var opp = s.Opponents;
        // With no opponents the radar is turned off and the banner depends on the game. PCARS2 and
        // RF2 are told to wait for track data, and every other game is called a read-only feed.
        if (opp is null || opp.Entries.Count == 0)
        {
            HasData = false;
            IsStale = false;
            Banner = s.GameId == GameCatalog.Ids.PCARS2 || s.GameId == GameCatalog.Ids.RF2
                ? "Waiting for track data…"
                : "Read-only feed — no data from this game.";
            RadarAvailable = false;
            return;
        }

        HasData = true;
        IsStale = opp.IsStale;
        Banner = opp.IsStale ? "Telemetry stale." : "";

        var player = s.Player;
        // A position within 0.1 of the origin on both axes counts as no position at all.
        bool havePosition = Math.Abs(player.PosX) > 0.1 || Math.Abs(player.PosZ) > 0.1;

        // Relative + radar: player bearing from position deltas between snapshots.
        // Needs travel per cycle (skip when effectively static).
        if (havePosition)
        {
            float headX, headZ;
            if (!float.IsNaN(_prevPosX))
            {
                float dx = player.PosX - _prevPosX, dz = player.PosZ - _prevPosZ;
                double travel = Math.Sqrt(dx * dx + dz * dz);
                // Moves of 0.5 m or less keep the previous heading. Example: dx = 3 and dz = 4
                // give a travel of 5 and a heading of (0.6, 0.8).
                if (travel > 0.5)
                {
                    _trackHeadX = (float)(dx / travel);
                    _trackHeadZ = (float)(dz / travel);
                    _hasTruthHeading = true;
                    _headingFlipX = (float)SpotterMath.HeadingFlipFactor(player.Heading, _trackHeadX, _trackHeadZ);
                }
            }
            _prevPosX = player.PosX;
            _prevPosZ = player.PosZ;

            // Until a position-delta heading exists, fall back to the game heading with the flip factor.
            headX = _hasTruthHeading ? _trackHeadX : _headingFlipX * (float)Math.Sin(player.Heading);
            headZ = _hasTruthHeading ? _trackHeadZ : _headingFlipX * (float)Math.Cos(player.Heading);
            // The colour selector passes each colour through unchanged.
            var blips = SpotterMath.BuildBlips(opp.Entries, player.PosX, player.PosZ, headX, headZ, player.SpeedKmh, c => c);
            // Positions are rounded to 0.1 m in the signature, so smaller shifts do not redraw the
            // canvas.
            var blipSig = string.Join("|", blips.Select(b => $"{b.RightM:F1},{b.AheadM:F1},{b.ColorHex}"));
            if (blipSig != _lastRadarSig)
            {
                _lastRadarSig = blipSig;
                _radarBlips.Clear();
                foreach (var b in blips) _radarBlips.Add(b);
                RadarAvailable = true;
                RadarNote = "";
                RadarUpdated?.Invoke();
            }
            // Runs on every refresh with a position, even when the blips did not change.
            DetectAlerts(blips);
        }
        else
        {
            RadarAvailable = false;
            RadarNote = "No player position — open a track session.";
        }

        RebuildRelative(opp);
    }

    private void DetectAlerts(IReadOnlyList<RadarBlip> blips)
    {
        var lines = SpotterMath.BuildAlerts(blips);
        var now = DateTime.Now;
        var newAlerts = new List<AlertItem>();

        foreach (var line in lines)
        {
            // "Clear" is shown only when the newest alert shown is something else. Even then it
            // appears at most once every 3 seconds.
            if (line == UnicodePositions.Clear)
            {
                // Don't spam "clear" — only show it if the last alert wasn't "clear".
                if (Alerts.Count > 0 && Alerts[0].Text != UnicodePositions.Clear)
                {
                    // Show brief "clear" but at most once per 3 seconds.
                    if (_alertCooldown.TryGetValue(UnicodePositions.Clear, out var last2) &&
                        (now - last2).TotalSeconds < 3.0)
                        continue;

                    _alertCooldown[UnicodePositions.Clear] = now;
                    newAlerts.Add(new AlertItem(now.ToString("HH:mm:ss"), UnicodePositions.Clear));
                }
                continue;
            }

            // Throttle each alert type to max 1 per 3 seconds.
            if (_alertCooldown.TryGetValue(line, out var lastFire))
            {
                if ((now - lastFire).TotalSeconds < 3.0)
                    continue;
            }

            _alertCooldown[line] = now;
            newAlerts.Add(new AlertItem(now.ToString("HH:mm:ss"), line));
        }

        if (newAlerts.Count > 0)
        {
            // Each item goes to index 0 in turn, so the last alert in the batch ends up on top.
            foreach (var a in newAlerts)
                Alerts.Insert(0, a);

            // Keep only the 8 most recent alerts.
            while (Alerts.Count > 8)
                Alerts.RemoveAt(Alerts.Count - 1);
        }
    }

    private void RebuildRelative(OpponentSection o)
    {
        // Entries with a valid position, in race order.
        var byRaceOrder = o.Entries
            .Where(e => e.Position > 0)
            .OrderBy(e => e.Position)
            .ToList();

        // Entries with no valid position give no rows, and the table keeps what it last showed.
        if (byRaceOrder.Count == 0) return;

        // Window of rows around the player; laps down are measured against the most laps in the list.
        int playerPos = _hub.Latest?.Player.Position ?? 1;
        // Example: the player in 10th with 20 entries gives from = 4 and to = 15. That is indices
        // 4 to 14, eleven rows.
        int from = Math.Max(0, playerPos - 6);
        int to = Math.Min(byRaceOrder.Count, playerPos + 5);
        // Laps down are measured against the highest lap count in the list. The result is clamped
        // at zero below.
        var leaderLap = byRaceOrder.Max(e => e.Laps);

        var rows = new List<SpotterRow>();
        for (int k = from; k < to; k++)
        {
            var e = byRaceOrder[k];
            bool isPlayer = e.Position == playerPos;
            // A row shows its gap to the car ahead when that gap is positive. Otherwise it shows
            // its gap to the leader, "—" for the player, or "?" when there is no gap.
            string gap = !isPlayer && e.GapToAhead > 0
                ? $"+{e.GapToAhead.ToString("0.0")} s"
                : !isPlayer && e.GapToLeader > 0
                    ? $"+{e.GapToLeader.ToString("0.0")} s"
                    : isPlayer ? "—" : "?";

            rows.Add(new SpotterRow(
                e.Position,
                e.DriverName,
                gap,
                Math.Max(0, leaderLap - e.Laps),
                "",
                e.PitStatus switch
                {
                    "Pit" => "PIT",
                    "Garage" => "GAR",
                    "Sector" => "SEC",
                    _ => ""
                },
                e.Position == byRaceOrder[0].Position, // leader row
                e.Position == playerPos,
                e.HasGameTiming));
        }

        // Rebuild only when the window content changed — a signature of every row.
        var sig = string.Join("|", rows.Select(r => $"{r.Position}:{r.Name}:{r.Gap}:{r.LapsDown}"));
        if (sig == _lastRelativeSig) return;
        _lastRelativeSig = sig;
        // Rows are built in position order — append directly.
        _relative.Clear();
        foreach (var row in rows)
            _relative.Add(row);
    }

    public void Dispose()
    {
        // Calling Dispose more than once is harmless, and the handler is removed only once.
        if (_disposed) return;
        _disposed = true;
        _hub.SnapshotPublished -= OnSnapshot;
    }
}

/// <summary>
/// Holds a bindable driver entry with a name, a display colour and minimum and maximum minutes.
/// </summary>
public sealed class LineupDriver : ObservableObject
{
    private string _name = "";
    private string _color = "#4FC3F7";
    private double _minMinutes;
    private double _maxMinutes;

    /// <summary>
    /// A null name is stored as an empty string.
    /// </summary>
    public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    /// <summary>
    /// Values are rounded to whole minutes and floored at zero. For example, -2.4 becomes 0 and
    /// 12.6 becomes 13. Math.Round's default rounds halves to even, so 12.5 becomes 12.
    /// </summary>
    public double MinMinutes { get => _minMinutes; set => Set(ref _minMinutes, Math.Max(0, Math.Round(value))); }
    public double MaxMinutes { get => _maxMinutes; set => Set(ref _maxMinutes, Math.Max(0, Math.Round(value))); }
    public string Color { get => _color; set => Set(ref _color, value); }
}
