/*
 * Turns telemetry snapshots from the hub into a live timing table with class tabs, a session
 * summary line and per-car stint details. OnSnapshot runs on the publisher's thread. When the view
 * model owns its stint tracker, it feeds every live, fresh snapshot into that tracker. It then
 * throttles rendering and queues RenderRows on the WPF dispatcher. RenderRows rebuilds the class
 * tabs, builds the rows for the selected class and patches Rows in place. The stint tracker is
 * used on both threads, so every access locks on it. Dispose unsubscribes from the hub's two
 * events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

public sealed class TimingsViewModel : ObservableObject, IDisposable
{
    private readonly AppTelemetryHub _hub;
    private readonly CarStintTracker _stints;   // owned fallback, or shared with PitWall
    private readonly bool _ownStints;           // true when standalone: drive it ourselves
    private bool _disposed;
    /// <summary>
    /// UTC ticks of the last render that was scheduled; it is read and written with Interlocked
    /// because snapshots arrive off the UI thread.
    /// </summary>
    private long _tickTicks;
    /// <summary>
    /// Holds 1 while a render is queued or running, so that at most one dispatcher render is
    /// pending at a time.
    /// </summary>
    private int _tickBusy;

    public ObservableCollection<TimingRow> Rows { get; } = new();
    public ObservableCollection<ClassTab> Classes { get; } =
        [new ClassTab("", "OVERALL", "#5B8CC4")];

    /// <summary>
    /// Joined text of the last applied rows, so that identical output skips the collection updates.
    /// </summary>
    private string _lastKey = "";
    public ClassTab SelectedClass
    {
        get => field;
        // Clearing the key makes the next render apply the rows for the new class even if their
        // text matches the previous result.
        set { if (Set(ref field, value)) _lastKey = ""; }
    } = null!;

    public string Capability { get => field; private set => Set(ref field, value); } = "";
    public bool HasData { get => field; private set => Set(ref field, value); }
    public bool IsStale { get => field; private set => Set(ref field, value); }
    public string GapHeader { get => field; private set => Set(ref field, value); } = "TIME";
    public string SessionLine { get => field; private set => Set(ref field, value); } = "";

    public TimingsViewModel(AppTelemetryHub hub, CarStintTracker? stints = null)
    {
        _hub = hub;
        _ownStints = stints is null;
        _stints = stints ?? new();
        // The OVERALL tab has an empty key, which RenderRows treats as "no class filter".
        SelectedClass = Classes[0];
        hub.SnapshotPublished += OnSnapshot;
        hub.SessionChanged += OnSessionChanged;
    }

    private void OnSessionChanged()
    {
        // Only an owned tracker is reset; a shared tracker is left to its owner.
        if (_ownStints) lock (_stints) _stints.Reset();
    }

    // Feeds the owned stint tracker from live, fresh snapshots, then hands
    // the snapshot to the UI thread for rendering.
    private void OnSnapshot(TelemetrySnapshot snap)
    {
        if (_ownStints && snap.Status == GameStatus.Live && !snap.IsStale)
            lock (_stints) _stints.Update(PitWallViewModel.RaceOrder(snap));

        if (!IsPageVisible) return;
        // Render cadence is 500 ms. The stint update above stays on the
        // publish cadence so a pit window is never missed between ticks.
        var now = DateTime.UtcNow.Ticks;
        // For example, with the last render at t, a snapshot at t+300 ms is dropped and one at
        // t+500 ms passes.
        if (now - Interlocked.Read(ref _tickTicks) < 500 * TimeSpan.TicksPerMillisecond) return;
        // Exchange returns the old flag; a 1 means a render is still pending, so this snapshot is
        // skipped.
        if (Interlocked.Exchange(ref _tickBusy, 1) == 1) return;
        // The timestamp is stamped only after this call has won the busy flag.
        Interlocked.Exchange(ref _tickTicks, now);
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try { RenderRows(snap); }
            finally { Interlocked.Exchange(ref _tickBusy, 0); }
        });
    }

    private void RenderRows(TelemetrySnapshot snap)
    {
        // Unknown game ids get an empty capability label.
        Capability = snap.GameId switch
        {
            GameIds.Iracing        => Labels.ConnCapIracing,
            GameIds.Acc or GameIds.AccConsole => Labels.ConnCapAcc,
            GameIds.Rf2            => Labels.ConnCapRf2,
            GameIds.Rf1            => Labels.ConnCapRf1,
            GameIds.AssettoCorsa   => Labels.ConnCapAssetto,
            GameIds.Automobilista2 => Labels.ConnCapAutomobilista2,
            _                      => "",
        };

        var cars = snap.Opponents;
        // Missing or empty opponents clear the table and reset the key, so the next data repaints
        // every row.
        if (cars is null || cars.Entries.Count == 0) { HasData = false; IsStale = false; Rows.Clear(); _lastKey = ""; return; }
        HasData = true;
        IsStale = cars.IsStale;
        var iracing = PitWallViewModel.IsIracing(snap);
        GapHeader = iracing ? Labels.Time : Labels.Gap;
        var s = snap.Session;
        // Blank parts are dropped so no separators dangle. For example, 5400 s left shows "1:30",
        // and a day and an hour left shows "25:00".
        SessionLine = string.Join(" · ", new[]
        {
            s.SessionType,
            s.TrackName,
            s.TotalLaps > 0 ? $"{s.TotalLaps} {Labels.TimingsLaps}"
                : s.SessionTimeLeft > 0
                    ? $"{(int)(s.SessionTimeLeft / 3600)}:{(int)(s.SessionTimeLeft % 3600 / 60):00}{Labels.TimingsRemaining}"
                    : ""
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // Cars without a positive position are dropped, and the rest are ordered by position.
        var sorted = PitWallViewModel.SmoothedRaceOrder(PitWallViewModel.RaceOrder(snap), snap)
            .Where(c => c.Position > 0)
            .OrderBy(c => c.Position).ToList();
        UpdateClasses(sorted, cars.Entries);

        // Duplicate keys keep the first entry, so ToDictionary sees each key only once.
        var byCar = cars.Entries.GroupBy(e => OppKey(e.CarId, e.DriverName, e.RaceNumber))
            .ToDictionary(g => g.Key, g => g.First());
        var leader      = sorted.FirstOrDefault();
        // Minimum positive best lap across all classes, or 0 when nobody has set one; it drives
        // the non-iRacing gaps and the "overall" badges.
        var overallBest = sorted.Where(c => c.BestLapSeconds > 0)
                                .Select(c => c.BestLapSeconds)
                                .DefaultIfEmpty(0f).Min();

        var classKey = SelectedClass?.Key ?? "";
        // The class key is the class colour string, so filtering compares colours.
        var view = classKey.Length == 0 ? sorted : sorted.Where(c => c.ClassColor == classKey).ToList();

        var rows = new List<TimingRow>(view.Count);
        for (var i = 0; i < view.Count; i++)
        {
            var c = view[i];
            CarStint cst;
            lock (_stints) cst = _stints.For(c);
            byCar.TryGetValue(OppKey(c.CarId, c.Name, c.Number), out var opp);
            // iRacing: seconds behind the leader of the shown list, then the
            // difference to the car ahead. Everyone else: best-lap deficit to
            // the overall best lap, then the best-lap difference to the car ahead.
            string gap, vsAhead;
            var gdelta = false;
            var prev = i > 0 ? view[i - 1] : null;
            if (iracing)
            {
                // For example, with the leader on 30 laps and this car on 29, a 95 s gap with a 92
                // s last lap shows "+1 Lap", while an 80 s gap shows "+80.000".
                var lapsDown = leader is null ? 0 : leader.Laps - c.Laps;
                // Shown as lapped only when a lap down and the gap exceeds a
                // lap time (90 s when no last lap is known).
                gap = i == 0 && classKey.Length == 0 ? "—"
                    : lapsDown >= 1 && c.GapToLeader > (c.LastLapSeconds > 0 ? c.LastLapSeconds : 90f) ? $"+{lapsDown} Lap"
                    : $"+{c.GapToLeader - (classKey.Length == 0 ? 0f : view[0].GapToLeader):0.000}";
                var vs = prev is null ? 0f : c.GapToLeader - prev.GapToLeader;
                vsAhead = prev is not null ? $"{vs:0.000}" : "";
                // A gap to the car ahead strictly between 0 and 1 s marks the row as a battle.
                gdelta = prev is not null && (vs > 0f && vs < 1f);
            }
            else
            {
                // The first shown row displays its own best lap as a lap time. Each later row
                // shows its deficit to the overall best, e.g. 92.345 against 91.000 gives
                // "+1.345".
                gap = c.BestLapSeconds > 0
                    ? i == 0 ? FmtLap(c.BestLapSeconds)
                             : $"+{c.BestLapSeconds - overallBest:0.000}"
                    : "—";
                vsAhead = prev is not null && prev.BestLapSeconds > 0 && c.BestLapSeconds > 0
                    ? $"{c.BestLapSeconds - prev.BestLapSeconds:0.000}"
                    : "";
            }
            // A last lap within 0.5 ms of the overall best gets the overall badge; otherwise, one
            // within 0.5 ms of the car's own best gets the personal-best badge.
            var last = c.LastLapSeconds <= 0 ? ""
                     : Math.Abs(c.LastLapSeconds - overallBest) < 0.0005f ? Labels.LapOverall
                     : c.BestLapSeconds > 0 && Math.Abs(c.LastLapSeconds - c.BestLapSeconds) < 0.0005f ? Labels.LapBest
                     : "";
            // Stops come from the game when the opponent entry has a non-negative count, and from
            // the stint tracker otherwise. Stint laps are blank while the car is in the pit.
            rows.Add(new TimingRow(
                c.Position, c.ClassPosition, c.Number > 0 ? c.Number.ToString(CultureInfo.InvariantCulture) : "", c.Name,
                opp?.CarModel ?? "",
                string.IsNullOrEmpty(c.ClassColor) ? "#5B8CC4" : c.ClassColor,
                c.Laps,
                gap, vsAhead,
                FmtLap(c.LastLapSeconds), last,
                FmtLap(c.BestLapSeconds),
                c.BestLapSeconds > 0 && Math.Abs(c.BestLapSeconds - overallBest) < 0.0005f,
                opp?.Stops is >= 0 and var so ? so : cst.Stops,
                cst.InPit ? "" : $"{cst.StintLaps}",
                cst.InPit ? Labels.StatusInPit : cst.OutLap ? Labels.TrackOutLap : "",
                c.IsPlayer,
                IsBattle: gdelta,
                HasGameTiming: opp?.HasGameTiming ?? false,
                Sectors: FmtSectors(opp?.LastSectors)));
        }

        // Each row's text is joined with U+241F. If the result matches the last render, the
        // collection is left untouched.
        var key = string.Join("\u241f", rows.Select(r => r.ToString()));
        if (key == _lastKey) return;
        _lastKey = key;

        for (var i = 0; i < rows.Count; i++)
        {
            // Rows that differ are replaced in place, new ones are appended and the surplus tail
            // is removed. This raises fewer change notifications than clearing and refilling.
            if (i < Rows.Count) { if (Rows[i] != rows[i]) Rows[i] = rows[i]; }
            else Rows.Add(rows[i]);
        }
        while (Rows.Count > rows.Count) Rows.RemoveAt(Rows.Count - 1);
    }

    // Key that matches timings to opponent entries: the car id when the sim
    // provides one, otherwise driver name and race number.
    private static string OppKey(int carId, string name, int raceNum) =>
        carId < 0 ? $"{name}#{raceNum}" : $"id:{carId}";

    // Sector times of the last lap joined by "|"; blank unless every sector
    // time is known.
    private static string FmtSectors(float[]? s) =>
        s is not { Length: > 0 } || !s.All(x => x > 0) ? ""
        : string.Join("|", s.Select(x => x.ToString("0.000", CultureInfo.InvariantCulture)));

    private void UpdateClasses(List<CarTiming> sorted, IReadOnlyList<OpponentEntry> opponents)
    {
        // Display name per class colour: the first entry's class name, upper-cased.
        var names = opponents.Where(o => !string.IsNullOrEmpty(o.ClassColor) && !string.IsNullOrEmpty(o.ClassName))
            .GroupBy(o => o.ClassColor).ToDictionary(g => g.Key, g => g.First().ClassName.ToUpperInvariant());
        var keys = sorted.Select(c => c.ClassColor).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
        // With fewer than two classes, only the OVERALL tab is shown.
        if (keys.Count < 2) keys.Clear();

        var wanted = new List<string> { "" }; wanted.AddRange(keys);
        // Unchanged tab keys skip the rebuild, which keeps the current selection object.
        if (Classes.Select(c => c.Key).SequenceEqual(wanted)) return;

        var prev = SelectedClass?.Key ?? "";
        Classes.Clear();
        Classes.Add(new ClassTab("", "OVERALL", "#5B8CC4"));
        var i = 1;
        foreach (var k in keys)
        {
            // Classes without a name become "CLASS n", numbered in order of first appearance in
            // the race order.
            Classes.Add(new ClassTab(k, names.TryGetValue(k, out var n) ? n : $"CLASS {i}", k));
            i++;
        }
        // The previous selection is restored by key, or falls back to OVERALL if its class is
        // gone. RenderRows reads SelectedClass after this call, so its filter uses the restored
        // tab.
        SelectedClass = Classes.FirstOrDefault(c => c.Key == prev) ?? Classes[0];
    }

    /// <summary>
    /// For example, 83.456 gives "1:23.456"; zero, negative or NaN gives "—", because !(s &gt; 0)
    /// is also true for NaN.
    /// </summary>
    private static string FmtLap(float s) =>
        !(s > 0) ? "—" : $"{(int)(s / 60)}:{s % 60:00.000}";

    public void Dispose()
    {
        // Repeat calls do nothing. The stint tracker is not disposed here.
        if (_disposed) return;
        _disposed = true;
        _hub.SnapshotPublished -= OnSnapshot;
        _hub.SessionChanged    -= OnSessionChanged;
    }
}
