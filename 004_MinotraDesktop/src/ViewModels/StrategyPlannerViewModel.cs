/*
 * Turns telemetry hub snapshots and strategy engine state into bindable values for a strategy
 * planner view. OnSnapshot stores the newest snapshot and schedules at most one dispatcher call at
 * a time. That call, ProcessLatestSnapshot, runs ApplySnapshot to update stint, fuel, tyre,
 * damage, gap trend, pace and history fields. Engine events go through the dispatcher to
 * RefreshEngine, which copies the engine's call, weather, confidence, driver change and candidate
 * data. A session change resets the stint tracker and the per-session counters. Dispose detaches
 * the four handlers the constructor attaches.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels.Tones;
using Minotra.Domain.History;
using Minotra.Domain.Stints;
using Minotra.Domain.Strategy;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;


namespace Minotra.Desktop.ViewModels;

public sealed class StrategyPlannerViewModel : ObservableObject, IDisposable
{
    private readonly AppTelemetryHub hub;
    private readonly LiveStrategyEngine engine;
    /// <summary>
    /// Shared between ApplySnapshot, UpdateHistory and OnSessionChanged, and every access is made
    /// under a lock on this instance.
    /// </summary>
    private readonly StintTracker tracker = new();
    /// <summary>
    /// Holds the last eight gap-ahead readings, one per completed lap driven outside the pit lane,
    /// which feed the per-lap trend.
    /// </summary>
    private readonly RingBuffer<float> gapAheadHist = new(8);
    private readonly RingBuffer<float> gapBehindHist = new(8);
    private bool disposed;
    private readonly ObservableCollection<RemoteCandidateRow> comparison = new();

    public RaceSetupViewModel Plan { get; }

    public Tracked<int> StintNumber { get; }
    public Tracked<int> StintLaps { get; }
    public Tracked<float> Fuel { get; }
    public Tracked<float> FuelUsed { get; }
    public Tracked<float> FuelPerLap { get; }
    public Tracked<float> EstimatedLaps { get; }
    public Tracked<string> AvgLap { get; }
    public Tracked<string> BestLap { get; }
    public Tracked<string> LastLap { get; }
    public Tracked<string> LoopStatus { get; }
    public Tracked<string> FuelAtStintEnd { get; }

    public Tracked<string> CallText { get; }
    public Tracked<string> CallColor { get; }
    public Tracked<string> RaceLapsLeftText { get; }
    public Tracked<string> FuelToFinishText { get; }
    public Tracked<string> FuelSurplusText { get; }
    public Tracked<string> PitWindowText { get; }
    public Tracked<int> LapsOfFuelLeft { get; }
    public Tracked<string> TrafficText { get; }
    public Tracked<string> WeatherText { get; }
    public Tracked<string> WeatherColor { get; }
    public Tracked<string> DryingText { get; }
    public Tracked<string> CompoundText { get; }
    public Tracked<string> ConfidenceText { get; }
    public Tracked<string> ConfidenceColor { get; }
    public Tracked<string> PenaltyText { get; }
    public Tracked<string> PenaltyColor { get; }
    public Tracked<string> DegradationText { get; }
    public Tracked<string> PaceEolText { get; }
    public Tracked<string> PlanHealthText { get; }
    public Tracked<string> PlanHealthColor { get; }
    public Tracked<string> ReplanText { get; }
    public Tracked<string> SelectionText { get; }
    public Tracked<string> ActiveStrategy { get; }
    public Tracked<string> ComparisonSummary { get; }
    public Tracked<string> DriverChangeText { get; }
    /// <summary>The strategist's message for the current lap (empty otherwise).</summary>
    public Tracked<string> StrategistText { get; }

    /// <summary>
    /// Backing field for HasStrategist, set by RefreshEngine from whether StrategistText is
    /// non-empty.
    /// </summary>
    bool hasStrategist;
    public bool HasStrategist { get => hasStrategist; private set => Set(ref hasStrategist, value); }
    public ObservableCollection<RemoteCandidateRow> Comparison => comparison;

    public Tracked<string> TyreSetText { get; }
    public Tracked<string> TyreCompoundText { get; }
    public Tracked<string> TyreWearText { get; }
    public Tracked<string> TyreEolText { get; }
    public Tracked<string> TyreStatusColor { get; }

    public Tracked<string> DamageText { get; }
    public Tracked<string> DamageStatusColor { get; }

    public Tracked<string> GapAheadTrendText { get; }
    public Tracked<string> GapBehindTrendText { get; }

    public Tracked<string> PaceVsPlanText { get; }

    private readonly ObservableCollection<StintHistoryRow> stintHistory = new();
    public ObservableCollection<StintHistoryRow> StintHistory => stintHistory;

    /// <summary>
    /// -1 means no lap count has been seen yet, so the first processed snapshot always runs the
    /// per-lap block.
    /// </summary>
    private int lastCompletedLaps = -1;
    /// <summary>
    /// Together with historyLastLaps this lets UpdateHistory skip a rebuild when neither the
    /// finished stint count nor the current stint's laps changed.
    /// </summary>
    private int historyLastCount = -1;
    private int historyLastLaps = -1;
    /// <summary>
    /// Holds the wear percentage of the last reading above zero; a later reading more than 10
    /// points lower is taken as a fresh set of tyres.
    /// </summary>
    private float bestTyreComposition = -1f;
    /// <summary>
    /// Laps completed outside the pit lane since the last detected tyre change, passed to the
    /// end-of-life estimate.
    /// </summary>
    private int tyreLifeLapsSeen;
    /// <summary>
    /// Pipe-joined "stops:delta" pairs of the candidates last copied into Comparison.
    /// </summary>
    private string lastCandidateKeys = string.Empty;
    private bool wasInPit;
    private float fuelAtPitEntry = -1f;
    /// <summary>
    /// The plan instance last pushed to the engine, compared by reference so the engine only
    /// receives a plan when Plan.LastPlan is replaced.
    /// </summary>
    private StrategyPlan? lastPlanForEngine;
    /// <summary>
    /// Written by OnSnapshot on every snapshot and read by ProcessLatestSnapshot, so a queued
    /// update always processes the newest snapshot rather than the one that scheduled it.
    /// </summary>
    private TelemetrySnapshot? lastSnapshotForPlan;
    /// <summary>
    /// 0 or 1, switched with Interlocked; 1 means a dispatcher call is queued and has not yet
    /// started.
    /// </summary>
    private int uiUpdatePending;
    private long lastUiUpdateTicks;

    /// <summary>
    /// Without a plan argument a new RaceSetupViewModel is built on the same hub.
    /// </summary>
    public StrategyPlannerViewModel(AppTelemetryHub hub, LiveStrategyEngine engine, RaceSetupViewModel? plan = null)
    {
        this.hub = hub;
        this.engine = engine;
        Plan = plan ?? new RaceSetupViewModel(hub);

        // Each Tracked value raises a change notification under its own property name through
        // Raise, so these names must match the property names the view binds to.
        StintNumber = Track<int>(nameof(StintNumber));
        StintLaps = Track<int>(nameof(StintLaps));
        Fuel = Track<float>(nameof(Fuel));
        FuelUsed = Track<float>(nameof(FuelUsed));
        FuelPerLap = Track<float>(nameof(FuelPerLap));
        EstimatedLaps = Track<float>(nameof(EstimatedLaps));
        AvgLap = Track<string>(nameof(AvgLap));
        BestLap = Track<string>(nameof(BestLap));
        LastLap = Track<string>(nameof(LastLap));
        LoopStatus = Track<string>(nameof(LoopStatus));
        FuelAtStintEnd = Track<string>(nameof(FuelAtStintEnd));

        CallText = Track<string>(nameof(CallText));
        CallColor = Track<string>(nameof(CallColor));
        RaceLapsLeftText = Track<string>(nameof(RaceLapsLeftText));
        FuelToFinishText = Track<string>(nameof(FuelToFinishText));
        FuelSurplusText = Track<string>(nameof(FuelSurplusText));
        PitWindowText = Track<string>(nameof(PitWindowText));
        LapsOfFuelLeft = Track<int>(nameof(LapsOfFuelLeft));
        TrafficText = Track<string>(nameof(TrafficText));
        WeatherText = Track<string>(nameof(WeatherText));
        WeatherColor = Track<string>(nameof(WeatherColor));
        DryingText = Track<string>(nameof(DryingText));
        CompoundText = Track<string>(nameof(CompoundText));
        ConfidenceText = Track<string>(nameof(ConfidenceText));
        ConfidenceColor = Track<string>(nameof(ConfidenceColor));
        PenaltyText = Track<string>(nameof(PenaltyText));
        PenaltyColor = Track<string>(nameof(PenaltyColor));
        DegradationText = Track<string>(nameof(DegradationText));
        PaceEolText = Track<string>(nameof(PaceEolText));
        PlanHealthText = Track<string>(nameof(PlanHealthText));
        PlanHealthColor = Track<string>(nameof(PlanHealthColor));
        ReplanText = Track<string>(nameof(ReplanText));
        SelectionText = Track<string>(nameof(SelectionText));
        ActiveStrategy = Track<string>(nameof(ActiveStrategy));
        ComparisonSummary = Track<string>(nameof(ComparisonSummary));
        StrategistText = Track<string>(nameof(StrategistText));
        DriverChangeText = Track<string>(nameof(DriverChangeText));
        TyreSetText = Track<string>(nameof(TyreSetText));
        TyreCompoundText = Track<string>(nameof(TyreCompoundText));
        TyreWearText = Track<string>(nameof(TyreWearText));
        TyreEolText = Track<string>(nameof(TyreEolText));
        TyreStatusColor = Track<string>(nameof(TyreStatusColor));
        DamageText = Track<string>(nameof(DamageText));
        DamageStatusColor = Track<string>(nameof(DamageStatusColor));
        GapAheadTrendText = Track<string>(nameof(GapAheadTrendText));
        GapBehindTrendText = Track<string>(nameof(GapBehindTrendText));
        PaceVsPlanText = Track<string>(nameof(PaceVsPlanText));

        // Placeholders shown until the first snapshot or engine update overwrites them.
        AvgLap.Value = OpponentRows.Dash;
        BestLap.Value = OpponentRows.Dash;
        LastLap.Value = OpponentRows.Dash;
        LoopStatus.Value = "No live data";
        FuelAtStintEnd.Value = OpponentRows.Dash;
        RaceLapsLeftText.Value = OpponentRows.Dash;
        FuelToFinishText.Value = OpponentRows.Dash;
        FuelSurplusText.Value = OpponentRows.Dash;
        CallColor.Value = Brushes.ToneMuted;
        PitWindowText.Value = "No live data";
        TrafficText.Value = "—";
        WeatherText.Value = OpponentRows.Dash;
        WeatherColor.Value = Brushes.ToneMuted;
        DryingText.Value = OpponentRows.Dash;
        CompoundText.Value = OpponentRows.Dash;
        ConfidenceText.Value = OpponentRows.Dash;
        ConfidenceColor.Value = Brushes.ToneMuted;
        PenaltyText.Value = string.Empty;
        PenaltyColor.Value = Brushes.ToneMuted;
        DegradationText.Value = OpponentRows.Dash;
        PaceEolText.Value = OpponentRows.Dash;
        PlanHealthText.Value = OpponentRows.Dash;
        PlanHealthColor.Value = Brushes.ToneMuted;
        ReplanText.Value = string.Empty;
        SelectionText.Value = string.Empty;
        ComparisonSummary.Value = OpponentRows.Dash;
        ActiveStrategy.Value = "No strategy";
        TyreSetText.Value = OpponentRows.Dash;
        TyreCompoundText.Value = OpponentRows.Dash;
        TyreWearText.Value = OpponentRows.Dash;
        TyreEolText.Value = OpponentRows.Dash;
        TyreStatusColor.Value = Brushes.ToneMuted;
        DamageText.Value = OpponentRows.Dash;
        DamageStatusColor.Value = Brushes.ToneMuted;
        GapAheadTrendText.Value = OpponentRows.Dash;
        GapBehindTrendText.Value = OpponentRows.Dash;
        PaceVsPlanText.Value = OpponentRows.Dash;

        // Changed and StateUpdated both go to the same handler, so either engine event refreshes
        // the full engine display.
        hub.SnapshotPublished += OnSnapshot;
        hub.SessionChanged += OnSessionChanged;
        engine.Changed += OnEngineStateUpdated;
        engine.StateUpdated += OnEngineStateUpdated;
    }

    /// <summary>
    /// Clears per-session state so lap counters, gap samples and tyre wear from the previous
    /// session do not carry over. lastCompletedLaps returns to -1, so the next snapshot runs the
    /// per-lap block again. The engine fields are redrawn at the end.
    /// </summary>
    private void OnSessionChanged()
    {
        lock (tracker) tracker.Reset();
        lastCompletedLaps = -1;
        historyLastCount = -1;
        historyLastLaps = -1;
        bestTyreComposition = -1f;
        tyreLifeLapsSeen = 0;
        gapAheadHist.Clear();
        gapBehindHist.Clear();
        stintHistory.Clear();
        RefreshEngine();
    }

    /// <summary>Keeps the latest hub snapshot and schedules a UI update on the dispatcher
    /// at most once every 250 ms.</summary>
    private void OnSnapshot(TelemetrySnapshot snapshot)
    {
        // Stored before the throttle checks, so a snapshot that is skipped still becomes the one
        // the next queued update reads.
        lastSnapshotForPlan = snapshot;
        var now = DateTime.UtcNow.Ticks;
        // 2,500,000 ticks of 100 ns each is 250 ms. A snapshot arriving 100 ms after the last
        // scheduled update returns here.
        if (now - Interlocked.Read(ref lastUiUpdateTicks) < 2_500_000) // 250 ms
            return;
        // If the flag was already 1, an update is already queued, and it will pick up this
        // snapshot through lastSnapshotForPlan.
        if (Interlocked.Exchange(ref uiUpdatePending, 1) == 1)
            return;
        Interlocked.Exchange(ref lastUiUpdateTicks, now);
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(ProcessLatestSnapshot));
    }

    private void ProcessLatestSnapshot()
    {
        // The flag is cleared before processing, so a snapshot that arrives during ApplySnapshot
        // can queue the next update.
        Interlocked.Exchange(ref uiUpdatePending, 0);
        var snapshot = lastSnapshotForPlan;
        if (snapshot is not null)
            ApplySnapshot(snapshot);
    }

    private void ApplySnapshot(TelemetrySnapshot snapshot)
    {
        var player = snapshot.Player;
        StintUpdate frozen;
        // OnFrame advances the tracker with this frame's lap count, fuel, pit state and last lap
        // time; frozen.Current is the stint in progress.
        lock (tracker) frozen = tracker.OnFrame(player.CompletedLaps, player.Fuel, player.InPitLane, player.LastLapTimeMs);
        var current = frozen.Current;
        // On pit entry the fuel is recorded only if no value is held yet; on pit exit the level
        // after service replaces it.
        if (!wasInPit && player.InPitLane)
            fuelAtPitEntry = fuelAtPitEntry < 0f ? player.Fuel : fuelAtPitEntry;
        if (wasInPit && !player.InPitLane)
            fuelAtPitEntry = player.Fuel;
        wasInPit = player.InPitLane;

        StintNumber.Value = current.Number;
        StintLaps.Value = current.Laps;
        Fuel.Value = player.Fuel;
        FuelUsed.Value = (float)Math.Round(current.FuelUsed, 1);
        FuelPerLap.Value = player.FuelPerLap;
        EstimatedLaps.Value = player.FuelEstimatedLaps;
        AvgLap.Value = current.AvgLapSecondsOrZero > 0 ? OpponentRows.LapStr(current.AvgLapSeconds) : OpponentRows.Dash;
        BestLap.Value = current.BestLapSeconds > 0 ? OpponentRows.LapStr(current.BestLapSeconds) : OpponentRows.Dash;
        LastLap.Value = player.LastLapTimeMs > 0 ? FormatLapTime(player.LastLapTimeMs) : OpponentRows.Dash;

        // The car is passed only when catalog data exists, otherwise an empty string goes to the
        // engine.
        if (!ReferenceEquals(lastPlanForEngine, Plan.LastPlan))
        {
            lastPlanForEngine = Plan.LastPlan;
            engine.SetPlan(Plan.LastPlan);
            engine.SetPlanContext(Plan.SelectedGame, Plan.HasCatalogData ? Plan.SelectedCar : string.Empty, Plan.SelectedTrack, Plan.SelectedCondition);
        }

        if (Plan.LastPlan is not null && current.AvgLapSecondsOrZero > 0)
        {
            // Stint numbers are 1-based. With a three-stint plan, stint 2 uses Stints[1].Laps,
            // while a fourth stint falls back to LapsPerStint.
            var laps = Plan.LastPlan.Stints.Count >= current.Number ? Plan.LastPlan.Stints[current.Number - 1].Laps : Plan.LastPlan.LapsPerStint;
            // Remaining laps never drop below 0, and fuel per lap is floored at 0.1 L. Example: 40
            // L, 2.5 L/lap, 20 planned laps, 12 done gives 8 left, so 40 - 20 = "20.0 L"; a
            // negative projection shows as "0.0 L".
            var remaining = Math.Max(0, (int)laps - current.Laps);
            var projected = player.Fuel - (MathF.Max(player.FuelPerLap, 0.1f) * remaining);
            FuelAtStintEnd.Value = $"{Math.Max(0f, projected):0.0} L";
        }
        else
        {
            FuelAtStintEnd.Value = OpponentRows.Dash;
        }

        // Runs once per change of the completed lap count. Tyre laps and gap samples are only
        // counted for laps ending outside the pit lane, but trends and history are recomputed
        // either way. UpdateHistory reads tracker.History, hence the lock.
        if (player.CompletedLaps != lastCompletedLaps)
        {
            lastCompletedLaps = player.CompletedLaps;
            if (!player.InPitLane)
            {
                tyreLifeLapsSeen++;
                gapAheadHist.Add(player.GapAhead);
                gapBehindHist.Add(player.GapBehind);
            }
            UpdateTrends();
            lock (tracker) UpdateHistory(current);
        }

        // Tyre, damage and pace fields update on every processed snapshot, not only on new laps.
        UpdateTyreDamage(player, snapshot.GameId);
        UpdatePaceComparison(current);

        LoopStatus.Value = snapshot.IsFrozen
            ? "Frozen while reviewing"
            : player.InPitLane ? "In pits" : $"Live on lap {current.Number} entry";
    }

    /// <summary>
    /// Engine events are routed through the WPF dispatcher when an Application exists. Without one,
    /// as outside a running app, the refresh runs directly on the calling thread.
    /// </summary>
    private void OnEngineStateUpdated()
    {
        if (System.Windows.Application.Current is not null)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(RefreshEngine));
            return;
        }
        RefreshEngine();
    }

    private void RefreshEngine()
    {
        var es = engine.State;
        CallText.Value = es.CallMessage;
        CallColor.Value = es.CallColor;
        RaceLapsLeftText.Value = es.RaceLapsLeftText;
        FuelToFinishText.Value = es.FuelToFinishText;
        FuelSurplusText.Value = es.FuelSurplusText;
        LapsOfFuelLeft.Value = es.LapsOfFuelLeft;
        PitWindowText.Value = es.FuelWindowText;
        TrafficText.Value = es.TrafficText;
        WeatherText.Value = es.WeatherText;
        WeatherColor.Value = es.WeatherColor;
        DryingText.Value = es.DryingText;
        CompoundText.Value = es.CompoundText;
        ConfidenceText.Value = es.ConfidenceText;
        ConfidenceColor.Value = es.ConfidenceColor;
        PenaltyText.Value = es.PenaltyText;
        PenaltyColor.Value = es.PenaltyColor;
        DegradationText.Value = es.DegradationText;
        PaceEolText.Value = es.PaceEolText;
        PlanHealthText.Value = es.PlanHealthText;
        PlanHealthColor.Value = es.PlanHealthColor;
        ReplanText.Value = es.ReplanText;
        SelectionText.Value = es.SelectionText;
        ActiveStrategy.Value = es.ActiveStrategy;
        // Shown only while the engine's completed lap count equals the lap the message was issued
        // for, so it disappears on the next lap.
        StrategistText.Value = es.StrategistText.Length > 0 && es.StrategistLap == es.CompletedLaps
            ? es.StrategistText
            : string.Empty;
        HasStrategist = StrategistText.Value.Length > 0;
        DriverChangeText.Value = es.Swap is null
            ? string.Empty
            : $"Change lap {es.Swap.Lap} to {es.Swap.NextDriver}{(es.Swap.Limit ? " (final stint : the hard limit)" : string.Empty)}";

        // Comparison is rebuilt only when the sequence of stop count and delta pairs changes.
        // Candidates whose other fields change while these pairs stay the same leave the rows as
        // they are.
        var keys = string.Join("|", es.Candidates.Select(c => $"{c.Stops}:{c.Delta}"));
        if (keys != lastCandidateKeys)
        {
            lastCandidateKeys = keys;
            Comparison.Clear();
            foreach (var row in es.Candidates)
                Comparison.Add(row);
            ComparisonSummary.Value = es.Candidates.Count == 0
                ? OpponentRows.Dash
                : string.Join(" · ", es.Candidates.Select(c => $"{c.Stops}-stop {c.Delta}"));
        }
    }

    private void UpdateTyreDamage(PlayerSection player, string gameId)
    {
        TyreSetText.Value = player.Tyres.TyreSet > 0 ? $"Set #{player.Tyres.TyreSet}" : OpponentRows.Dash;
        // Uses the compound name when present, otherwise "Wets" if any rain tyres are reported,
        // otherwise a dash.
        TyreCompoundText.Value = player.Tyres.Compound.Length > 0 ? player.Tyres.Compound : player.Tyres.RainTyres > 0 ? "Wets" : OpponentRows.Dash;

        var wear = player.Tyres.TyreWear;
        // When per-corner life is available, wear is taken from the most worn corner: a minimum
        // life of 0.7 gives 30%. Otherwise the largest raw wear value is scaled by 100, and no
        // data gives 0.
        var norm = TyresViewModel.PerCornerLife(gameId, wear);
        float wearPct;
        if (norm is not null)
            wearPct = (1f - norm.Min()) * 100f;
        else if (wear is not null && wear.Length > 0)
            wearPct = wear.Max() * 100f;
        else
            wearPct = 0f;
        if (wearPct > 0f)
        {
            // A drop of more than 10 points signals new tyres and restarts the lap count. For
            // example, 45% followed by 5% resets tyreLifeLapsSeen to 0.
            if (bestTyreComposition > 0f && wearPct < bestTyreComposition - 10f)
                tyreLifeLapsSeen = 0;
            bestTyreComposition = wearPct;
        }

        if (wearPct > 0f)
        {
            TyreWearText.Value = $"{wearPct:0}%";
            // The estimate from wear rate and the one from the engine's degradation fit are both
            // offsets in laps. When both exist the smaller wins; otherwise whichever is available
            // is used.
            var eolOffset = LiveStrategyMath.TyreEndOfLifeLap(tyreLifeLapsSeen, wearPct);
            var fitEol = engine.DegradationFit;
            var fitRemaining = fitEol is not null && fitEol.HasFit ? fitEol.EndOfLifeLapInStint() : null;
            int? limit = eolOffset is not null && fitRemaining is not null
                ? Math.Min(eolOffset.Value, fitRemaining.Value)
                : (int?)eolOffset ?? fitRemaining;
            // The offset is turned into an absolute lap: 30 laps done and an offset of 8 shows
            // "Lap 38".
            TyreEolText.Value = limit is { } l ? $"Lap {player.CompletedLaps + l}" : OpponentRows.Dash;
            // 85% or more is danger, 60% or more is a warning, and anything lower is shown as
            // fine.
            TyreStatusColor.Value = wearPct >= 85 ? Brushes.ToneDanger : wearPct >= 60 ? Brushes.ToneWarn : Brushes.ToneSuccess;
        }
        else
        {
            TyreWearText.Value = OpponentRows.Dash;
            TyreEolText.Value = OpponentRows.Dash;
            TyreStatusColor.Value = Brushes.ToneMuted;
        }

        var damage = player.CarDamage;
        if (damage is not null && damage.Length > 0)
        {
            var maxDamage = damage.Max();
            // Damage values are fractions, so 0.01 is 1%. The warning and danger colours start at
            // 50% and 80% of the worst component.
            if (maxDamage > 0.01f)
            {
                var penalty = DamageModel.PenaltyPerLap(player.CarDamage, player.SuspensionDamage);
                DamageText.Value = $"+{penalty:0.0}s/lap · Max {maxDamage * 100f:0}%";
                DamageStatusColor.Value = maxDamage >= 0.8 ? Brushes.ToneDanger : maxDamage >= 0.5 ? Brushes.ToneWarn : Brushes.ToneSuccess;
            }
            else
            {
                DamageText.Value = "No damage";
                DamageStatusColor.Value = Brushes.ToneMuted;
            }
        }
        else
        {
            DamageText.Value = OpponentRows.Dash;
            DamageStatusColor.Value = Brushes.ToneMuted;
        }
    }

    /// <summary>
    /// Pace is always compared with the first planned stint's average, whatever stint is running.
    /// Target 90.0 s and average 90.6 s gives "+0.6s vs plan".
    /// </summary>
    private void UpdatePaceComparison(Stint current)
    {
        var plan = Plan.LastPlan;
        if (plan is null || plan.Stints is null || plan.Stints.Count == 0 || current.AvgLapSecondsOrZero <= 0f)
        {
            PaceVsPlanText.Value = OpponentRows.Dash;
            return;
        }
        var target = plan.Stints[0].AvgLapTimeSeconds;
        var delta = current.AvgLapSeconds - target;
        PaceVsPlanText.Value = delta < 0 ? $"{delta:0.0}s vs plan" : $"+{delta:0.0}s vs plan";
    }

    /// <summary>
    /// Each trend comes from up to eight per-lap gap samples. A null result, for which
    /// LiveStrategyMath decides when there is too little data, shows a dash.
    /// </summary>
    private void UpdateTrends()
    {
        var aheadDelta = LiveStrategyMath.GapTrendPerLap(gapAheadHist.ToArray());
        var behindDelta = LiveStrategyMath.GapTrendPerLap(gapBehindHist.ToArray());
        GapAheadTrendText.Value = aheadDelta is { } a ? FormatTrend(a, true) : OpponentRows.Dash;
        GapBehindTrendText.Value = behindDelta is { } b ? FormatTrend(b, false) : OpponentRows.Dash;
    }

    /// <summary>
    /// Any change within ±0.05 s/lap reads "Stable". For the car ahead a positive change is
    /// labelled closing, and for the car behind a negative one is labelled opponent closing.
    /// Example: -0.3 ahead gives "-0.3s/lap (gaining)".
    /// </summary>
    private static string FormatTrend(float delta, bool isAhead)
    {
        var deltaStr = delta < 0 ? $"{delta:0.0}s/lap" : $"+{delta:0.0}s/lap";
        if (Math.Abs(delta) <= 0.05f)
            return "Stable";
        if (isAhead)
            return deltaStr + (delta > 0 ? " (closing)" : " (gaining)");
        return deltaStr + (delta < 0 ? " (opponent closing)" : " (opponent fading)");
    }

    /// <summary>
    /// Callers hold the tracker lock. The whole collection is rebuilt from the finished stints plus
    /// the current one whenever either cache key changed.
    /// </summary>
    private void UpdateHistory(Stint current)
    {
        if (tracker.History.Count == historyLastCount && current.Laps == historyLastLaps)
            return;
        historyLastCount = tracker.History.Count;
        historyLastLaps = current.Laps;

        // The baseline is the first finished stint with a lap average. If there is none, the
        // current stint's average is used, so the first stint never shows a delta against itself.
        float? baselinePace = null;
        foreach (var s in tracker.History)
        {
            if (s.AvgLapSecondsOrZero > 0)
            {
                baselinePace = s.AvgLapSeconds;
                break;
            }
        }
        if (baselinePace is null && current.AvgLapSecondsOrZero > 0)
            baselinePace = current.AvgLapSeconds;

        StintHistory.Clear();
        foreach (var s in tracker.History)
            StintHistory.Add(BuildHistoryRow(s.Number, s.Laps, s.AvgLapSecondsOrZero, s.BestLapSeconds, s.FuelUsed, baselinePace));
        // The current stint is listed only once it has a lap or has used fuel, which keeps an
        // empty row out right after a pit stop.
        if (current.Laps > 0 || current.FuelUsed > 0f)
            StintHistory.Add(BuildHistoryRow(current.Number, current.Laps, current.AvgLapSecondsOrZero, current.BestLapSeconds, current.FuelUsed, baselinePace));
    }

    private static StintHistoryRow BuildHistoryRow(int number, int laps, float avgLap, float bestLap, float fuelUsed, float? baselinePace)
    {
        var delta = string.Empty;
        // Stint 1 never gets a delta, and stints without an average get an empty delta column.
        if (baselinePace is { } pace && avgLap > 0 && number > 1)
        {
            var diff = avgLap - pace;
            delta = diff < 0 ? $"{diff:0.0}s" : $"+{diff:0.0}s";
        }
        return new StintHistoryRow(number, laps, $"{fuelUsed:0.0} L", avgLap > 0 ? OpponentRows.LapStr(avgLap) : OpponentRows.Dash, bestLap > 0 ? OpponentRows.LapStr(bestLap) : OpponentRows.Dash, delta);
    }

    /// <summary>
    /// Formats as minutes:seconds.milliseconds, so 95123 ms gives "1:35.123".
    /// </summary>
    private static string FormatLapTime(int ms)
    {
        var span = TimeSpan.FromMilliseconds(ms);
        return $"{span.Minutes}:{span.Seconds:00}.{span.Milliseconds:000}";
    }

    public void RefreshPlanFromSession() => Plan.UseCurrentSession();

    /// <summary>Passes a forced stop count to the strategy engine.</summary>
    public void SetForcedStops(int? stops) => engine.SetForcedStops(stops);

    /// <summary>
    /// A repeated call returns at once, so the handlers are only removed one time.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        hub.SnapshotPublished -= OnSnapshot;
        hub.SessionChanged -= OnSessionChanged;
        engine.Changed -= OnEngineStateUpdated;
        engine.StateUpdated -= OnEngineStateUpdated;
    }

    /// <summary>
    /// Binds the new Tracked value to this object's Raise so changes surface as notifications for
    /// propertyName.
    /// </summary>
    private Tracked<T> Track<T>(string propertyName) => new(Raise, propertyName);
}
