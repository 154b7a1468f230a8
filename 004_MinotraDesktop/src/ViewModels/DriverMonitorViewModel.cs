/*
 * Turns telemetry snapshots and strategy-engine state into bindable values for a driver monitor
 * page. Hub snapshots are kept as the latest one and are pushed on the WPF dispatcher at most
 * about every 250 ms, and only while the page is visible. Each push copies session, car, tyre,
 * stint and opponent values into Tracked properties and collections. Stint history comes from a
 * StintTracker, which the push path and session resets share under one lock. Radio texts are
 * copied from the engine state whenever the engine raises either of its two events, and Dispose
 * detaches all four handlers.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Minotra.Desktop.Services;
using Minotra.Domain.Stints;
using Minotra.Domain.Strategy;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// The driver monitor: live vehicle status, team-radio calls fed by the
/// strategy engine, and the stint history card.
/// </summary>
public sealed class DriverMonitorViewModel : ObservableObject, IDisposable
{
    private readonly AppTelemetryHub _hub;
    private readonly StintTracker _stints = new();
    /// <summary>
    /// OnSessionChanged resets _stints on whatever thread the hub raises that event, while Push and
    /// RebuildStintsUi read it on the dispatcher, so every access is taken under this lock.
    /// </summary>
    private readonly object _stintsLock = new();
    private bool _disposed;

    // ---------- Session ----------
    public Tracked<string> SessionType { get; }
    public Tracked<string> TrackName { get; }
    public Tracked<string> TrackConfig { get; }
    public Tracked<string> Condition { get; }
    public Tracked<string> Weather { get; }
    public Tracked<float> AirTemp { get; }
    public Tracked<float> RoadTemp { get; }

    // ---------- Live vehicle ----------
    public Tracked<int> Position { get; }
    public Tracked<int> TotalDrivers { get; }
    public Tracked<int> CompletedLaps { get; }
    public Tracked<int> TotalLaps { get; }
    public Tracked<int> LastLapTimeMs { get; }
    public Tracked<int> BestLapTimeMs { get; }
    public Tracked<int> CurrentLapTimeMs { get; }
    public Tracked<float> SessionTimeLeft { get; }
    public Tracked<float> GapAhead { get; }
    public Tracked<float> GapBehind { get; }
    public Tracked<float> SpeedKmh { get; }
    public Tracked<int> Gear { get; }
    public Tracked<float> Fuel { get; }
    public Tracked<float> FuelEstimatedLaps { get; }
    public Tracked<float> FuelPerLap { get; }
    public Tracked<float> PressureFL { get; }
    public Tracked<float> PressureFR { get; }
    public Tracked<float> PressureRL { get; }
    public Tracked<float> PressureRR { get; }
    public Tracked<int> BrakeTempFL { get; }
    public Tracked<int> BrakeTempFR { get; }
    public Tracked<int> BrakeTempRL { get; }
    public Tracked<int> BrakeTempRR { get; }
    public Tracked<float> WearFL { get; }
    public Tracked<float> WearFR { get; }
    public Tracked<float> WearRL { get; }
    public Tracked<float> WearRR { get; }
    public Tracked<int> WheelTempFL { get; }
    public Tracked<int> WheelTempFR { get; }
    public Tracked<int> WheelTempRL { get; }
    public Tracked<int> WheelTempRR { get; }

    // ---------- Stints ----------
    public ObservableCollection<StintRow> Stints { get; } = new();
    public Tracked<string> StintTotalLaps { get; }
    public Tracked<string> StintAvgLap { get; }
    public Tracked<string> StintBestLap { get; }
    public Tracked<string> StintFuelUsed { get; }
    public Tracked<string> StintTyreWear { get; }
    public Tracked<string> StintStatus { get; }

    // ---------- Radio (fed by LiveStrategyEngine) ----------
    public ObservableCollection<DriverRow> Drivers { get; } = new();
    public Tracked<string> CallText { get; }
    public Tracked<string> CallColor { get; }
    public Tracked<string> CallFuelText { get; }
    public Tracked<string> TrafficText { get; }
    public Tracked<string> CallWeatherText { get; }
    public Tracked<string> WeatherColor { get; }
    public Tracked<string> StrategistText { get; }
    private bool _hasStrategist;
    public bool HasStrategist { get => _hasStrategist; private set => Set(ref _hasStrategist, value); }

    private readonly LiveStrategyEngine _strategyEngine;
    /// <summary>
    /// Summary of the last opponent list drawn into Drivers; an empty string makes the next
    /// non-empty list always redraw.
    /// </summary>
    private string _lastTimingFingerprint = "";
    /// <summary>
    /// Track length handed to OpponentRows.Build; it is replaced only by positive session values,
    /// so a snapshot without a length keeps the previous one.
    /// </summary>
    private float _trackLengthM = 5891f;
    /// <summary>
    /// Supplies the card's average and best lap and is appended to the history rows while in
    /// progress; replaced by each frame's tracker result when that result has a current stint.
    /// </summary>
    private Stint _currentStint = new(1, 0, 0, 0, 0f, 0f, 0f, 0, true, false);
    /// <summary>
    /// Newest snapshot seen while the page is visible; written by OnSnapshot and read by PushUi, so
    /// a push always draws the latest stored frame, not the one that queued it.
    /// </summary>
    private TelemetrySnapshot? _latest;
    /// <summary>
    /// A 0 or 1 flag, swapped with Interlocked, that keeps at most one PushUi queued on the
    /// dispatcher.
    /// </summary>
    private int _pushInFlight;
    /// <summary>
    /// UTC ticks at which the last push was queued, compared against the throttle interval in
    /// OnSnapshot.
    /// </summary>
    private long _lastPushTicks;

    /// <summary>
    /// Every Tracked property is created and the stint and radio ones given placeholder text before
    /// any handler is attached, so an event raised right after subscribing finds all of them set.
    /// </summary>
    public DriverMonitorViewModel(AppTelemetryHub hub, LiveStrategyEngine engine)
    {
        _hub = hub;
        _strategyEngine = engine;
        SessionType = Track<string>(PageRows.SessionType);
        TrackName = Track<string>(PageRows.TrackName);
        TrackConfig = Track<string>(PageRows.TrackConfig);
        Condition = Track<string>(PageRows.Condition);
        Weather = Track<string>(PageRows.Weather);
        AirTemp = Track<float>(PageRows.AirTemp);
        RoadTemp = Track<float>(PageRows.RoadTemp);
        Position = Track<int>(PageRows.Position);
        TotalDrivers = Track<int>(PageRows.TotalDrivers);
        CompletedLaps = Track<int>(PageRows.CompletedLaps);
        TotalLaps = Track<int>(PageRows.TotalLaps);
        LastLapTimeMs = Track<int>(PageRows.LastLapTimeMs);
        BestLapTimeMs = Track<int>(PageRows.BestLapTimeMs);
        CurrentLapTimeMs = Track<int>(PageRows.CurrentLapTimeMs);
        SessionTimeLeft = Track<float>(PageRows.SessionTimeLeft);
        GapAhead = Track<float>(PageRows.GapAhead);
        GapBehind = Track<float>(PageRows.GapBehind);
        SpeedKmh = Track<float>(PageRows.SpeedKmh);
        Gear = Track<int>(PageRows.Gear);
        Fuel = Track<float>(PageRows.Fuel);
        FuelEstimatedLaps = Track<float>(PageRows.FuelEstimatedLaps);
        FuelPerLap = Track<float>(PageRows.FuelPerLap);
        PressureFL = Track<float>(PageRows.PressureFL);
        PressureFR = Track<float>(PageRows.PressureFR);
        PressureRL = Track<float>(PageRows.PressureRL);
        PressureRR = Track<float>(PageRows.PressureRR);
        BrakeTempFL = Track<int>(PageRows.BrakeTempFL);
        BrakeTempFR = Track<int>(PageRows.BrakeTempFR);
        BrakeTempRL = Track<int>(PageRows.BrakeTempRL);
        BrakeTempRR = Track<int>(PageRows.BrakeTempRR);
        WearFL = Track<float>(PageRows.WearFL);
        WearFR = Track<float>(PageRows.WearFR);
        WearRL = Track<float>(PageRows.WearRL);
        WearRR = Track<float>(PageRows.WearRR);
        WheelTempFL = Track<int>(PageRows.WheelTempFL);
        WheelTempFR = Track<int>(PageRows.WheelTempFR);
        WheelTempRL = Track<int>(PageRows.WheelTempRL);
        WheelTempRR = Track<int>(PageRows.WheelTempRR);
        StintTotalLaps = Track<string>(PageRows.StintTotalLaps);
        StintAvgLap = Track<string>(PageRows.StintAvgLap);
        StintBestLap = Track<string>(PageRows.StintBestLap);
        StintFuelUsed = Track<string>(PageRows.StintFuelUsed);
        StintTyreWear = Track<string>(PageRows.StintTyreWear);
        StintStatus = Track<string>(PageRows.StintStatus);
        CallText = Track<string>(PageRows.CallText);
        CallColor = Track<string>(PageRows.CallColor);
        CallFuelText = Track<string>(PageRows.CallFuelText);
        TrafficText = Track<string>(PageRows.TrafficText);
        CallWeatherText = Track<string>(PageRows.CallWeatherText);
        WeatherColor = Track<string>(PageRows.WeatherColor);
        StrategistText = Track<string>(PageRows.Strategist);
        StintTotalLaps.Value = UiText.Dash;
        StintAvgLap.Value = UiText.PlaceholderClock;
        StintBestLap.Value = UiText.PlaceholderClock;
        StintFuelUsed.Value = PageRows.StintFuelUsedFormat;
        StintTyreWear.Value = UiText.Dash;
        StintStatus.Value = PageRows.StintStatusUnavailable;
        CallText.Value = PageRows.CallDefault;
        CallColor.Value = UiText.ClearColor;
        CallFuelText.Value = UiText.Dash;
        TrafficText.Value = PageRows.TrafficDefault;
        CallWeatherText.Value = UiText.Dash;
        WeatherColor.Value = UiText.ClearColor;
        hub.SnapshotPublished += OnSnapshot;
        hub.SessionChanged += OnSessionChanged;
        engine.Changed += OnStrategyChanged;
        engine.StateUpdated += OnStrategyChanged;
    }

    /// <summary>
    /// Clears the stint history on a session change and then redraws the stint card synchronously
    /// on the dispatcher; when no WPF Application exists only the reset happens.
    /// </summary>
    private void OnSessionChanged()
    {
        lock (_stintsLock)
        {
            _stints.Reset();
        }

        System.Windows.Application.Current?.Dispatcher.Invoke(RebuildStintsUi);
    }

    /// <summary>
    /// Builds the stint card from the tracker's history plus the current stint; it runs on the
    /// dispatcher, called from Push and OnSessionChanged, because it edits the bound Stints
    /// collection.
    /// </summary>
    private void RebuildStintsUi()
    {
        lock (_stintsLock)
        {
            var rows = new List<StintRow>();
            foreach (var stint in _stints.History)
            {
                rows.Add(ToRow(stint));
            }

            // The current stint is appended only while running and when its number is above the
            // history count, meaning it is not yet in history: two finished stints plus stint 3 in
            // progress give three rows.
            if (_currentStint.InProgress && _currentStint.Number > rows.Count)
            {
                rows.Add(ToRow(_currentStint));
            }

            // The bound collection is cleared and refilled only if the row count differs or some
            // row pair compares unequal, so an unchanged history leaves the list untouched.
            if (Stints.Count != rows.Count || !Stints.Zip(rows).All(pair => pair.First == pair.Second))
            {
                Stints.Clear();
                foreach (var row in rows)
                {
                    Stints.Add(row);
                }
            }

            // Lap and fuel totals sum every row, the running stint included; rows of 12 and 9 laps
            // show 21.
            var totalLaps = Stints.Sum(item => item.Laps);
            StintTotalLaps.Value = $"{totalLaps}";
            StintFuelUsed.Value = $"{Stints.Sum(item => item.FuelUsed):F1}{PageRows.FuelUnitSuffix}";
            // Average and best lap come from the current stint only, with the placeholder clock
            // while those values are not positive.
            StintAvgLap.Value = _currentStint.AvgLapSecondsOrZero > 0f ? FormatLap(_currentStint.AvgLapSeconds) : UiText.PlaceholderClock;
            StintBestLap.Value = _currentStint.BestLapSeconds > 0f ? FormatLap(_currentStint.BestLapSeconds) : UiText.PlaceholderClock;
            // Tyre wear is the mean of the four wheel percentages set by Push, so 20, 22, 30 and
            // 28 give 25.0; a mean of zero shows a dash.
            var wear = (WearFL.Value + WearFR.Value + WearRL.Value + WearRR.Value) / 4f;
            StintTyreWear.Value = wear > 0f
                ? $"{wear:F1}{PageRows.PercentSuffix}"
                : UiText.Dash;
        }
    }

    /// <summary>
    /// Converts a stint into a display row, formatting lap times only when positive and rounding
    /// fuel to one decimal, so 14.26 becomes 14.3.
    /// </summary>
    private static StintRow ToRow(Stint stint) => new(
        stint.Number,
        stint.Laps,
        stint.AvgLapSecondsOrZero > 0f ? FormatLap(stint.AvgLapSeconds) : UiText.PlaceholderClock,
        stint.BestLapSeconds > 0f ? FormatLap(stint.BestLapSeconds) : UiText.PlaceholderClock,
        Math.Round(stint.FuelUsed, 1),
        stint.InProgress);

    /// <summary>
    /// Formats seconds as minutes, two-digit seconds and three-digit milliseconds with PageRows
    /// separators; 83.5 s gives 1, 23 and 500. TimeSpan.Minutes is only the 0 to 59 part, so whole
    /// hours are not shown.
    /// </summary>
    private static string FormatLap(float seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        return $"{ts.Minutes}{PageRows.Colon}{ts.Seconds:00}{PageRows.Dot}{ts.Milliseconds:000}";
    }

    /// <summary>
    /// The four wheel helpers read index 0 to 3 as front-left, front-right, rear-left and
    /// rear-right, as Push calls them, and yield zero when the array is null or empty.
    /// </summary>
    private static float Pressure(TyreSection t, int i) =>
        t.WheelsPressure is { Length: > 0 } ? t.WheelsPressure[i] : 0f;

    private static int Brake(PlayerSection p, int i) =>
        p.BrakeTemp is { Length: > 0 } ? (int)p.BrakeTemp[i] : 0;

    /// <summary>
    /// Wear is multiplied by 100 for display as a percentage: 0.25 becomes 25.
    /// </summary>
    private static float Wear(TyreSection t, int i) =>
        t.TyreWear is { Length: > 0 } ? t.TyreWear[i] * 100f : 0f;

    /// <summary>
    /// Core temperature is truncated to int, so 84.9 shows 84.
    /// </summary>
    private static int WheelTemp(TyreSection t, int i) =>
        t.TyreCoreTemperature is { Length: > 0 } ? (int)t.TyreCoreTemperature[i] : 0;

    /// <summary>
    /// An empty weather string is shown as the clear-weather label.
    /// </summary>
    private static string FormatWeather(string weather) =>
        weather.Length == 0 ? PageRows.WeatherClear : weather;

    /// <summary>
    /// Shared by both engine events. With a WPF Application the radio update is queued on its
    /// dispatcher without waiting; without one it runs on the calling thread.
    /// </summary>
    private void OnStrategyChanged()
    {
        if (System.Windows.Application.Current is { } app)
        {
            app.Dispatcher.BeginInvoke(RadioFromEngine, []);
            return;
        }

        RadioFromEngine();
    }

    /// <summary>
    /// Reads State once and copies every radio field from that same object into the bound
    /// properties.
    /// </summary>
    private void RadioFromEngine()
    {
        var state = _strategyEngine.State;
        CallText.Value = state.CallMessage;
        CallColor.Value = state.CallColor;
        CallFuelText.Value = state.FuelWindowText;
        TrafficText.Value = state.TrafficText;
        CallWeatherText.Value = state.WeatherText;
        WeatherColor.Value = state.WeatherColor;

        // Strategist text is shown only on the lap it was issued for: text from lap 12 appears
        // while CompletedLaps is 12 and gives way to UiText.None once the count reaches 13.
        StrategistText.Value = state.StrategistText.Length > 0 && state.StrategistLap == state.CompletedLaps
            ? state.StrategistText
            : UiText.None;
        // HasStrategist follows the text actually shown, so it is false only when that text is
        // empty.
        HasStrategist = StrategistText.Value.Length > 0;
    }

    /// <summary>
    /// Snapshots are ignored while the page is hidden. Otherwise the newest is stored, and a push
    /// is queued only if 250 ms (2,500,000 ticks of 100 ns) have passed since the last one and none
    /// is still pending.
    /// </summary>
    private void OnSnapshot(TelemetrySnapshot s)
    {
        if (!IsPageVisible)
        {
            return;
        }

        _latest = s;
        var now = DateTime.UtcNow.Ticks;
        // For example, after a push at 0 ms, snapshots at 100 ms and 200 ms are only stored, and
        // the one at 260 ms queues a push that draws it.
        if (now - Interlocked.Read(ref _lastPushTicks) < 2_500_000)
        {
            return;
        }

        // A flag already at 1 means a PushUi is still queued and will pick up _latest, so this
        // call queues nothing more.
        if (Interlocked.Exchange(ref _pushInFlight, 1) == 1)
        {
            return;
        }

        // The timestamp moves only after the flag is won, so a call that loses the flag does not
        // push the next allowed time forward.
        Interlocked.Exchange(ref _lastPushTicks, now);
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(PushUi, []);
    }

    /// <summary>
    /// The flag is cleared before _latest is read, so a snapshot arriving during this push can
    /// queue the next one instead of waiting on a stale flag.
    /// </summary>
    private void PushUi()
    {
        Interlocked.Exchange(ref _pushInFlight, 0);
        if (_latest is { } s)
        {
            Push(s);
        }
    }

    /// <summary>
    /// Copies one snapshot into every live property, then advances the stint tracker, redraws the
    /// stint card and redraws the opponent table in that order. The card reads the wear values set
    /// above, and the opponent rows use the track length set here.
    /// </summary>
    private void Push(TelemetrySnapshot s)
    {
        var p = s.Player;
        var sess = s.Session;

        SessionType.Value = sess.SessionType;
        TrackName.Value = sess.TrackName;
        TrackConfig.Value = sess.TrackConfiguration;
        Weather.Value = sess.Weather;
        Condition.Value = FormatWeather(sess.Weather);
        AirTemp.Value = p.AirTemp;
        RoadTemp.Value = p.RoadTemp;
        Position.Value = p.Position;
        TotalDrivers.Value = p.TotalDrivers;
        CompletedLaps.Value = p.CompletedLaps;
        TotalLaps.Value = sess.TotalLaps;
        LastLapTimeMs.Value = p.LastLapTimeMs;
        BestLapTimeMs.Value = p.BestLapTimeMs;
        CurrentLapTimeMs.Value = p.CurrentLapTimeMs;
        SessionTimeLeft.Value = p.SessionTimeLeft;
        GapAhead.Value = p.GapAhead;
        GapBehind.Value = p.GapBehind;
        SpeedKmh.Value = p.SpeedKmh;
        Gear.Value = p.Gear;
        Fuel.Value = p.Fuel;
        FuelEstimatedLaps.Value = p.FuelEstimatedLaps;
        FuelPerLap.Value = p.FuelPerLap;

        var tyres = p.Tyres;
        PressureFL.Value = Pressure(tyres, 0);
        PressureFR.Value = Pressure(tyres, 1);
        PressureRL.Value = Pressure(tyres, 2);
        PressureRR.Value = Pressure(tyres, 3);
        BrakeTempFL.Value = Brake(p, 0);
        BrakeTempFR.Value = Brake(p, 1);
        BrakeTempRL.Value = Brake(p, 2);
        BrakeTempRR.Value = Brake(p, 3);
        WearFL.Value = Wear(tyres, 0);
        WearFR.Value = Wear(tyres, 1);
        WearRL.Value = Wear(tyres, 2);
        WearRR.Value = Wear(tyres, 3);
        WheelTempFL.Value = WheelTemp(tyres, 0);
        WheelTempFR.Value = WheelTemp(tyres, 1);
        WheelTempRL.Value = WheelTemp(tyres, 2);
        WheelTempRR.Value = WheelTemp(tyres, 3);

        if (sess.TrackLengthM > 0f)
        {
            _trackLengthM = sess.TrackLengthM;
        }

        lock (_stintsLock)
        {
            // The tracker is fed completed laps, fuel, the pit-lane flag and the last lap time
            // each frame; the status text adds the running marker only while the current stint is
            // in progress.
            var stints = _stints.OnFrame(p.CompletedLaps, p.Fuel, p.InPitLane, p.LastLapTimeMs);
            if (stints.Current is { } current)
            {
                _currentStint = current;
                StintStatus.Value = current.InProgress ? $"{PageRows.StintPrefix}{current.Number}{PageRows.StintRunning}" : $"{PageRows.StintPrefix}{current.Number}";
            }
        }

        RebuildStintsUi();
        RebuildOpponents(s);
    }

    /// <summary>
    /// Redraws the timing table only when the opponent data it shows has changed, merging in the
    /// engine's predicted pit lap for each position.
    /// </summary>
    private void RebuildOpponents(TelemetrySnapshot s)
    {
        var opp = s.Opponents;
        // When there are no opponents, the table and the fingerprint are cleared, so the next
        // non-empty list is always drawn.
        if (opp is not { Entries.Count: > 0 })
        {
            if (Drivers.Count > 0)
            {
                Drivers.Clear();
            }

            _lastTimingFingerprint = "";
            return;
        }

        // The fingerprint covers the count, the track length and, per entry, position, name, laps,
        // pit status and gap at one decimal, so a gap moving from 1.23 to 1.24 (both 1.2) causes
        // no redraw.
        var fingerprint = $"{opp.Entries.Count}|{_trackLengthM}|{string.Join(";", opp.Entries.Select(e => $"{e.Position}:{e.DriverName}:{e.Laps}:{e.PitStatus}:{e.GapToAhead:F1}"))}";
        if (fingerprint == _lastTimingFingerprint)
        {
            return;
        }

        // Only rivals with a positive predicted pit lap are kept, keyed by position; ToDictionary
        // throws if two such rivals share a position.
        var predictionsByPosition = _strategyEngine.State.Rivals
            .Where(r => r.PredictedPitLap is > 0)
            .ToDictionary(r => r.Position, r => r.PredictedPitLap!.Value);
        // Each row from OpponentRows gets PitIn as L plus the predicted lap, such as L17, or a
        // dash when its position has no prediction.
        var rows = OpponentRows.Build(opp, _trackLengthM)
            .Select(r => r with
            {
                PitIn = predictionsByPosition.TryGetValue(r.Position, out var predicted)
                    ? $"L{predicted}"
                    : UiText.Dash,
            }).ToList();
        // The fingerprint is stored only after the rows are built, so if building throws, the next
        // snapshot tries again.
        _lastTimingFingerprint = fingerprint;
        Drivers.Clear();
        foreach (var row in rows)
        {
            Drivers.Add(row);
        }
    }

    /// <summary>
    /// Detaches the four handlers once, and later calls return at once. Dispatcher work already
    /// queued still runs after this.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _hub.SnapshotPublished -= OnSnapshot;
        _hub.SessionChanged -= OnSessionChanged;
        _strategyEngine.Changed -= OnStrategyChanged;
        _strategyEngine.StateUpdated -= OnStrategyChanged;
    }

    /// <summary>
    /// Creates a Tracked value wired to this object's Raise callback with the given PageRows
    /// string.
    /// </summary>
    private Tracked<T> Track<T>(string initial) => new(Raise, initial);
}
