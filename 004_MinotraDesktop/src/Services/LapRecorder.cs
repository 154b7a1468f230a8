using System.IO;
using System.Text.Json;
using Talredex.Telemetry.Snapshot;
using Telemetry.Core;
using Telemetry.Core.Hub;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Services;

/// <summary>Writes one JSON-lines row per completed lap while driving — the raw material
/// for pit-strategy analytics (fuel/tyre-wear rates).
///
/// One <c>laps-YYYY-MM-DD.jsonl</c> under the logs directory, one JSON object per line,
/// rotated by the shared <see cref="Telemetry.Core.LogRotation"/> once the file holds
/// 5000 lines. A row:
/// <c>{ "ts":local time, "game":"", "epoch":int, "lap":int, "sessionType":"",
/// "track":"", "carModel":"", "lapTimeMs":int, "inPit":bool, "position":int,
/// "gapAheadS":seconds(2dp), "gapBehindS":seconds(2dp), "minTyre":%|null, "fuel":litres(1dp),
/// "fuelPerLap":litres(2dp), "maxWear":% }</c>.</summary>
public sealed class LapRecorder : IDisposable
{
    // Lines written to one file before it is rotated.
    private const int RotateAfterLines = 5000;

    /// <summary>
    /// Unknown game ids are skipped, and replay snapshots are skipped unless includeReplay is set.
    /// </summary>
    private readonly AppTelemetryHub m_hub;
    private readonly string m_logsDir;
    private readonly bool m_includeReplay;
    private bool m_wasInPit = false;        // the lap in progress touched the pit lane
    private string? m_currentFileName = null;
    private int m_linesWritten = 0;
    private bool m_disposed = false;

    public LapRecorder(AppTelemetryHub hub, string logsDir, bool includeReplay = false)
    {
        m_hub = hub;
        m_logsDir = logsDir;
        m_includeReplay = includeReplay;
        Directory.CreateDirectory(logsDir);
        hub.SnapshotPublished += OnSnapshot;
        hub.SessionChanged += Reset;
    }

    public static string FileNameFor(DateTime day) => $"laps-{day:yyyy-MM-dd}.jsonl";

    /// <summary>A new session starts from a clean lap count and re-resolves the log file.</summary>
    private void Reset()
    {
        m_lastSeenLap = -1;
        m_wasInPit = false;
        m_currentFileName = null;
    }

    private int m_lastSeenLap = -1;
    // (game, epoch, lap) of the last row written, so the same lap is never recorded twice.
    private (string Game, long Epoch, int Lap) m_lastRecorded = (TelemetryGameIds.Unknown, -1L, -1);

    private void OnSnapshot(TelemetrySnapshot snap)
    {
        if (snap.GameId == TelemetryGameIds.Unknown) return;
        if (!m_includeReplay && snap.GameId == Talredex.Telemetry.Hub.GameCatalog.ReplayId) return;
        var p = snap.Player;
        // Non-running or stale snapshots return before any lap state changes, so they never
        // advance or reset the lap count.
        if (snap.Status != GameStatus.Running || snap.IsStale)
            return;
        // The flag is latched before the lap-change check, so a pit visit at any point in the lap
        // is kept.
        if (p.InPitLane) m_wasInPit = true;
        int lap = p.CompletedLaps;
        if (lap == m_lastSeenLap) return;
        // A falling lap count, such as a restart without SessionChanged, clears the duplicate
        // guard so the lower lap numbers can be written again.
        if (m_lastSeenLap > 0 && lap < m_lastSeenLap)
            m_lastRecorded = (TelemetryGameIds.Unknown, -1L, -1);
        // The first lap count observed is only recorded when it is lap 1; a higher count
        // may belong to a lap completed before recording started.
        bool first = m_lastSeenLap < 0;
        m_lastSeenLap = lap;
        // A pit visit belongs to the lap that just completed, not to the next one.
        bool lapInPit = m_wasInPit;
        // A car still in the pit lane when the lap ticks over carries the flag into the next lap.
        m_wasInPit = p.InPitLane;
        // Lap 0 is never written. m_lastSeenLap is already updated, so the lap after a skipped
        // first count is recorded.
        if (lap <= 0 || (first && lap > 1)) return;
        int epoch = m_hub.SessionEpoch;
        // Skip when this game and epoch already have a row for this lap or a later one.
        if (m_lastRecorded.Game == snap.GameId && m_lastRecorded.Epoch == epoch && lap <= m_lastRecorded.Lap) return;
        m_lastRecorded = (snap.GameId, epoch, lap);
        var tw = TyresViewModel.PerCornerLife(snap.GameId, p.Tyres.TyreWear);
        var line = new
        {
            ts = DateTime.Now, game = snap.GameId, epoch = epoch, lap = lap,
            sessionType = snap.Session.SessionType, track = snap.Session.TrackName,
            carModel = snap.Opponents?.Entries.FirstOrDefault(e => e.IsPlayer)?.CarModel ?? TelemetryGameIds.Unknown,
            // Games without last-lap timing report a negative value — recorded as 0.
            lapTimeMs = Math.Max(0, p.LastLapTimeMs), inPit = lapInPit,
            position = p.Position, gapAheadS = Math.Round((double)p.GapAhead, 2), gapBehindS = Math.Round((double)p.GapBehind, 2),
            minTyre = tw is not null ? (double?)Math.Round(tw.Min() * 100d, 1) : null,
            fuel = Math.Round((double)p.Fuel, 1), fuelPerLap = Math.Round((double)p.FuelPerLap, 2),
            maxWear = p.Tyres.TyreWear is { Length: > 0 } ? Math.Round((double)(p.Tyres.TyreWear.Max() * 100f), 1) : 0d,
        };
        try
        {
            EnsureCurrentFile();
            File.AppendAllText(m_currentFileName!, JsonSerializer.Serialize(line) + Environment.NewLine);
            m_linesWritten++;
            if (m_linesWritten >= RotateAfterLines)
            {
                LogRotation.Rotate(m_currentFileName!);
                // Null makes the next write resolve the name again and recount lines. The date in
                // the name stays fixed until a rotation or session change clears it.
                m_currentFileName = null; // roll to the new file
                m_linesWritten = 0;
            }
        }
        catch { /* never let recording affect the app */ }
    }

    private void EnsureCurrentFile()
    {
        if (m_currentFileName is not null) return;
        m_currentFileName = Path.Combine(m_logsDir, FileNameFor(DateTime.Now));
        // Existing lines count toward rotation across restarts. For example, a file already
        // holding 4990 lines rotates after 10 more rows.
        m_linesWritten = File.Exists(m_currentFileName)
            ? File.ReadLines(m_currentFileName).Count()
            : 0;
    }

    public void Dispose()
    {
        if (m_disposed) return;
        m_disposed = true;
        m_hub.SnapshotPublished -= OnSnapshot;
        m_hub.SessionChanged -= Reset;
    }
}
