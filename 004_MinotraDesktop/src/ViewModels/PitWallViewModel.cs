/*
 * Projects each telemetry snapshot into bindable pit-wall state. OnSnapshot throttles hub events
 * to at most one refresh per 250 ms and queues Refresh on the UI dispatcher. Refresh reads the
 * strategy engine's current state and inputs alongside the snapshot. It builds one race order
 * (RaceOrder, then SmoothedRaceOrder) and passes it to both the timing tower and the rejoin
 * projection, while the fuel window and fuel strip read the player section and the engine inputs.
 * Rule and brain settings are not cached here: their getters read the engine, their setters write
 * a modified copy back, and RaiseRules or RaiseBrain then re-notify the whole group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// Pit Wall page: session caption, strategy call box, engineer/brain controls,
/// race rules, a focus-centred timing tower, fuel pit window, rejoin prediction,
/// fuel strip and traffic list. Refreshed from the telemetry hub at up to 4 Hz.
/// </summary>
public sealed partial class PitWallViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Label given to any rule set edited by hand; it is also the last choice in the preset list,
    /// so the picker can show it.
    /// </summary>
    private const string CustomPreset = "Custom";

    private readonly AppTelemetryHub _hub;
    private readonly LiveStrategyEngine _engine;
    private readonly GapHistory _history;
    private readonly LiveExtras? _extras;
    /// <summary>
    /// Ticks (100 ns units) of the last snapshot accepted for projection; read and written with
    /// Interlocked because the hub handler and the dispatched refresh both touch it.
    /// </summary>
    private long _lastPublishTicks;
    /// <summary>
    /// Is 1 while a dispatched Refresh has not yet finished and 0 otherwise; it acts as a gate so
    /// at most one refresh is queued on the dispatcher at a time.
    /// </summary>
    private int _refreshPending;

    private string _callKind = "";
    private string _callMessage = "";
    private string _callColor = "#546A7A";
    private string _callContext = "";
    private string _strategistText = "";
    private bool _hasStrategist;
    private string _towerNote = "";
    /// <summary>How many cars the focus-centred tower shows per side of the
    /// focused car.</summary>
    public const int TowerSpan = 5;

    /// <summary>
    /// Rows are updated in place by OverwriteCollection rather than replaced, so the bound list
    /// keeps this same instance across refreshes.
    /// </summary>
    public ObservableCollection<TowerRow> Tower { get; } = new();
    private bool _hasTower;
    private string _windowTitle = "-";
    private string _windowDetail = "";
    private double _windowStart;
    private double _windowEnd;
    private double _windowNow;
    private string _windowColor = "#546A7A";
    private string _rejoinPosition = "-";
    private string _rejoinAhead = "";
    private string _rejoinBehind = "";
    private string _rejoinNote = "";
    private string _fuelText = "-";
    private double _fuelFraction;
    private string _fuelLaps = "-";
    private string _stopsText = "-";
    private string _saveText = "";
    private string _muteText = "Mute engineer";
    /// <summary>
    /// Preset names in RaceRules.Presets order, with CustomPreset appended last.
    /// </summary>
    private readonly IReadOnlyList<string> _rulePresets =
        RaceRules.Presets.Select(rules => rules.Preset).Append(CustomPreset).ToList();
    private readonly int[] _mandatoryStopOptions = { 0, 1, 2, 3 };
    private readonly string[] _tyreSetOptions = { "Any", "1", "2", "3", "4", "5", "6", "7", "8" };
    /// <summary>
    /// Game whose rules were last announced; when the engine reports a different game, Refresh
    /// re-raises every rule property.
    /// </summary>
    private string _rulesGame = "";
    private readonly string[] _brainModes = { "Auto", "Manual" };
    private readonly string[] _stopLockOptions = { "Auto", "0", "1", "2", "3", "4" };
    private readonly string[] _fuelSaveOptions = { "Auto", "On", "Off" };
    private readonly string[] _cautionOptions = { "Auto", "AlwaysPit", "StayOut" };
    private readonly string[] _replanOptions = { "Confirm", "Auto-apply" };
    private readonly string[] _paceOptions = { "Auto", "Push", "Normal", "Save" };
    private string _paceText = "";
    private string _projectedFinish = "";
    private string _oddsText = "";
    private string _fuelConfidence = "";
    private string _advisoryText = "";
    private string _pendingReplanText = "";
    private string _locksText = "";
    /// <summary>
    /// Brain mode plus locks text seen on the last refresh; RaiseBrain runs only when this
    /// signature changes, not on every tick.
    /// </summary>
    private string _brainSig = "";
    private string _sessionLabel = "";
    private string _sessionDetail = "";
    private string _sessionColor = "#6B7A89";
    private string _caution = "";
    private string _carStatus = "";
    private string _carAlert = "";
    private string _pitStatus = "";
    private string _stopsLine = "";
    private string _localYellow = "";
    private string _cautionDetail = "";
    private string _confidence = "-";
    private string _confidenceColor = "#546A7A";
    /// <summary>
    /// Starts as an empty array so the Traffic setter's SequenceEqual never compares against null.
    /// </summary>
    private IReadOnlyList<TrafficRow> _traffic = Array.Empty<TrafficRow>();
    private string _trafficNote = "";
    private string _gapHeader = "Gap";
    private string _towerLegend = "";

    public PitWallViewModel(AppTelemetryHub hub, LiveStrategyEngine engine, GapHistory history,
        LiveExtras? extras = null)
    {
        _hub = hub;
        _engine = engine;
        _history = history;
        _extras = extras;
        // Subscribes at once, and the handler stays attached until Dispose, so the view model
        // keeps receiving snapshots until it is disposed.
        hub.SnapshotPublished += OnSnapshot;
    }

    public string CallKind { get => _callKind; private set => Set(ref _callKind, value); }
    public string CallMessage { get => _callMessage; private set => Set(ref _callMessage, value); }
    public string CallColor { get => _callColor; private set => Set(ref _callColor, value); }
    public string CallContext { get => _callContext; private set => Set(ref _callContext, value); }
    public string StrategistText { get => _strategistText; private set => Set(ref _strategistText, value); }
    public bool HasStrategist { get => _hasStrategist; private set => Set(ref _hasStrategist, value); }
    public string TowerNote { get => _towerNote; private set => Set(ref _towerNote, value); }
    public bool HasTower { get => _hasTower; private set => Set(ref _hasTower, value); }
    public string WindowTitle { get => _windowTitle; private set => Set(ref _windowTitle, value); }
    public string WindowDetail { get => _windowDetail; private set => Set(ref _windowDetail, value); }
    public double WindowStart { get => _windowStart; private set => Set(ref _windowStart, value); }
    public double WindowEnd { get => _windowEnd; private set => Set(ref _windowEnd, value); }
    public double WindowNow { get => _windowNow; private set => Set(ref _windowNow, value); }
    public string WindowColor { get => _windowColor; private set => Set(ref _windowColor, value); }
    public string RejoinPosition { get => _rejoinPosition; private set => Set(ref _rejoinPosition, value); }
    public string RejoinAhead { get => _rejoinAhead; private set => Set(ref _rejoinAhead, value); }
    public string RejoinBehind { get => _rejoinBehind; private set => Set(ref _rejoinBehind, value); }
    public string RejoinNote { get => _rejoinNote; private set => Set(ref _rejoinNote, value); }
    public string FuelText { get => _fuelText; private set => Set(ref _fuelText, value); }
    public double FuelFraction { get => _fuelFraction; private set => Set(ref _fuelFraction, value); }
    public string FuelLaps { get => _fuelLaps; private set => Set(ref _fuelLaps, value); }
    public string StopsText { get => _stopsText; private set => Set(ref _stopsText, value); }
    public string SaveText { get => _saveText; private set => Set(ref _saveText, value); }

    /// <summary>
    /// Does no view work itself; only the lambda queued on the dispatcher touches bound state.
    /// </summary>
    private void OnSnapshot(TelemetrySnapshot value)
    {
        // Hidden pages skip all work and queue nothing, so the page shows the next accepted
        // snapshot after it becomes visible again.
        if (!IsPageVisible)
        {
            return;
        }

        var now = DateTime.UtcNow.Ticks;
        // 2,500,000 ticks is 250 ms, which gives at most four projections per second; snapshots
        // inside that gap are dropped, not deferred.
        if (now - Interlocked.Read(ref _lastPublishTicks) < 2_500_000)
        {
            return; // 4 Hz projection cadence
        }

        // Claims the pending flag atomically; if an earlier refresh is still queued or running,
        // this snapshot is dropped so the dispatcher never backs up.
        if (Interlocked.Exchange(ref _refreshPending, 1) == 1)
        {
            return;
        }

        // The timestamp is taken only after the snapshot is accepted, so throttled or dropped
        // snapshots do not push back the next slot.
        Interlocked.Exchange(ref _lastPublishTicks, now);
        // Refresh sets bound properties and edits the Tower collection, so it has to run on the UI
        // dispatcher.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                Refresh(value);
            }
            finally
            {
                // Released in finally so an exception in Refresh cannot leave the gate closed and
                // stop all later updates.
                Interlocked.Exchange(ref _refreshPending, 0);
            }
        });
    }

    /// <summary>Whether a feed pit status means the car is in the pits.</summary>
    internal static bool IsInPit(string status) =>
        status == Telemetry.PitStatus.InLane;

    /// <summary>
    /// Opponent timing feed with the player's own row synthesised and appended
    /// when the feed carries none for them (not while spectating).
    /// </summary>
    internal static List<CarTiming> RaceOrder(TelemetrySnapshot value)
    {
        // Missing opponent data yields an empty list; null lap times become 0, which the tower
        // renders as "-".
        var order = value.Opponents?.Entries.Select(entry => new CarTiming(
                entry.Index,
                entry.DriverName,
                entry.RaceNumber,
                entry.Position,
                entry.PositionInClass,
                entry.ClassColor,
                entry.Laps,
                entry.GapToLeader,
                entry.LastLapTime ?? 0f,
                entry.BestLapTime ?? 0f,
                IsInPit(entry.PitStatus),
                entry.IsPlayer,
                entry.TrackPositionPercent,
                entry.CarId,
                entry.ClassName))
            .ToList() ?? new List<CarTiming>();

        // Nothing is synthesised when the feed is empty or already holds the player's row, so the
        // player never appears twice.
        if (order.Count == 0 || order.Any(car => car.IsPlayer))
        {
            return order;
        }

        // While spectating, the Player section describes the watched car, so no row is added for
        // it.
        if (value.Session.Spectating)
        {
            return order;
        }

        var player = value.Player;
        // A position of 0 or below means the player is not yet classified.
        if (player.Position <= 0)
        {
            return order;
        }

        // The player's gap to the leader, anchored on the car directly ahead
        // (its gap plus the player's gap ahead) or else the car directly behind.
        float gapToLeader;
        if (player.Position == 1)
        {
            gapToLeader = 0f;
        }
        else
        {
            // Example: player P4, car in P3 at 12.4 s to the leader, player's GapAhead 1.6 s,
            // gives 14.0 s. A negative GapAhead counts as unknown and falls through to the car
            // behind.
            var victim = order.FirstOrDefault(car => car.Position == player.Position - 1);
            if (victim is not null && player.GapAhead >= 0)
            {
                gapToLeader = victim.GapToLeader + player.GapAhead;
            }
            else
            {
                var hunter = order.FirstOrDefault(car => car.Position == player.Position + 1);
                if (hunter is not null && player.GapBehind >= 0)
                {
                    // Example: car in P5 at 20.0 s, player's GapBehind 2.5 s, gives 17.5 s; the
                    // clamp stops a large gap behind from making the result negative.
                    gapToLeader = Math.Max(0f, hunter.GapToLeader - player.GapBehind);
                }
                else
                {
                    // Without a usable neighbour, the player row is left out for this snapshot
                    // rather than placed with an invented gap.
                    return order; // no neighbour to anchor against yet
                }
            }
        }

        // Track position may arrive as a 0..1 fraction; the tower uses percent.
        order.Add(new CarTiming(
            -1,
            "You",
            0,
            player.Position,
            0,
            string.Empty,
            player.CompletedLaps,
            gapToLeader,
            player.LastLapTimeMs > 0 ? player.LastLapTimeMs / 1000f : 0f,
            player.BestLapTimeMs > 0 ? player.BestLapTimeMs / 1000f : 0f,
            player.InPitLane,
            true,
            player.TrackPosition <= 1f ? player.TrackPosition * 100f : player.TrackPosition,
            -1,
            string.Empty));
        // The synthesised row is appended last; callers that need position order sort the list
        // themselves.
        return order;
    }

    /// <summary>
    /// When the gaps to the leader contradict the position order, rebuild each
    /// car's gap as the running sum of the gaps ahead in position order (the
    /// player's own gap ahead for the player's row). Consistent lists pass through.
    /// </summary>
    internal static List<CarTiming> SmoothedRaceOrder(List<CarTiming> timings, TelemetrySnapshot value)
    {
        // A sorted copy used only for checking and rebuilding; the caller's list is not reordered.
        var ordered = timings.OrderBy(car => car.Position).ToList();
        var inversions = 0;
        for (var index = 1; index < ordered.Count; index++)
        {
            // A car whose gap to the leader is more than 0.05 s smaller than that of the car ahead
            // counts as one inversion; smaller differences are treated as rounding.
            if (ordered[index].GapToLeader < ordered[index - 1].GapToLeader - 0.05f)
            {
                inversions++;
            }
        }

        // With fewer than three cars or no inversion, the original list is returned unchanged and
        // in its original order.
        if (ordered.Count < 3 || inversions == 0)
        {
            return timings;
        }

        // Keyed by feed index, and ToDictionary throws if two entries share an index. The player's
        // synthesised row has index -1 and takes its margin from the Player section below.
        var aheadOf = value.Opponents?.Entries
            .ToDictionary(entry => entry.Index, entry => entry.GapToAhead) ?? new Dictionary<int, float>();

        var cumulative = 0f;
        var rebuilt = new List<CarTiming>(ordered.Count);
        // Example: P1, P2, P3 with gaps 0, 5.0, 3.0 (one inversion) and gaps to the car ahead of
        // 5.0 and 1.2 become 0, 5.0, 6.2. The leader always stays at 0.
        for (var index = 0; index < ordered.Count; index++)
        {
            var entry = ordered[index];
            if (index > 0)
            {
                var margin = entry.IsPlayer
                    ? value.Player.GapAhead
                    : aheadOf.TryGetValue(entry.Index, out var estimate) ? estimate : 0f;
                // Negative margins count as 0, and a car with no entry adds nothing, so the
                // rebuilt gaps never decrease down the order.
                cumulative += Math.Max(0f, margin);
            }

            // Only the gap changes; every other field of the record is carried over.
            rebuilt.Add(entry with { GapToLeader = cumulative });
        }

        return rebuilt;
    }

    /// <summary>
    /// The race order is built before Render and ApplyRejoin because both consume it; the fuel
    /// panels depend only on the player section and the engine inputs.
    /// </summary>
    private void Refresh(TelemetrySnapshot value)
    {
        // Engine state is read once per refresh so all panels come from the same engine snapshot.
        var engineState = _engine.State;
        // An active override shows WHAT-IF in place of the engine's call label.
        CallKind = engineState.OverrideActive ? "WHAT-IF" : CallLabels.For(engineState.CallKind);
        var (label, detail, color) = SessionCaption(value);
        SessionLabel = label;
        SessionDetail = detail;
        SessionColor = color;
        // The engine may switch rule sets when the game changes; re-raising keeps the rule pickers
        // in step with it.
        if (_engine.RulesGame != _rulesGame)
        {
            _rulesGame = _engine.RulesGame;
            RaiseRules();
        }

        // Refreshed on every accepted snapshot so the mute countdown runs down without a button
        // press.
        UpdateMuteText();
        AdvisoryText = engineState.AdvisoryText;
        PendingReplanText = engineState.PendingReplanText;
        LocksText = engineState.LocksText;
        PaceText = engineState.PaceText;
        ProjectedFinish = engineState.ProjectedFinishText;
        OddsText = engineState.OddsText;
        FuelConfidence = engineState.FuelConfidenceText;
        // Any change to the brain mode or the locks text re-raises the brain controls.
        var brainSig = $"{engineState.BrainMode}·{LocksText}";
        if (brainSig != _brainSig)
        {
            _brainSig = brainSig;
            RaiseBrain();
        }

        CallMessage = engineState.CallMessage;
        CallColor = engineState.CallColor;
        CallContext = $"{engineState.FuelWindowText} • {engineState.TrafficText}";
        StrategistText = engineState.StrategistText;
        // The strategist panel shows only while the engine's completed-lap count equals the lap
        // the strategist text belongs to, so it hides once another lap completes.
        HasStrategist = engineState.StrategistText.Length > 0 && engineState.StrategistLap == engineState.CompletedLaps;
        PitStatus = engineState.PitStatusText;
        CarStatus = engineState.CarStatusText;
        CarAlert = engineState.CarAlertText;
        StopsLine = engineState.LastStopText;
        Confidence = engineState.ConfidenceText;
        ConfidenceColor = engineState.ConfidenceColor;

        // Extras are optional; with none, traffic and caution detail are cleared.
        var extrasState = _extras?.State;
        ApplyExtras(extrasState);
        CautionDetail = extrasState?.Caution?.Detail ?? string.Empty;
        var sectors = value.Session.YellowSectors;
        // Example: sectors 1 and 3 give "YELLOW · S1,3 (local)"; a null or empty array gives an
        // empty string.
        LocalYellow = sectors is { Length: > 0 }
            ? $"YELLOW · S{string.Join(",", sectors)} (local)"
            : string.Empty;

        // Engine's live caution word as the fallback.
        Caution = extrasState?.Caution is { } advice
            ? advice.Headline
            : value.Session.Caution switch
            {
                GameConstants.CautionGreenheld => "GREENHELD",
                GameConstants.CautionVsc => "VSC",
                GameConstants.CautionYellow => "YELLOW",
                { Length: > 0 } other => other,
                _ => string.Empty
            };

        // One race order is built and shared by the tower and the rejoin prediction, so both work
        // from the same gaps.
        var order = SmoothedRaceOrder(RaceOrder(value), value);
        // Decides whether the tower shows race gaps or best-lap deltas, and whether the rejoin
        // prediction runs.
        var timingPage = IsRaceSession(value);
        Render(value, order, engineState, timingPage);
        // Inputs may be null; ApplyWindow, ApplyRejoin and ApplyFuel each handle that case.
        var inputs = _engine.Inputs;
        ApplyWindow(value.Player, inputs);
        ApplyRejoin(order, inputs, timingPage);
        ApplyFuel(value.Player, inputs);
    }

    /// <summary>Rival key as the engine builds it: the numeric car id when there
    /// is one, else the driver name with the car number.</summary>
    private static string OpponentKey(int carId, string name, int raceNumber)
    {
        // A negative car id means there is none; the player's synthesised row (id -1, "You",
        // number 0) gets the key "You#0".
        if (carId < 0)
        {
            return $"{name}#{raceNumber}";
        }

        return $"id:{carId}";
    }

    public string MuteText { get => _muteText; private set => Set(ref _muteText, value); }

    public void ToggleMute()
    {
        // A positive remaining mute time makes the button unmute; otherwise it mutes.
        if (_engine.EngineerMutedFor > TimeSpan.Zero)
        {
            _engine.UnmuteEngineer();
        }
        else
        {
            _engine.MuteEngineer(30d);
        }

        // Updated now so the label changes at once rather than on the next accepted snapshot.
        UpdateMuteText();
    }

    private void UpdateMuteText()
    {
        var mutedFor = _engine.EngineerMutedFor;
        // Rounded up, so 12.3 s remaining shows "MUTED 13 s".
        MuteText = mutedFor > TimeSpan.Zero
            ? $"MUTED {Math.Ceiling(mutedFor.TotalSeconds):0} s"
            : "Mute engineer";
    }

    public IReadOnlyList<string> RulePresets => _rulePresets;

    public int[] MandatoryStopOptions => _mandatoryStopOptions;

    public string RulesPreset
    {
        // Rules live in the engine; these properties keep no copy of their own.
        get => _engine.Rules.Preset;
        set
        {
            // Ignores null from the picker and re-selecting the current preset.
            if (value is null || value == _engine.Rules.Preset)
            {
                return;
            }

            var preset = RaceRules.Presets.FirstOrDefault(rules => rules.Preset == value);
            if (preset is not null)
            {
                _engine.SetRules(preset);
            }
            else
            {
                // A name that is not a built-in preset, such as Custom, keeps the current values
                // and only relabels them Custom.
                _engine.SetRules(_engine.Rules with { Preset = CustomPreset });
            }

            // One preset change can alter every rule field, so all rule properties are re-raised.
            RaiseRules();
        }
    }

    public int MandatoryStops
    {
        get => _engine.Rules.MandatoryStops;
        set
        {
            if (value != _engine.Rules.MandatoryStops)
            {
                // Any single-field edit relabels the rule set Custom, because it no longer matches
                // a preset.
                _engine.SetRules(_engine.Rules with { MandatoryStops = value, Preset = CustomPreset });
                RaiseRules();
            }
        }
    }

    public bool RefuelAllowed
    {
        get => _engine.Rules.RefuelAllowed;
        set
        {
            if (value != _engine.Rules.RefuelAllowed)
            {
                _engine.SetRules(_engine.Rules with { RefuelAllowed = value, Preset = CustomPreset });
                RaiseRules();
            }
        }
    }

    public bool TyreChangeRequired
    {
        get => _engine.Rules.TyreChangeRequired;
        set
        {
            if (value != _engine.Rules.TyreChangeRequired)
            {
                _engine.SetRules(_engine.Rules with { TyreChangeRequired = value, Preset = CustomPreset });
                RaiseRules();
            }
        }
    }

    public string[] TyreSetOptions => _tyreSetOptions;

    public string MaxStintLaps
    {
        // No limit shows as an empty box.
        get => _engine.Rules.MaxStintLaps?.ToString() ?? string.Empty;
        set
        {
            // Empty, unparsable, zero or negative text all mean no limit (null).
            int? laps = int.TryParse(value, out var parsed) && parsed > 0 ? parsed : null;
            if (laps != _engine.Rules.MaxStintLaps)
            {
                _engine.SetRules(_engine.Rules with { MaxStintLaps = laps, Preset = CustomPreset });
                RaiseRules();
            }
        }
    }

    public bool PitsClosedUnderCaution
    {
        get => _engine.Rules.PitsClosedUnderCaution;
        set
        {
            if (value != _engine.Rules.PitsClosedUnderCaution)
            {
                _engine.SetRules(_engine.Rules with { PitsClosedUnderCaution = value, Preset = CustomPreset });
                RaiseRules();
            }
        }
    }

    public string NewTyreSets
    {
        // No limit shows as "Any", which matches the first tyre-set option.
        get => _engine.Rules.NewTyreSets?.ToString() ?? "Any";
        set
        {
            // "Any", zero, negative or unparsable text all mean no limit.
            int? sets = int.TryParse(value, out var parsed) && parsed > 0 ? parsed : null;
            if (sets != _engine.Rules.NewTyreSets)
            {
                _engine.SetRules(_engine.Rules with { NewTyreSets = sets, Preset = CustomPreset });
                RaiseRules();
            }
        }
    }

    public string RulesSummary
    {
        get
        {
            var rules = _engine.Rules;
            // Zero mandatory stops with refuelling gets a short caption, and the tyre-change rule
            // is not mentioned in that case.
            if (rules is { MandatoryStops: 0, RefuelAllowed: true })
            {
                return "Open strategy · refuelling allowed";
            }

            var stops = rules.MandatoryStops switch
            {
                0 => "No mandatory stop",
                1 => "1 mandatory stop",
                _ => $"{rules.MandatoryStops} mandatory stops"
            };
            // Example: 2 stops, no refuelling and tyre change required give "2 mandatory stops ·
            // no refuelling · tyre change required".
            return stops + " · " + (rules.RefuelAllowed ? "refuelling allowed" : "no refuelling")
                   + (rules.TyreChangeRequired ? " · tyre change required" : string.Empty);
        }
    }

    /// <summary>
    /// Raises every rule-bound property, including the derived summary, since a single change goes
    /// through the engine as a whole new rule set.
    /// </summary>
    private void RaiseRules()
    {
        Raise(nameof(RulesPreset));
        Raise(nameof(MandatoryStops));
        Raise(nameof(RefuelAllowed));
        Raise(nameof(TyreChangeRequired));
        Raise(nameof(MaxStintLaps));
        Raise(nameof(PitsClosedUnderCaution));
        Raise(nameof(NewTyreSets));
        Raise(nameof(RulesSummary));
    }

    public string[] BrainModes => _brainModes;

    public string[] StopLockOptions => _stopLockOptions;

    public string[] FuelSaveOptions => _fuelSaveOptions;

    public string[] CautionOptions => _cautionOptions;

    public string[] ReplanOptions => _replanOptions;

    public string[] PaceOptions => _paceOptions;

    public string PaceLock
    {
        // A null pace lock shows as "Auto".
        get => Locks.Pace?.ToString() ?? "Auto";
        set
        {
            // Any text that does not parse as a PaceMode clears the pace lock. Each lock setter
            // writes a modified copy of the current locks back to the engine.
            _engine.SetBrainLocks(Locks with { Pace = Enum.TryParse<PaceMode>(value, out var pace) ? pace : null });
            RaiseBrain();
        }
    }

    public string PaceText
    {
        get => _paceText;
        private set
        {
            if (Set(ref _paceText, value))
            {
                Raise(nameof(HasPace));
            }
        }
    }

    public bool HasPace => _paceText.Length > 0;

    public string ProjectedFinish { get => _projectedFinish; private set => Set(ref _projectedFinish, value); }

    public string OddsText { get => _oddsText; private set => Set(ref _oddsText, value); }

    public string FuelConfidence { get => _fuelConfidence; private set => Set(ref _fuelConfidence, value); }

    /// <summary>
    /// Read fresh from the engine on every access, so there is no local copy to keep in sync.
    /// </summary>
    private PlanLocks Locks => _engine.BrainPlan.Locks;

    public string BrainModeSel
    {
        // Any mode other than Auto is shown as Manual.
        get => _engine.BrainPlan.Mode != BrainMode.Auto ? "Manual" : "Auto";
        set
        {
            // Any text other than "Manual" selects Auto.
            var mode = value == "Manual" ? BrainMode.Manual : BrainMode.Auto;
            _engine.SetBrainSettings(_engine.BrainSettings with { Mode = mode });
            RaiseBrain();
        }
    }

    public bool IsManual => _engine.BrainPlan.Mode != BrainMode.Auto;

    public string StopsLock
    {
        // A null stop lock shows as "Auto".
        get => Locks.Stops is { } stops ? stops.ToString() : "Auto";
        set
        {
            // "Auto" fails to parse and clears the lock; "0" is kept as a lock on zero stops,
            // unlike the box-lap lock.
            _engine.SetBrainLocks(Locks with { Stops = int.TryParse(value, out var stops) ? stops : null });
            RaiseBrain();
        }
    }

    public string BoxLapLock
    {
        get => Locks.BoxLap?.ToString() ?? string.Empty;
        set
        {
            // Empty, zero, negative or unparsable text clears the box-lap lock.
            _engine.SetBrainLocks(Locks with { BoxLap = int.TryParse(value, out var lap) && lap > 0 ? lap : null });
            RaiseBrain();
        }
    }

    public string FuelSaveLock
    {
        // Tri-state: null means no fuel-save lock is set.
        get => Locks.FuelSave switch
        {
            true => "On",
            false => "Off",
            null => "Auto"
        };
        set
        {
            // "On" and "Off" set the lock; anything else, including "Auto", clears it.
            _engine.SetBrainLocks(Locks with
            {
                FuelSave = value switch
                {
                    "On" => true,
                    "Off" => false,
                    _ => null
                }
            });
            RaiseBrain();
        }
    }

    public string CautionLock
    {
        get => Locks.Caution.ToString();
        set
        {
            // Unparsable text falls back to CautionPolicy.Auto rather than to null, since this
            // lock always holds a policy.
            var policy = Enum.TryParse<CautionPolicy>(value, out var parsed) ? parsed : CautionPolicy.Auto;
            _engine.SetBrainLocks(Locks with { Caution = policy });
            RaiseBrain();
        }
    }

    public string ReplanSel
    {
        // Any replan policy other than AutoApply shows as Confirm.
        get => _engine.BrainSettings.Replan != ReplanPolicy.AutoApply ? "Confirm" : "Auto-apply";
        set
        {
            // Only "Auto-apply" selects automatic replans; anything else means Confirm.
            _engine.SetBrainSettings(_engine.BrainSettings with
            {
                Replan = value == "Auto-apply" ? ReplanPolicy.AutoApply : ReplanPolicy.Confirm
            });
            RaiseBrain();
        }
    }

    public bool SpeakAdvisories
    {
        get => _engine.BrainSettings.SpeakAdvisories;
        set
        {
            _engine.SetBrainSettings(_engine.BrainSettings with { SpeakAdvisories = value });
            RaiseBrain();
        }
    }

    public string AdvisoryText
    {
        get => _advisoryText;
        private set
        {
            if (Set(ref _advisoryText, value))
            {
                Raise(nameof(HasAdvisory));
            }
        }
    }

    public bool HasAdvisory => _advisoryText.Length > 0;

    public string PendingReplanText
    {
        get => _pendingReplanText;
        private set
        {
            if (Set(ref _pendingReplanText, value))
            {
                Raise(nameof(HasPendingReplan));
            }
        }
    }

    public bool HasPendingReplan => _pendingReplanText.Length > 0;

    public string LocksText { get => _locksText; private set => Set(ref _locksText, value); }

    public void AcceptReplan()
    {
        // After accepting or declining, the brain controls and texts are refreshed at once rather
        // than on the next snapshot.
        _engine.AcceptReplan();
        RaiseBrain();
    }

    public void DeclineReplan()
    {
        _engine.DeclineReplan();
        RaiseBrain();
    }

    /// <summary>
    /// Re-raises every brain control and copies the three engine texts whose setters also raise
    /// their Has flags, so a user change shows immediately.
    /// </summary>
    private void RaiseBrain()
    {
        Raise(nameof(BrainModeSel));
        Raise(nameof(IsManual));
        Raise(nameof(PaceLock));
        Raise(nameof(StopsLock));
        Raise(nameof(BoxLapLock));
        Raise(nameof(FuelSaveLock));
        Raise(nameof(CautionLock));
        Raise(nameof(ReplanSel));
        Raise(nameof(SpeakAdvisories));
        // Reads the engine's current state, which may be newer than the one the last Refresh used.
        var state = _engine.State;
        AdvisoryText = state.AdvisoryText;
        PendingReplanText = state.PendingReplanText;
        LocksText = state.LocksText;
    }

    public string SessionLabel { get => _sessionLabel; private set => Set(ref _sessionLabel, value); }

    public string SessionDetail { get => _sessionDetail; private set => Set(ref _sessionDetail, value); }

    public string SessionColor { get => _sessionColor; private set => Set(ref _sessionColor, value); }

    /// <summary>Session label, detail (phase and lap or time left) and colour.</summary>
    internal static (string Label, string Detail, string Color) SessionCaption(TelemetrySnapshot value)
    {
        // Only a running or paused game gets a caption; any other status shows the waiting state.
        if (value.Status != GameStatus.Running && value.Status != GameStatus.Paused)
        {
            return ("NO SESSION", "Waiting for the game", "#6B7A89");
        }

        var sessionType = value.Session.SessionType ?? string.Empty;
        var lower = sessionType.ToLowerInvariant();
        // Checks run in this order and the first match wins, so a type containing "race" is
        // labelled RACE even if it also contains another listed word.
        var (label, color) =
            lower.Contains("race") ? ("RACE", "#3FA9F5")
            : lower.Contains("qual") ? ("QUALIFYING", "#B57BFF")
            : lower.Contains("practice") ? ("PRACTICE", "#F5C518")
            : lower.Contains("warm") ? ("WARMUP", "#FF9F43")
            : lower.Contains("test") ? ("TEST", "#F5C518")
            : (sessionType.Length > 0 && sessionType != "Unknown" ? sessionType.ToUpperInvariant() : "SESSION", "#6B7A89");

        // Spectating is appended to the label, so "RACE · SPECTATING" still starts with RACE for
        // the final-lap check below.
        if (value.Session.Spectating)
        {
            label += " · SPECTATING";
        }

        var parts = new List<string>();
        // Unknown phases give no text, and LastLap is only named when the label starts with RACE.
        var phase = value.Session.Phase switch
        {
            "PreRace" => "PRE-RACE",
            "Gridding" => "GRID",
            "Formation" => "FORMATION LAP",
            "Racing" => "GREEN",
            "Checkered" => "CHEQUERED FLAG",
            "LastLap" when label.StartsWith("RACE") => "FINAL LAP",
            _ => string.Empty
        };
        // Paused overrides whatever phase the feed reports.
        if (value.Status == GameStatus.Paused)
        {
            phase = "PAUSED";
        }

        if (phase.Length > 0)
        {
            parts.Add(phase);
        }

        var player = value.Player;
        var totalLaps = value.Session.TotalLaps;
        // Lap totals of 10000 or more are treated as unset and fall back to time left.
        if (totalLaps > 0 && totalLaps < 10000 && player is not null)
        {
            // The current lap is completed laps plus one, capped at the total: 20 laps done of 20
            // shows "Lap 20 of 20".
            parts.Add($"Lap {Math.Min(player.CompletedLaps + 1, value.Session.TotalLaps)} of {value.Session.TotalLaps}");
        }
        else if (value.Session.SessionTimeLeft > 0f)
        {
            var left = TimeSpan.FromSeconds(value.Session.SessionTimeLeft);
            // Example: 3725 s gives "1:02:05 left"; 125 s gives "2:05 left".
            parts.Add(left.TotalHours >= 1d
                ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00} left"
                : $"{left.Minutes}:{left.Seconds:00} left");
        }

        // Parts are joined with a middle dot; with no phase, lap or time, the detail is empty.
        return (label, string.Join(" · ", parts), color);
    }

    /// <summary>
    /// The match ignores case; a null session type counts as not a race.
    /// </summary>
    internal static bool IsRaceSession(TelemetrySnapshot value) =>
        value.Session.SessionType?.Contains("race", StringComparison.OrdinalIgnoreCase) == true;

    public string Caution
    {
        get => _caution;
        private set
        {
            // The Has flag is raised only when the text actually changes.
            if (Set(ref _caution, value))
            {
                Raise(nameof(HasCaution));
            }
        }
    }

    public bool HasCaution => _caution.Length > 0;

    public string CarStatus { get => _carStatus; private set => Set(ref _carStatus, value); }

    public string CarAlert
    {
        get => _carAlert;
        private set
        {
            if (Set(ref _carAlert, value))
            {
                Raise(nameof(HasCarAlert));
            }
        }
    }

    public bool HasCarAlert => _carAlert.Length > 0;

    public string PitStatus
    {
        get => _pitStatus;
        private set
        {
            if (Set(ref _pitStatus, value))
            {
                Raise(nameof(HasPitStatus));
            }
        }
    }

    public bool HasPitStatus => _pitStatus.Length > 0;

    public string StopsLine { get => _stopsLine; private set => Set(ref _stopsLine, value); }

    public string LocalYellow
    {
        get => _localYellow;
        private set
        {
            if (Set(ref _localYellow, value))
            {
                Raise(nameof(HasLocalYellow));
            }
        }
    }

    public bool HasLocalYellow => _localYellow.Length > 0;

    public string CautionDetail { get => _cautionDetail; private set => Set(ref _cautionDetail, value); }

    public string Confidence { get => _confidence; private set => Set(ref _confidence, value); }

    public string ConfidenceColor { get => _confidenceColor; private set => Set(ref _confidenceColor, value); }

    public IReadOnlyList<TrafficRow> Traffic
    {
        get => _traffic;
        private set
        {
            // Lists are compared element by element with default equality; an equal list keeps the
            // old instance and raises nothing.
            if (!_traffic.SequenceEqual(value))
            {
                Set(ref _traffic, value);
            }
        }
    }

    public string TrafficNote { get => _trafficNote; private set => Set(ref _trafficNote, value); }

    private void ApplyExtras(LiveExtrasState? state)
    {
        // A null extras state gives an empty list and an empty note, which differs from "No
        // traffic in range" when extras run and find nothing.
        Traffic = state?.Traffic.Select(ToTrafficRow).ToList() ?? new List<TrafficRow>();
        TrafficNote = state is null
            ? string.Empty
            : Traffic.Count == 0 ? "No traffic in range" : "Traffic on track";
    }

    internal static TrafficRow ToTrafficRow(TrafficEvent traffic)
    {
        var car = traffic.Car;
        // Example: class GT3, number 51 and name Driver give "GT3 #51 Driver"; a missing class or
        // a non-positive number is left out.
        var name = (string.IsNullOrEmpty(car.ClassName) ? string.Empty : car.ClassName + " ")
                   + (car.Number <= 0 ? string.Empty : $"#{car.Number} ")
                   + car.Name;
        // Lapping events say who laps whom; the others say who is closing on whom.
        var text = traffic.Lapping
            ? traffic.CatchesYou ? name + " will lap you" : "You lap " + name
            : traffic.CatchesYou ? "Faster " + name + " closing" : "Catching " + name;
        // The detail shows laps until the event to one decimal and track position as a whole
        // percent; a missing class colour uses the default grey.
        return new TrafficRow(
            text,
            $"in {traffic.InLaps:0.0} laps at {traffic.AtPercent:0}%",
            string.IsNullOrEmpty(car.ClassColor) ? "#8C97A8" : car.ClassColor);
    }

    public string GapHeader { get => _gapHeader; private set => Set(ref _gapHeader, value); }

    public string TowerLegend { get => _towerLegend; private set => Set(ref _towerLegend, value); }

    /// <summary>Timing tower: the focused car ±<see cref="TowerSpan"/> in position
    /// order. In race sessions it shows gaps to the focus with predicted pit stops
    /// per rival; otherwise best-lap deltas to the focus.</summary>
    private void Render(TelemetrySnapshot value, List<CarTiming> timings, StrategyEngineState engineState, bool timingPage)
    {
        // These games get no tower, and this note is shown in its place.
        var note = value.GameId switch
        {
            GameConstants.IRacing => "Timing tower unavailable for iRacing",
            GameConstants.Ams2 => "Timing tower unavailable for AMS2",
            GameConstants.Rf2 => "Timing tower unavailable for rFactor 2",
            _ => string.Empty
        };

        // Focus is the player's row. When spectating, it is the car at the Player section's
        // position, or failing that the leader. Outside spectating with no player row, there is no
        // focus.
        var focus = timings.FirstOrDefault(car => car.IsPlayer)
            ?? (value.Session.Spectating && value.Player.Position > 0
                ? timings.FirstOrDefault(car => car.Position == value.Player.Position)
                : null)
            ?? (value.Session.Spectating
                ? timings.OrderBy(car => car.Position).FirstOrDefault()
                : null);
        // Only the player's own row or the spectated car at the reported position is highlighted;
        // the leader fallback is not.
        var focusIsPlayer = focus is not null
            && (focus.IsPlayer || value.Session.Spectating && value.Player.Position > 0);

        // Fewer than two cars also hides the tower, with the warming-up note unless a game note
        // applies.
        if (note.Length > 0 || focus is null || timings.Count < 2)
        {
            HasTower = false;
            TowerNote = note.Length > 0 ? note : "Timing feed warming up";
            Tower.Clear();
            return;
        }

        HasTower = true;
        var ordered = timings.OrderBy(car => car.Position).ToList();
        var focusIndex = ordered.IndexOf(focus);
        // Example: 20 cars with the focus at index 2 show indexes 0 to 7; the clamps keep both
        // edges inside the list.
        var index = Math.Max(0, focusIndex - TowerSpan);
        var end = Math.Min(ordered.Count - 1, focusIndex + TowerSpan);
        // Predictions are keyed the way OpponentKey builds them; if two share a key, the first
        // wins instead of ToDictionary throwing.
        var predictionByKey = engineState.Rivals
            .GroupBy(prediction => OpponentKey(prediction.CarId, prediction.Name, prediction.RaceNumber))
            .ToDictionary(group => group.Key, group => group.First());

        GapHeader = timingPage ? "Gap" : "Δ best";
        TowerLegend = value.Session.Spectating
            ? "Spectating: the tower follows your focus"
            : timingPage ? "Car · position" : value.Session.SessionType + " · best-lap deltas";

        var rows = new List<TowerRow>();
        for (var displayIndex = index; displayIndex <= end; displayIndex++)
        {
            var timing = ordered[displayIndex];
            float deltaSeconds;
            float intervalSeconds;
            var usable = true;
            if (timingPage)
            {
                // A positive delta means the car is behind the focus; the interval is the gap to
                // the car one row up.
                deltaSeconds = timing.GapToLeader - focus.GapToLeader;
                intervalSeconds = displayIndex == 0 ? 0f : timing.GapToLeader - ordered[displayIndex - 1].GapToLeader;
            }
            else
            {
                // Without a best lap on both cars, the delta column shows "-".
                usable = timing.BestLapSeconds > 0 && focus.BestLapSeconds > 0;
                deltaSeconds = usable ? timing.BestLapSeconds - focus.BestLapSeconds : 0f;
                var adjacentAhead = displayIndex == 0 ? 0f : ordered[displayIndex - 1].BestLapSeconds;
                // The interval stays at zero, which shows as blank, for the first car or when
                // either best lap is missing.
                intervalSeconds = displayIndex == 0 || adjacentAhead <= 0 || timing.BestLapSeconds <= 0
                    ? 0f
                    : timing.BestLapSeconds - adjacentAhead;
            }

            OpponentPrediction? prediction = null;
            if (timingPage)
            {
                // Predictions are only looked up in race sessions.
                predictionByKey.TryGetValue(OpponentKey(timing.CarId, timing.Name, timing.Number), out prediction);
            }

            // The focus row shows "P" for its delta. The pit column shows PIT in the lane, or else
            // the observed stint count, where 2 gives "2 stops". A predicted pit lap shows only
            // when it is later than the player's completed laps. The last flag marks a car within
            // 1 s of the focus on race timing.
            rows.Add(new TowerRow(
                timing.Position,
                timing.Number <= 0 ? string.Empty : timing.Number.ToString(CultureInfo.InvariantCulture),
                timing.Name,
                string.IsNullOrEmpty(timing.ClassColor) ? "#8C97A8" : timing.ClassColor,
                timing == focus
                    ? "P" : !usable ? "-"
                    : timingPage ? SignedGap(deltaSeconds) : SignedSeconds(deltaSeconds),
                displayIndex == 0 || intervalSeconds == 0f ? string.Empty
                    : intervalSeconds.ToString(timingPage ? "0.0" : "0.000", CultureInfo.InvariantCulture),
                LapTime(timing.LastLapSeconds),
                LapTime(timing.BestLapSeconds),
                timing.Laps,
                timing.InPit
                    ? "PIT"
                    : prediction is not null && prediction.ObservedStints > 0
                        ? $"{prediction.ObservedStints} stop{(prediction.ObservedStints > 1 ? "s" : "")}"
                        : string.Empty,
                prediction?.PredictedPitLap is { } predicted && predicted > value.Player.CompletedLaps
                    ? $"Lap {predicted}"
                    : string.Empty,
                timing == focus & focusIsPlayer,
                timingPage & usable && timing != focus && Math.Abs(deltaSeconds) < 1f));
        }

        // Updates rows in place so the bound list sees only the rows that changed.
        OverwriteCollection(Tower, rows);
    }

    /// <summary>Projected fuel pit window for the rest of the race, keeping a
    /// 2 L reserve. Empty until telemetry carries a fuel rate.</summary>
    private void ApplyWindow(PlayerSection value, StrategyInputs? inputs)
    {
        // Without a fuel rate or laps remaining, the window is reset to its placeholder.
        if (inputs is null || inputs.FuelPerLap <= 0f || inputs.LapsRemaining <= 0)
        {
            WindowTitle = "-";
            WindowDetail = "The window projects once the provider reports fuel per lap";
            WindowColor = "#546A7A";
            WindowEnd = WindowStart = WindowNow = 0;
            return;
        }

        // 2f is the 2 L reserve that the window texts mention.
        var window = RaceAnalytics.ComputePitWindow(
            value.CompletedLaps,
            inputs.LapsRemaining,
            value.Fuel,
            inputs.FuelPerLap,
            inputs.TankCapacity,
            2f);
        // A null result leaves the previous window on screen unchanged.
        if (window is null)
        {
            return;
        }

        // Keeps the divisor of the fractions below at least 1.
        var totalLaps = Math.Max(1, inputs.LapsRemaining);
        WindowNow = 0;
        if (window.NoStopNeeded)
        {
            WindowTitle = "No stop needed";
            WindowDetail = "Fuel carries to the finish — short only under the 2 L reserve";
            WindowColor = "#45CF74";
            WindowEnd = WindowStart = 0;
            return;
        }

        // Window edges as fractions of the remaining race.
        WindowStart = Math.Clamp((window.EarliestLap - value.CompletedLaps) / (double)totalLaps, 0d, 1d);
        // Example: 10 laps done, 30 remaining and window laps 18 to 25 give a start of (18−10)/30
        // ≈ 0.27 and an end of 0.5; values outside the race clamp to 0 or 1.
        WindowEnd = Math.Clamp((window.LatestLap - value.CompletedLaps) / (double)totalLaps, 0d, 1d);

        // When one stop cannot reach the flag, the latest lap is shown as the deadline in red.
        if (!window.OneStopPossible)
        {
            WindowTitle = $"Won't make it on one stop — box by lap {window.LatestLap}";
            WindowDetail = $"Short of the flag — the tank reaches lap {window.LatestLap} at the 2 L reserve";
            WindowColor = "#E0534F";
            return;
        }

        // IsOpen switches the title to "Pit now" and the colour to green.
        WindowTitle = window.IsOpen
            ? $"Pit now · lap {window.EarliestLap}–{window.LatestLap}"
            : $"Pit laps {window.EarliestLap}–{window.LatestLap}";
        WindowDetail = $"Projected in-window • pit between lap {window.EarliestLap} and lap {window.LatestLap} at the 2 L reserve";
        WindowColor = window.IsOpen ? "#45CF74" : "#546A7A";
    }

    /// <summary>Predicted rejoin position and the cars ahead and behind after a
    /// stop, via RaceAnalytics.PredictRejoin. Race sessions only.</summary>
    private void ApplyRejoin(List<CarTiming> timings, StrategyInputs? inputs, bool timingPage)
    {
        // 25 s is used when no pit-loss value is available.
        var pitLoss = inputs?.PitLossSeconds ?? 25f;
        if (!timingPage)
        {
            RejoinPosition = "-";
            RejoinAhead = string.Empty;
            RejoinBehind = string.Empty;
            RejoinNote = "Rejoin prediction runs in race sessions";
            return;
        }

        // The prediction needs at least two cars.
        var prediction = timings.Count >= 2
            ? RaceAnalytics.PredictRejoin(timings, pitLoss)
            : null;
        if (prediction is null)
        {
            RejoinPosition = "-";
            RejoinAhead = string.Empty;
            RejoinBehind = string.Empty;
            RejoinNote = "Waiting for opponent laps to rejoin against.";
            return;
        }

        // Caps the shown position at the field size and the positions lost at one less, so P14
        // predicted in a 12-car list shows P12.
        var rejoinedPosition = Math.Min(prediction.Position, timings.Count);
        RejoinPosition = $"P{rejoinedPosition}" +
                         (prediction.PositionsLost > 0 ? $" (-{Math.Min(prediction.PositionsLost, timings.Count - 1)})" : "");
        RejoinAhead = prediction.Ahead is null
            ? "Clear ahead"
            : $"{prediction.Ahead.GapSeconds:0.0}s ahead of {CarCaption(prediction.Ahead.Car)}";
        RejoinBehind = prediction.Behind is null
            ? "Clear behind"
            : $"{prediction.Behind.GapSeconds:0.0}s behind of {CarCaption(prediction.Behind.Car)}";
        // Says whether the pit loss was measured in this race or is still the default.
        RejoinNote = $"Pit loss {pitLoss:0.0}s • " +
                     (inputs?.PitLossMeasured == true ? "measured this race" : "using default until measured");
    }

    /// <summary>"#51 Name", or the name alone when the car has no number.</summary>
    private static string CarCaption(CarTiming car) =>
        car.Number <= 0 ? car.Name : $"#{car.Number} {car.Name}";

    /// <summary>Signed gap to one decimal ("+1.6").</summary>
    private static string SignedGap(float delta) =>
        (delta >= 0 ? "+" : "-") + Math.Abs(delta).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>Signed lap-time delta to three decimals ("+1.557").</summary>
    private static string SignedSeconds(float delta) =>
        (delta >= 0 ? "+" : "-") + Math.Abs(delta).ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>Fuel strip: fuel level against capacity, laps of fuel, stops
    /// still needed and the fuel-save target.</summary>
    private void ApplyFuel(PlayerSection value, StrategyInputs? inputs)
    {
        // Capacity comes from the engine inputs when present, else from the car's reported maximum
        // fuel.
        var capacity = inputs?.TankCapacity ?? value.MaxFuel;
        // Example: 42.3 L of 100 gives "42.3 L / 100 L" and a fraction of 0.423; with no capacity,
        // only the level shows and the bar is empty.
        FuelText = $"{value.Fuel:0.0} L" + (capacity > 0 ? $" / {capacity:0} L" : string.Empty);
        FuelFraction = capacity > 0 ? Math.Clamp(value.Fuel / capacity, 0f, 1f) : 0f;
        // Laps, stops and the save target need a fuel rate; without one they fall back to
        // placeholders.
        if (inputs is null || inputs.FuelPerLap <= 0f)
        {
            FuelLaps = "-";
            StopsText = "-";
            SaveText = string.Empty;
            return;
        }

        // Example: 42.3 L at 2.85 L per lap gives "14.8 laps @ 2.85/lap".
        FuelLaps = $"{value.Fuel / inputs.FuelPerLap:0.0} laps @ {inputs.FuelPerLap:0.00}/lap";

        // Uses the same 2 L reserve as the pit window.
        var save = RaceAnalytics.ComputeFuelSave(
            inputs.LapsRemaining,
            value.Fuel,
            inputs.FuelPerLap,
            inputs.TankCapacity,
            2f);
        // Example: 2 stops give "2 stops more", 1 gives "1 stop more" and 0 gives "No stop".
        StopsText = save is not null
            ? save.StopsNeeded != 0
                ? $"{save.StopsNeeded} stop{(save.StopsNeeded > 1 ? "s" : "")} more"
                : "No stop"
            : "-";
        // The save text appears only when the result carries a per-lap saving.
        SaveText = save?.SavePerLap is { } savePerLap
            ? $"Fuel save: {savePerLap:0.00} L/lap → target {save.TargetPerLap:0.00} L/lap"
            : string.Empty;
    }

    private static string LapTime(float seconds)
    {
        // Zero or a negative value means no time is recorded.
        if (seconds <= 0)
        {
            return "-";
        }

        var minutes = (int)(seconds / 60f);
        // Example: 95.432 s gives "1:35.432".
        return $"{minutes}:{seconds % 60f:00.000}";
    }

    /// <summary>
    /// Replaces only rows that differ, appends new rows and trims extra rows from the end, so a
    /// tower that keeps its shape raises per-row changes instead of a full reset.
    /// </summary>
    private static void OverwriteCollection(ObservableCollection<TowerRow> target, List<TowerRow> rows)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            if (index < target.Count)
            {
                if (target[index] != rows[index])
                {
                    target[index] = rows[index];
                }
            }
            else
            {
                target.Add(rows[index]);
            }
        }

        while (target.Count > rows.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    /// <summary>Unsubscribes from the telemetry hub so a torn-down page stops consuming per-tick snapshots.</summary>
    public void Dispose() => _hub.SnapshotPublished -= OnSnapshot;
}
