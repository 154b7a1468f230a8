/*
 * Keeps an editable driver lineup together with race length, stint length and a consecutive-stint
 * limit. Edits are written to settings and rebuild a stint plan through StintPlanner, whose
 * rotation is also handed to the strategy engine. Recompute turns that rotation into timeline
 * blocks scaled to TimelineWidth, per-driver rows compared against tracked driving time, a warning
 * line and live or next-change text. Telemetry snapshots are throttled to about one per second and
 * marshalled to the UI dispatcher, where Refresh derives elapsed race time, a fuel hint and any
 * auto-detected lineup before recomputing. Dispose unhooks the snapshot handler.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

public sealed record TimelineBlock(string Label, string Driver, double Width, string Color, string Tooltip, bool Current, bool Done);
public sealed record DriverTotalRow(string Name, string Color, string PlannedText, string LiveText, string TargetText, string Status, string Tone);

public sealed class StintPlanViewModel : ObservableObject, IDisposable
{
    public const double TimelineWidth = 820.0;
    /// <summary>
    /// Colours are given by position in Drivers and cycle after six rows, so a seventh driver
    /// reuses the first colour.
    /// </summary>
    private static readonly string[] Palette = ["#378ADD", "#1D9E75", "#D85A30", "#BA7517", "#D4537E", "#7F77DD"];

    private readonly AppTelemetryHub _hub;
    private readonly LiveStrategyEngine _engine;
    private readonly AppSettings _settings;
    private readonly DriverTimeTracker _driven;
    private readonly RaceSetupViewModel? _setup;
    /// <summary>
    /// UTC ticks of the last accepted snapshot, accessed with Interlocked because OnSnapshot is not
    /// confined to the UI thread.
    /// </summary>
    private long _lastRef;
    /// <summary>
    /// Holds 1 while a Refresh is queued or running, so further snapshots are dropped rather than
    /// queued behind it.
    /// </summary>
    private int _refreshing;
    private bool _initializing = true;
    private double _race;
    private double _stint;
    private int _maxConsecutive;
    private DriverRotation _rotation = new([], [], []);
    /// <summary>
    /// Seconds into the race from the latest snapshot, or -1 when not timing live; it drives NowX,
    /// the Current and Done flags of blocks and the Live and Next text.
    /// </summary>
    private double _liveElapsed = -1;
    /// <summary>
    /// Set while AdoptLineup rewrites Drivers, so each per-row edit does not save settings and
    /// recompute on its own.
    /// </summary>
    private bool _suppressDriverSeed;

    public StintPlanViewModel(AppTelemetryHub hub, LiveStrategyEngine engine, AppSettings settings, DriverTimeTracker driven, RaceSetupViewModel? setup = null)
    {
        _hub = hub; _engine = engine; _settings = settings; _driven = driven; _setup = setup;
        var value = settings.StintPlan;
        _race = value.RaceMinutes; _stint = value.StintMinutes; _maxConsecutive = Math.Max(1, value.MaxConsecutive);
        foreach (var driver in value.Drivers) AddDriver(driver.Name, driver.MinMinutes, driver.MaxMinutes);
        // Hooked only after the saved drivers are loaded, and _initializing stays true until then,
        // so loading does not write settings back.
        Drivers.CollectionChanged += OnDriversChanged;
        _initializing = false;
        Recompute();
        hub.SnapshotPublished += OnSnapshot;
    }

    public ObservableCollection<LineupDriver> Drivers { get; } = [];
    /// <summary>
    /// Values are rounded to whole minutes; race length may be 0 but stint length is at least 1,
    /// and Changed runs only when Set reports a new value.
    /// </summary>
    public double RaceMinutes { get => _race; set { if (Set(ref _race, Math.Max(0, Math.Round(value)))) Changed(); } }
    public double StintMinutes { get => _stint; set { if (Set(ref _stint, Math.Max(1, Math.Round(value)))) Changed(); } }
    public int MaxConsecutive { get => _maxConsecutive; set { if (Set(ref _maxConsecutive, Math.Clamp(value, 1, 6))) Changed(); } }
    private IReadOnlyList<TimelineBlock> _timeline = [];
    public IReadOnlyList<TimelineBlock> Timeline { get => _timeline; private set => Set(ref _timeline, value); }
    private IReadOnlyList<DriverTotalRow> _totals = [];
    public IReadOnlyList<DriverTotalRow> Totals { get => _totals; private set => Set(ref _totals, value); }
    private string _warnings = "";
    public string Warnings { get => _warnings; private set => Set(ref _warnings, value); }
    private string _live = "";
    public string Live { get => _live; private set => Set(ref _live, value); }
    private string _next = "";
    public string Next { get => _next; private set => Set(ref _next, value); }
    private string _fuelHint = "";
    public string FuelHint { get => _fuelHint; private set { if (Set(ref _fuelHint, value)) Raise(nameof(HasFuelHint)); } }
    public bool HasFuelHint => _fuelHint.Length > 0;
    private double _nowX = -1;
    public double NowX { get => _nowX; private set => Set(ref _nowX, value); }
    public bool HasNow => _nowX >= 0;

    /// <summary>
    /// The default name uses the row count plus one, e.g. with three rows the new one is "Driver
    /// 4".
    /// </summary>
    public void AddDriver() => AddDriver("Driver " + (Drivers.Count + 1), 0, 0);
    /// <summary>
    /// The last remaining row cannot be removed; its handler is detached first so the removed row
    /// no longer triggers Changed.
    /// </summary>
    public void RemoveDriver(LineupDriver row) { if (Drivers.Count > 1) { row.PropertyChanged -= OnDriverChanged; Drivers.Remove(row); } }

    /// <summary>One fuel window of running, in minutes (null when the fuel data is missing).</summary>
    private double? FuelStintMinutes()
    {
        var fuel = _engine.Inputs;
        if (fuel is null || fuel.FuelPerLap <= 0 || fuel.TankCapacity <= 0 || fuel.ReferenceLapSeconds <= 0) return null;
        // One unit is held back from the tank and laps are floored, e.g. tank 100, 3.2 per lap: 99
        // / 3.2 = 30.9 gives 30 laps, and at a 90 s reference lap that is 45 minutes.
        return Math.Floor((double)((fuel.TankCapacity - 1f) / fuel.FuelPerLap)) * fuel.ReferenceLapSeconds / 60.0;
    }

    public void UseFuelStint()
    {
        // Floored again so the stint never exceeds what the tank covers; nothing changes when the
        // fuel data is missing.
        if (FuelStintMinutes() is { } minutes) StintMinutes = Math.Floor(minutes);
    }

    /// <summary>Adopt an auto-detected driver rotation, handing the derived values to the bindings.</summary>
    private void AdoptLineup(IReadOnlyList<string> lineup)
    {
        _suppressDriverSeed = true;
        try
        {
            while (Drivers.Count < lineup.Count) AddDriver("", 0, 0);
            // Never shrinks below one row, the same floor RemoveDriver keeps.
            while (Drivers.Count > lineup.Count && Drivers.Count > 1)
            {
                Drivers[^1].PropertyChanged -= OnDriverChanged;
                Drivers.RemoveAt(Drivers.Count - 1);
            }
            for (var index = 0; index < lineup.Count && index < Drivers.Count; index++)
                Drivers[index].Name = lineup[index];
        }
        finally { _suppressDriverSeed = false; }
        // Recompute is called directly because Changed was suppressed, so the adopted names are
        // not written to settings here.
        Recompute();
    }

    private void AddDriver(string name, double min, double max)
    {
        var row = new LineupDriver { Name = name, MinMinutes = min, MaxMinutes = max };
        row.PropertyChanged += OnDriverChanged;
        Drivers.Add(row);
    }

    private void OnDriversChanged(object? sender, NotifyCollectionChangedEventArgs e) => Changed();
    /// <summary>
    /// Color is ignored because Recompute assigns Color to every row; reacting to it would call
    /// Changed, and therefore Recompute, again.
    /// </summary>
    private void OnDriverChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName != nameof(LineupDriver.Color)) Changed(); }

    private void Changed()
    {
        if (_initializing || _suppressDriverSeed) return;
        _settings.StintPlan = new StintPlanSettings
        {
            RaceMinutes = _race,
            StintMinutes = _stint,
            MaxConsecutive = _maxConsecutive,
            Drivers = Drivers.Select(row => new StintPlanDriver { Name = row.Name, MinMinutes = row.MinMinutes, MaxMinutes = row.MaxMinutes }).ToList()
        };
        SettingsSaveDebouncer.RequestSave();
        Recompute();
    }

    private void OnSnapshot(TelemetrySnapshot snapshot)
    {
        if (!IsPageVisible) return;
        var now = DateTime.UtcNow.Ticks;
        // A snapshot arriving less than a second after the last accepted one is dropped, e.g. at
        // 10 Hz only about one in ten gets through.
        if (now - Interlocked.Read(ref _lastRef) < TimeSpan.TicksPerSecond) return;
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        // The timestamp is taken only after both gates pass, so dropped snapshots do not push the
        // next refresh back.
        Interlocked.Exchange(ref _lastRef, now);
        // Refresh updates bound properties and Drivers, so it runs on the UI dispatcher; the
        // finally clears the flag even when Refresh throws.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try { Refresh(snapshot); }
            finally { Interlocked.Exchange(ref _refreshing, 0); }
        });
    }

    private void Refresh(TelemetrySnapshot snapshot)
    {
        var raceSeconds = _race * 60.0;
        var sessionLeft = snapshot.Session.SessionTimeLeft;
        // Elapsed is race length minus session time left, e.g. a 360-minute race (21600 s) with
        // 18000 s left is 3600 s in, clamped to the race length.
        _liveElapsed = PitWallViewModel.IsOnTrack(snapshot) && sessionLeft > 0 && raceSeconds > 0
            ? Math.Clamp(raceSeconds - sessionLeft, 0, raceSeconds)
            : -1;
        var hint = FuelStintMinutes();
        FuelHint = hint is { } minutes ? $"Fuel to run now: {Math.Floor(minutes)} min" : "";

        // Pick up a changed real lineup (driver change / reconnect) without waiting for a sim switch.
        if (_engine.AutoAdoptedLineup is { Count: >= 2 } detected
            && !detected.SequenceEqual(Drivers.Select(row => row.Name), StringComparer.OrdinalIgnoreCase))
            AdoptLineup(detected);

        Recompute();
    }

    private static string FormatTime(double seconds)
    {
        // Zero or negative shows a dash; otherwise seconds are dropped, e.g. 5430 s shows as "1h
        // 30".
        if (seconds <= 0) return "—";
        return $"{(int)(seconds / 3600)}h {(int)(seconds % 3600 / 60):00}";
    }

    private void Recompute()
    {
        // Colours are reassigned by index each time so they follow row order after adds and
        // removes.
        for (var index = 0; index < Drivers.Count; index++) Drivers[index].Color = Palette[index % Palette.Length];
        // Rows sharing a name share the first such row's colour.
        var colours = Drivers.GroupBy(row => row.Name).ToDictionary(group => group.Key, group => group.First().Color);

        _rotation = StintPlanner.Plan(_race * 60, _stint * 60, Drivers.Select(row => new PlanDriver(row.Name, row.MinMinutes, row.MaxMinutes)).ToList(), _maxConsecutive, 0);
        _engine.SetDriverRotation(_rotation);

        // Floored at 1 s so a zero race length cannot divide by zero in the block widths and NowX.
        var raceSeconds = Math.Max(1.0, _race * 60);
        Timeline = _rotation.Stints.Select(stint =>
        {
            // E.g. a 60-minute stint in a 360-minute race is 3600 / 21600 × 820 ≈ 137, wide enough
            // (over 60) to carry the driver label.
            var width = stint.Seconds / raceSeconds * TimelineWidth;
            var label = width > 60 ? stint.Driver : "";
            var color = colours.TryGetValue(stint.Driver, out var c) ? c : "#888";
            var tooltip = $"Stint {stint.Index} · {stint.Driver} · {FormatTime(stint.StartSeconds)}–{FormatTime(stint.EndSeconds)} · {stint.Seconds / 60.0:F0} min";
            // Two units are taken off for a gap, but a block is never narrower than 2; with
            // _liveElapsed at -1 no block is Current or Done.
            return new TimelineBlock(label, stint.Driver, Math.Max(2, width - 2), color, tooltip, _liveElapsed >= stint.StartSeconds && _liveElapsed < stint.EndSeconds, _liveElapsed >= stint.EndSeconds);
        }).ToList();

        Dictionary<string, double> driven;
        string current;
        lock (_driven)
        {
            // A case-insensitive copy is taken under the lock so planned names match tracked names
            // regardless of casing.
            driven = _driven.Seconds.ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
            current = _driven.Current;
        }
        Totals = _rotation.Totals.Select(total =>
        {
            var lived = driven.TryGetValue(total.Name, out var value) ? value : 0;
            // Over max wins, then under min; "met" needs a positive minimum reached by live
            // driving time, so drivers without a minimum always show "needs min".
            var (status, tone) = total.OverMax ? ("over max", "red") : !total.MeetsMin ? ("under min", "red") : total.MinSeconds > 0 && lived >= total.MinSeconds ? ("✓ met", "green") : ("needs min", "amber");
            return new DriverTotalRow(total.Name, colours.TryGetValue(total.Name, out var c) ? c : "#888", FormatTime(total.PlannedSeconds), FormatTime(lived), total.MinSeconds > 0 ? FormatTime(total.MinSeconds) : "—", status, tone);
        }).ToList();

        var visibleWarnings = _rotation.Warnings.ToList();
        if (_engine.RotationMismatch is { Length: > 0 } conflict) visibleWarnings.Add(conflict);
        if (_engine.AutoAdoptedLineup is { Count: >= 2 }) visibleWarnings.Add("Auto-updated from this session's Practice/Qualifying running order. Adjust below if the real pit lineup still differs.");
        Warnings = string.Join(" · ", visibleWarnings);

        NowX = _liveElapsed >= 0 ? _liveElapsed / raceSeconds * TimelineWidth : -1;
        // HasNow is computed from _nowX, so its change is raised here by hand.
        Raise(nameof(HasNow));

        if (_liveElapsed < 0)
        {
            Live = $"{_rotation.Stints.Count} stint{(_rotation.Stints.Count == 1 ? "" : "s")} planned for a {FormatTime(raceSeconds)} race. Not timing live — plan ahead, or hit Green to see drivers swap at the planned times.";
            // A driver change is the first later stint with a different driver; repeated stints by
            // the opening driver are skipped.
            var first = _rotation.Stints.Skip(1).FirstOrDefault(stint => stint.Driver != _rotation.Stints[0].Driver);
            Next = first is null ? "No lineup needed for this race length." : $"First driver change: {FormatTime(first.StartSeconds)} → {first.Driver}";
        }
        else
        {
            Live = $"At {FormatTime(_liveElapsed)} of {FormatTime(raceSeconds)}" + (current.Length > 0 ? " · in " + current : "");
            // The stint on track is the last one started by now; the next change is the first
            // later stint whose driver differs from it.
            var onTrack = _rotation.Stints.LastOrDefault(stint => stint.StartSeconds <= _liveElapsed);
            var next = _rotation.Stints.Where(stint => stint.StartSeconds > _liveElapsed).FirstOrDefault(stint => onTrack?.Driver != stint.Driver);
            Next = next is null ? "No more changes." : $"In {FormatTime(next.StartSeconds - _liveElapsed)} → {next.Driver}";
        }
    }

    /// <summary>True when a setup plan exists to import.</summary>
    public bool HasSetupPlan => _setup?.LastPlan is { Stints.Count: > 0 };

    /// <summary>
    /// Pulls race length + stint length from the Race Setup plan.
    /// </summary>
    public void ImportFromSetup()
    {
        if (_setup?.LastPlan is not { Stints.Count: > 0 } plan) return;
        // The lap time is parsed with invariant culture; an unparsable or non-positive value
        // silently aborts the import.
        if (!double.TryParse(_setup.LapTimeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lap) || lap <= 0) return;
        Raise(nameof(HasSetupPlan));
        // E.g. an estimated 21550 s is 359.2 minutes, rounded to 359.
        RaceMinutes = Math.Max(1, Math.Round(plan.EstimatedRaceTimeSeconds / 60.0));
        // Stint minutes come from the first stint's laps, e.g. 28 laps × 92.5 s = 2590 s, about 43
        // minutes.
        StintMinutes = Math.Max(1, Math.Round(plan.Stints[0].Laps * lap / 60.0));
    }

    public void Dispose() => _hub.SnapshotPublished -= OnSnapshot;
}
