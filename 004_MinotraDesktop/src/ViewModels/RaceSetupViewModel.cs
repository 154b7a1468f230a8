/*
 * Turns a chosen game, car, track, conditions and race length into a pit-stop plan and the text,
 * stint rows and per-lap chart data that the view binds to. When the selected game has catalog
 * data, Calculate builds a StrategyInput from the catalog car and track and passes it to
 * StrategyCalculator.Calculate. Otherwise it builds a TelemetryStrategyInput from the typed fuel
 * and tank fields. Either way the plan goes through Apply, which stores it, saves the settings,
 * fills the summary and stints, and then runs the undercut/overcut analysis and the lap simulation
 * in that order. Live telemetry reaches the class in two ways: UseCurrentSession copies the latest
 * snapshot into the fields on request, and the SnapshotPublished handler switches the game
 * automatically until the user picks one.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Minotra.Desktop.Services;
using Minotra.Domain.Cars;
using Minotra.Domain.Data;
using Minotra.Domain.Strategy;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// Pre-race setup calculator. Choose game/car/track/conditions, enter race parameters, and get a
/// full pit-stop strategy (stints + race time) from catalog data or live telemetry.
/// </summary>
public sealed class RaceSetupViewModel : ObservableObject
{
    private readonly AppTelemetryHub Hub;
    private readonly AppSettings Settings;
    private bool Loading;
    /// <summary>
    /// True only when the constructor was given real settings; with the fallback AppSettings
    /// nothing is read back or saved.
    /// </summary>
    private readonly bool Persist;
    /// <summary>
    /// Once set it stays set, and from then on OnTelemetry stops changing the game.
    /// </summary>
    private bool GameChosenByUser;
    /// <summary>
    /// Raised only while OnTelemetry assigns SelectedGame, so that assignment does not count as a
    /// user choice.
    /// </summary>
    private bool SuppressGameAutoSelect;
    /// <summary>
    /// Last game id queued for automatic selection, so repeated snapshots from the same game do not
    /// queue the switch again.
    /// </summary>
    private string AutoSelectedGameId = string.Empty;
    /// <summary>
    /// Car and track read from settings, held until RefreshCatalog has filled the lists; the
    /// constructor applies them only if the lists contain them.
    /// </summary>
    private string PersistedCar = string.Empty;
    private string PersistedTrack = string.Empty;
    private StrategyPlan? _LastPlan;

    public IReadOnlyList<string> Games { get; } =
        GameCatalog.Games.Select(static m => m.Id).ToList();

    public IReadOnlyList<string> Conditions { get; } = new[]
    {
        StrategyCondition.DryNeutral,
        StrategyCondition.DryBop,
        StrategyCondition.WetNeutral,
        StrategyCondition.WetBop,
    };

    public IReadOnlyList<string> TyreSets { get; } = new[]
    {
        TyreSetCondition.NewSet, TyreSetCondition.ThreeQuarter,
        TyreSetCondition.HalfUsed, TyreSetCondition.AgedSet,
    };

    private string _SelectedGame = StrategyCondition.Game;
    public string SelectedGame
    {
        get => _SelectedGame;
        set
        {
            if (Set(ref _SelectedGame, value))
            {
                // Any change not made by OnTelemetry counts as a user choice, including the one
                // made by UseCurrentSession. The flag is never cleared.
                GameChosenByUser |= !SuppressGameAutoSelect;
                // Refills the car and track lists and resets both selections to the first entries
                // of the new game.
                RefreshCatalog();
            }
        }
    }

    public ObservableCollection<string> Cars { get; } = new();
    public ObservableCollection<string> Tracks { get; } = new();

    private string _SelectedCar = string.Empty;
    public string SelectedCar { get => _SelectedCar; set => Set(ref _SelectedCar, value); }

    private string _SelectedTrack = string.Empty;
    public string SelectedTrack
    {
        get => _SelectedTrack;
        set
        {
            if (Set(ref _SelectedTrack, value))
            {
                // Keeps the track description line in step with the selection.
                UpdateTrackInfo();
            }
        }
    }

    private string _SelectedCondition = StrategyCondition.DryNeutral;
    public string SelectedCondition { get => _SelectedCondition; set => Set(ref _SelectedCondition, value); }

    private string _SelectedTyreSet = TyreSetCondition.NewSet;
    public string SelectedTyreSet { get => _SelectedTyreSet; set => Set(ref _SelectedTyreSet, value); }

    private bool _IsTimeRace;
    public bool IsTimeRace { get => _IsTimeRace; set => Set(ref _IsTimeRace, value); }
    /// <summary>
    /// Has no backing field; it only inverts IsTimeRace, so code that changes IsTimeRace raises
    /// IsLapRace separately.
    /// </summary>
    public bool IsLapRace { get => !IsTimeRace; set => IsTimeRace = !value; }

    private string _RaceLapsText = "30";
    public string RaceLapsText { get => _RaceLapsText; set => Set(ref _RaceLapsText, value); }

    private string _RaceTimeText = "30";
    public string RaceTimeText { get => _RaceTimeText; set => Set(ref _RaceTimeText, value); }

    private string _LapTimeText = "105";
    public string LapTimeText { get => _LapTimeText; set => Set(ref _LapTimeText, value); }

    private string _TrackInfo = string.Empty;
    public string TrackInfo
    {
        get => _TrackInfo;
        private set => Set(ref _TrackInfo, value);
    }

    private bool _HasCatalogData = true;
    /// <summary>True when car/track catalog data exists for the selected game.</summary>
    public bool HasCatalogData
    {
        get => _HasCatalogData;
        private set => Set(ref _HasCatalogData, value);
    }

    private string _FuelPerLapText = string.Empty;
    public string FuelPerLapText { get => _FuelPerLapText; set => Set(ref _FuelPerLapText, value); }

    private string _TankCapacityText = string.Empty;
    public string TankCapacityText { get => _TankCapacityText; set => Set(ref _TankCapacityText, value); }

    private string _CurrentFuelText = string.Empty;
    public string CurrentFuelText { get => _CurrentFuelText; private set => Set(ref _CurrentFuelText, value); }

    private string _ResultSummary = string.Empty;
    public string ResultSummary { get => _ResultSummary; private set => Set(ref _ResultSummary, value); }

    private string _ResultNote = string.Empty;
    public string ResultNote { get => _ResultNote; private set => Set(ref _ResultNote, value); }

    private string _DataMessage = string.Empty;
    public string DataMessage { get => _DataMessage; private set => Set(ref _DataMessage, value); }

    public ObservableCollection<StintPlanRow> Stints { get; } = new();

    public StrategyPlan? LastPlan
    {
        get => _LastPlan;
        private set => _LastPlan = value;
    }

    public IReadOnlyList<string> StintStrategies { get; } = new[]
    {
        StintStrategyPlanner.Balanced,
        StintStrategyPlanner.Front,
    };

    private string _SelectedStintStrategy = StintStrategyPlanner.Balanced;
    public string SelectedStintStrategy
    {
        get => _SelectedStintStrategy;
        set
        {
            if (!Set(ref _SelectedStintStrategy, value))
            {
                return;
            }

            // Re-applies the stored plan without recalculating it, so only the stint rows,
            // analysis and simulation change, and the settings are saved again.
            if (LastPlan != null)
            {
                Apply(LastPlan);
            }
        }
    }

    private string _FuelOverrideText = string.Empty;
    public string FuelOverrideText { get => _FuelOverrideText; set => Set(ref _FuelOverrideText, value); }

    private string _TankCapacityOverrideText = string.Empty;
    public string TankCapacityOverrideText { get => _TankCapacityOverrideText; set => Set(ref _TankCapacityOverrideText, value); }

    private string _BopBallastText = "0";
    public string BopBallastText { get => _BopBallastText; set => Set(ref _BopBallastText, value); }

    // --- Undercut / overcut analysis ---

    private string _PittingAnalysisText = string.Empty;
    public string PittingAnalysisText
    {
        get => _PittingAnalysisText;
        private set
        {
            if (Set(ref _PittingAnalysisText, value))
            {
                // HasPittingAnalysis is derived from this text, so its change is raised here.
                Raise(nameof(HasPittingAnalysis));
            }
        }
    }

    private string _PittingAnalysisDetail = string.Empty;
    public string PittingAnalysisDetail { get => _PittingAnalysisDetail; private set => Set(ref _PittingAnalysisDetail, value); }

    /// <summary>
    /// Becomes true as soon as AnalyseTelemetryDriven writes a headline, which it does on every
    /// Apply.
    /// </summary>
    public bool HasPittingAnalysis => PittingAnalysisText.Length > 0;

    // --- Simulation data (for visualizations) ---

    private float[] _SimLapTimes = Array.Empty<float>();
    /// <summary>
    /// Replaced as a whole array by SimulateRace; an empty array means there is no chart data.
    /// </summary>
    public float[] SimLapTimes { get => _SimLapTimes; private set => _SimLapTimes = value; }

    private float[] _SimDegPenalty = Array.Empty<float>();
    public float[] SimDegPenalty { get => _SimDegPenalty; private set => _SimDegPenalty = value; }

    private int _SimTotalLaps;
    public int SimTotalLaps { get => _SimTotalLaps; private set => _SimTotalLaps = value; }

    public RaceSetupViewModel(AppTelemetryHub hub, AppSettings? settings = null)
    {
        Hub = hub;
        Settings = settings ?? new AppSettings();
        Persist = settings != null;

        // A live game id overrides the default game. Saved settings applied next override it again
        // if the saved game is in Games. The lookup key is skipped because UseCurrentSession maps
        // it to StrategyCondition.Game.
        if (hub.Latest?.GameId is { Length: > 0 } telemetryGame
            && telemetryGame != StrategyCondition.LookupKey)
        {
            _SelectedGame = telemetryGame;
        }

        // Runs before RefreshCatalog so the game read from settings decides which catalog is
        // loaded.
        ApplySettingsIfPersisting();
        RefreshCatalog();

        // RefreshCatalog has already chosen the first car and track; the saved names replace them
        // only if they still exist in the loaded catalog.
        if (Cars.Contains(PersistedCar))
        {
            SelectedCar = PersistedCar;
        }
        if (Tracks.Contains(PersistedTrack))
        {
            SelectedTrack = PersistedTrack;
        }

        UpdateTrackInfo();
        // Subscribed last, so automatic game switching only starts once the initial state is
        // built.
        Hub.SnapshotPublished += OnTelemetry;
    }

    private void RefreshCatalog()
    {
        // Both lists are emptied first, so a game without a catalog leaves them empty. SelectedCar
        // and SelectedTrack then keep their old strings.
        Cars.Clear();
        Tracks.Clear();
        DataMessage = string.Empty;

        GameData catalog = GameDataCatalog.Get(SelectedGame);
        // Whether a catalog exists is decided by its car list alone; this flag later sends
        // Calculate down the telemetry-driven path.
        HasCatalogData = catalog.Cars.Count > 0;

        if (!HasCatalogData)
        {
            DataMessage = "No car/track catalog for " + GameCatalog.DisplayName(SelectedGame)
                + " yet — the dedicated form for this game arrives in a follow-up release.";
            return;
        }

        foreach (CarModelInfo car in catalog.Cars)
        {
            Cars.Add(car.Key);
        }
        foreach (TrackInfo track in catalog.Tracks)
        {
            Tracks.Add(track.Name);
        }

        // Falls back to an empty string when the catalog has cars but no tracks.
        SelectedCar = Cars.FirstOrDefault() ?? string.Empty;
        SelectedTrack = Tracks.FirstOrDefault() ?? string.Empty;
        // The SelectedTrack setter only refreshes the info on a change, so this call covers a new
        // game that has a track of the same name.
        UpdateTrackInfo();
    }

    private void UpdateTrackInfo()
    {
        // No match, including an empty track name, gives an empty info line.
        TrackInfo? track = GameDataCatalog.FindTrack(SelectedGame, SelectedTrack);
        TrackInfo = track is null
            ? string.Empty
            : $"Multiplier {track.Multiplier:0.00}  •  fuel weight penalty {track.FuelWeightPenalty:0.0}/100 kg  •  tyre wear {track.TyreWear}%"
              + $"  •  tyre time penalty {track.TyreTimePenalty:0.0} s  •  ~{track.PitLaneDelta:0} s pit lane"
              + (string.IsNullOrEmpty(track.StrategicNote) ? string.Empty : "  •  " + track.StrategicNote + string.Empty);
    }

    /// <summary>Uses the current live telemetry as the setup defaults and calculates a plan.</summary>
    public void UseCurrentSession()
    {
        TelemetrySnapshot? snapshot = Hub.Latest;
        if (snapshot is null)
        {
            ResultSummary = "Start the simulator first so telemetry is available.";
            return;
        }

        // The lookup key is mapped to StrategyCondition.Game. Any other id is taken as-is, which
        // also marks the game as chosen by the user and refills the catalog before the code below
        // reads HasCatalogData.
        SelectedGame = snapshot.GameId == StrategyCondition.LookupKey
            ? StrategyCondition.Game
            : snapshot.GameId;

        if (HasCatalogData)
        {
            string? car = Hub.PlayerCarModel;
            // The car model from the hub is normalized for the current game. It is applied only if
            // the result is an entry in the loaded car list; otherwise the current car is kept.
            string? mapped = CarNameNormalizer.Normalize(SelectedGame, car);
            if (mapped is not null && Cars.Contains(mapped))
            {
                SelectedCar = mapped;
            }

            TrackInfo? track = GameDataCatalog.FindTrack(SelectedGame, snapshot.Session.TrackName);
            if (track is not null && Tracks.Contains(track.Name))
            {
                SelectedTrack = track.Name;
            }

            // Only the exact strings "WetBop" and "WetNeutral" give a wet condition; every other
            // weather value, including an empty one, gives DryNeutral.
            SelectedCondition = snapshot.Session.Weather switch
            {
                "WetBop" => StrategyCondition.WetBop,
                "WetNeutral" => StrategyCondition.WetNeutral,
                _ => StrategyCondition.DryNeutral,
            };
        }
        else
        {
            // No catalog for this game — carry over what the calculator can use directly.
            if (snapshot.Player.FuelPerLap > 0f)
            {
                FuelPerLapText = snapshot.Player.FuelPerLap.ToString("0.00", CultureInfo.InvariantCulture);
            }
            if (snapshot.Player.Fuel > 0f)
            {
                // The " L" suffix is part of the stored text; CalculateTelemetryDriven strips it
                // again before parsing.
                CurrentFuelText = snapshot.Player.Fuel.ToString("0.0", CultureInfo.InvariantCulture) + " L";
            }
            TrackInfo = snapshot.Session.TrackName is { Length: > 0 }
                ? $"{snapshot.Session.TrackName} — {snapshot.Session.TrackLengthM:0} m"
                : string.Empty;
        }

        // The best lap is preferred and the last lap is used when no best lap exists; 105432 ms
        // becomes "105.4".
        int bestTime = snapshot.Player.BestLapTimeMs > 0
            ? snapshot.Player.BestLapTimeMs
            : snapshot.Player.LastLapTimeMs;
        if (bestTime > 0)
        {
            LapTimeText = (bestTime / 1000f).ToString("0.0", CultureInfo.InvariantCulture);
        }

        // A known lap count takes precedence over remaining session time. If neither is positive,
        // the race type and length stay as they were.
        if (snapshot.Session.TotalLaps > 0)
        {
            IsTimeRace = false;
            RaceLapsText = snapshot.Session.TotalLaps.ToString();
        }
        else if (snapshot.Player.SessionTimeLeft > 0f)
        {
            IsTimeRace = true;
            // Seconds are converted to whole minutes with Math.Round's default midpoint-to-even
            // rounding, so 1830 s (30.5) gives 30 and 1890 s (31.5) gives 32.
            RaceTimeText = Math.Round(snapshot.Player.SessionTimeLeft / 60f).ToString();
        }

        Raise(nameof(IsLapRace));
        // Recalculates at once with the values just copied, so the user sees a plan without
        // pressing calculate.
        Calculate();
    }

    public void Calculate()
    {
        try
        {
            // Games without catalog data bypass the car and track lookups entirely.
            if (!HasCatalogData)
            {
                CalculateTelemetryDriven();
                return;
            }

            CarModelInfo? car = GameDataCatalog.FindCar(SelectedGame, SelectedCar);
            TrackInfo? track = GameDataCatalog.FindTrack(SelectedGame, SelectedTrack);
            if (car is null || track is null)
            {
                ResultSummary = "Select a car and a track to calculate the strategy.";
                return;
            }

            float laps = 0f;
            float minutes = 0f;
            // Only the field for the active race type is parsed; the other length stays 0.
            // Unparsable text also leaves 0, and that 0 is passed on to the calculator.
            if (IsTimeRace)
            {
                _ = float.TryParse(RaceTimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out minutes);
            }
            else
            {
                _ = float.TryParse(RaceLapsText, NumberStyles.Float, CultureInfo.InvariantCulture, out laps);
            }

            // An empty, unparsable or non-positive lap time falls back to 105 seconds.
            // CalculateTelemetryDriven and SimulateRace use the same fallback.
            if (!float.TryParse(LapTimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out float lapTime) || lapTime <= 0f)
            {
                lapTime = 105f;
            }

            // BoP ballast and manual overrides adjust the effective fuel consumption / capacity.
            float consumption = car.Consumption;
            if (float.TryParse(BopBallastText, NumberStyles.Float, CultureInfo.InvariantCulture, out float ballast) && ballast > 0f)
            {
                // Ballast scales consumption by 0.1 % per unit, so 50 gives 1.05 times the catalog
                // value. Zero or negative ballast has no effect.
                consumption *= 1f + (ballast * 0.001f);
            }
            if (float.TryParse(FuelOverrideText, NumberStyles.Float, CultureInfo.InvariantCulture, out float fuelOverride) && fuelOverride > 0f)
            {
                // A positive fuel override replaces the consumption outright, so it also discards
                // the ballast scaling above.
                consumption = fuelOverride;
            }
            float capacity = car.Capacity;
            if (float.TryParse(TankCapacityOverrideText, NumberStyles.Float, CultureInfo.InvariantCulture, out float tankOverride) && tankOverride > 0f)
            {
                capacity = tankOverride;
            }
            // The record copy carries the adjusted values into the calculator while the catalog's
            // own car entry stays unchanged.
            CarModelInfo effective = car with { Consumption = consumption, Capacity = capacity };

            // The race length is passed in seconds, so a 90-minute race becomes 5400 f.
            StrategyInput input = new(SelectedGame, car.Key, track.Name, SelectedCondition,
                TyreSetCondition.Parse(SelectedTyreSet), laps, minutes * 60f, lapTime, 2f);
            StrategyPlan plan = StrategyCalculator.Calculate(input, track, effective);
            Apply(plan);
        }
        catch (Exception ex)
        {
            // Any exception from parsing helpers or the calculator ends up as a summary message.
            // Stints, analysis and chart data then keep their previous values.
            ResultSummary = "Calculation failed: " + ex.Message;
        }
    }

    /// <summary>Telemetry-driven strategy for games without a catalog, using live data.</summary>
    private void CalculateTelemetryDriven()
    {
        // An unparsable value leaves fuel per lap at 0.
        _ = float.TryParse(FuelPerLapText, NumberStyles.Float, CultureInfo.InvariantCulture, out float fuelPerLap);

        // Null rather than 0 when the field is blank or non-positive, so the calculator receives
        // no tank capacity at all.
        float? tankCapacity = null;
        if (float.TryParse(TankCapacityText, NumberStyles.Float, CultureInfo.InvariantCulture, out float tank) && tank > 0f)
        {
            tankCapacity = tank;
        }

        float laps = 0f;
        float minutes = 0f;
        if (IsTimeRace)
        {
            _ = float.TryParse(RaceTimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out minutes);
        }
        else
        {
            _ = float.TryParse(RaceLapsText, NumberStyles.Float, CultureInfo.InvariantCulture, out laps);
        }

        if (!float.TryParse(LapTimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out float lapTime) || lapTime <= 0f)
        {
            lapTime = 105f;
        }

        float currentFuel = 0f;
        // CurrentFuelText is only filled from telemetry in the form "42.5 L". Removing the suffix
        // lets it parse, and a blank field gives 0.
        string fuelText = CurrentFuelText.Replace(" L", string.Empty);
        if (float.TryParse(fuelText, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
        {
            currentFuel = parsed;
        }

        TelemetryStrategyInput input = new(fuelPerLap, currentFuel, tankCapacity, laps, minutes * 60f, lapTime, 2f);
        StrategyPlan plan = StrategyCalculator.CalculateTelemetryDriven(input);
        Apply(plan);
    }

    private void Apply(StrategyPlan plan)
    {
        // Kept so that a later change of stint strategy can re-apply this plan without running a
        // new calculation.
        LastPlan = plan;
        SaveSetup();

        // Fuel figures appear only when the plan has a positive fuel rate; otherwise the summary
        // shows just the stop count, with "stop" for exactly 1 and "stops" otherwise, and the race
        // time.
        ResultSummary = plan.FuelPerLap > 0f
            ? $"Fuel: {plan.FuelPerLap:0.00} L/lap  •  Tyre model: {plan.TotalFuel:0.0} L  •  {plan.Stops} stop(s)"
              + $"  •  est. race {FormatMinutes(plan.EstimatedRaceTimeSeconds)}"
            : $"{plan.Stops} stop" + (plan.Stops == 1 ? string.Empty : "s") + $"  •  est. race {FormatMinutes(plan.EstimatedRaceTimeSeconds)}";
        ResultNote = plan.Note;

        // An ordinal prefix match on the selected stint strategy name decides whether every stint
        // is labelled HARD.
        bool strategyRun = SelectedStintStrategy.StartsWith("Strategy run", StringComparison.Ordinal);
        // An aged starting set labels the first stint "SOFT (Overcut)" and later stints "SOFT".
        // Any other set puts its own name on every stint.
        bool overcut = SelectedTyreSet == TyreSetCondition.AgedSet;
        string compound = overcut ? "SOFT (Overcut)" : SelectedTyreSet;

        Stints.Clear();
        for (int i = 0; i < plan.Stints.Count; i++)
        {
            StintPlan stint = plan.Stints[i];
            bool lastStint = i == plan.Stints.Count - 1;
            // Without the "Strategy run" prefix, the final stint is labelled HARD and all earlier
            // stints SOFT.
            string compoundSuffix = strategyRun ? "HARD" : (lastStint ? "HARD" : "SOFT");
            string firstStintCompound = i == 0 ? compound : ((overcut) ? "SOFT" : compound);
            Stints.Add(new StintPlanRow(
                stint.StintNumber,
                stint.Laps,
                $"{stint.FuelLiters:0.0} L",
                $"{stint.AvgLapTimeSeconds:0.000} s",
                compoundSuffix,
                firstStintCompound,
                $"+{stint.TyrePenaltySeconds:0.0} s"));
        }

        // The LastPlan setter raises no change notification, so it is announced here after the
        // rows are rebuilt.
        Raise(nameof(LastPlan));
        // The analysis and the simulation read the current game, track, tyre set and lap time, not
        // values stored in the plan.
        AnalyseTelemetryDriven(plan);
        SimulateRace(plan);
    }

    /// <summary>Evaluates undercut / overcut opportunity from the calculated stint structure.</summary>
    private void AnalyseTelemetryDriven(StrategyPlan strategyPlan)
    {
        // With no stop there is nothing to undercut or overcut, so a fixed message replaces the
        // analysis.
        if (strategyPlan.Stops == 0)
        {
            PittingAnalysisText = "No pit stop planned — stay out and attack.";
            PittingAnalysisDetail = "The model has the fuel and tyres to cover the whole race without a stop.";
            return;
        }

        const float pitLoss = 3f;

        TyreSetCondition condition = TyreSetCondition.Parse(SelectedTyreSet);

        TrackInfo? trackContext = GameDataCatalog.FindTrack(SelectedGame, SelectedTrack);
        // The degradation rate comes from the first stint's length, clamped to at least 1 lap.
        // Stints[0] is read only when Stops is non-zero.
        int stintLaps = Math.Max(1, strategyPlan.Stints[0].Laps);
        float degPerLap = trackContext is not null
            ? StrategyCalculator.DegradationPerLap(trackContext, condition, Math.Max(1, stintLaps))
            : 0.08f;

        UnderCutAdvice undercut = UnderCutAdvisor.EvaluateCrossover(pitLoss, 1, degPerLap, 0f, 1f);

        if (undercut.UndercutAvailable)
        {
            PittingAnalysisText = "⚡ UNDERCUT OPPORTUNITY";
            PittingAnalysisDetail = $"Pit loss {pitLoss:0} s — "
                + $"undercut could gain ~{undercut.ExpectedGainSeconds:0.0} s if rival is close "
                + $"ahead (fresh tyres {undercut.FreshTyreDeltaPerLap:0.000} s/lap faster). Pit early to jump him.";
        }
        else
        {
            // When no track is found, a pit-lane delta of 25 is used; negative overcut returns are
            // shown as 0.0.
            float overcutReturn = UnderCutAdvisor.EvaluateOvercut(trackContext?.PitLaneDelta ?? 25f, 1, degPerLap);
            PittingAnalysisText = "🛡️ OVERCUT OPTION";
            PittingAnalysisDetail = $"Pit loss {pitLoss:0} s — "
                + $"at {trackContext?.PitLaneDelta ?? 25f:0} s pit lane, keeping race pace then pitting "
                + $"gains ~{Math.Max(0f, overcutReturn):0.0} s by overtaking on track while rival pits. Stay out if you can match his pace.";
        }
    }

    // --- Simulation for visualizations ---

    /// <summary>
    /// Generates per-lap simulation data (lap times with degradation penalty) for the chart.
    /// </summary>
    private void SimulateRace(StrategyPlan plan)
    {
        TrackInfo? track = GameDataCatalog.FindTrack(SelectedGame, SelectedTrack);
        // Without a catalog track or with no laps, the chart data is cleared rather than left from
        // an earlier plan.
        if (track is null || plan.TotalLaps <= 0)
        {
            SimTotalLaps = 0;
            SimLapTimes = Array.Empty<float>();
            SimDegPenalty = Array.Empty<float>();
            return;
        }

        // A failed parse leaves 0, which the next check turns into the 105-second fallback.
        _ = float.TryParse(LapTimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out float lapTime);
        if (lapTime <= 0f)
        {
            lapTime = 105f;
        }

        TyreSetCondition condition = TyreSetCondition.Parse(SelectedTyreSet);
        int totalLaps = plan.TotalLaps;
        SimTotalLaps = totalLaps;

        float[] lapTimes = new float[totalLaps];
        float[] degPenalty = new float[totalLaps];

        int stintIndex = 0;
        int lapInStint = 0;
        float deg = 0f;

        // Each lap is assigned to a stint by counting laps within the current stint. With stints
        // of 10 and 12 laps, lap index 10 gives lapInStint 11, which exceeds 10, so the loop moves
        // to stint 2 and restarts at 1. The last stint never advances, so any laps beyond its
        // count keep adding to it.
        for (int lap = 0; lap < totalLaps; lap++)
        {
            // If the plan has no stints, this never runs and both arrays stay all zero.
            if (stintIndex < plan.Stints.Count)
            {
                lapInStint++;

                if (lapInStint > plan.Stints[stintIndex].Laps && stintIndex < plan.Stints.Count - 1)
                {
                    stintIndex++;
                    lapInStint = 1;
                    // The degradation rate is recomputed per stint from that stint's length,
                    // clamped to at least 1 lap.
                    deg = StrategyCalculator.DegradationPerLap(track, condition,
                        Math.Max(1, plan.Stints[stintIndex].Laps));
                }
                else if (lap == 0)
                {
                    deg = StrategyCalculator.DegradationPerLap(track, condition,
                        Math.Max(1, plan.Stints[stintIndex].Laps));
                }

                // Fuel gets lighter each lap → slightly faster
                float stintStartFuel = plan.Stints[stintIndex].FuelLiters;
                float fuelLeft = stintStartFuel - (lapInStint * plan.FuelPerLap);
                // The penalty is given per 100 units of fuel and fuel left is clamped at 0. With a
                // penalty of 3.0, 60 L at stint start, 2.5 L/lap and lapInStint 4, fuel left is 50
                // and the penalty is 1.5 s.
                float weightPenalty = track.FuelWeightPenalty * Math.Max(0f, fuelLeft) / 100f;

                // Degradation grows linearly within a stint and drops back after each stop because
                // lapInStint restarts at 1.
                float lapPenalty = deg * lapInStint;
                float actual = lapTime + weightPenalty + lapPenalty;
                lapTimes[lap] = actual;
                degPenalty[lap] = lapPenalty;
            }
        }

        SimLapTimes = lapTimes;
        SimDegPenalty = degPenalty;
    }

    public static string FormatMinutes(double seconds)
    {
        // Non-positive durations show "—". Hours are counted in full, so a 25 h race shows as
        // 25:00:00. 5400 s shows as "1:30:00".
        if (seconds <= 0)
        {
            return "—";
        }
        var t = TimeSpan.FromSeconds(seconds);
        // The \: escapes a literal colon in the custom TimeSpan format, and minutes and seconds
        // always use two digits, so 65 s gives "0:01:05".
        return (int)t.TotalHours + t.ToString(@"\:mm\:ss");
    }

    private void ApplySettingsIfPersisting()
    {
        if (!Persist)
        {
            return;
        }

        RaceSetupSettings saved = Settings.RaceSetup;
        Loading = true;
        try
        {
            // A saved game that is not in Games is ignored and the game already chosen is kept.
            // All other values are copied as stored.
            _SelectedGame = Games.Contains(saved.Game) ? saved.Game : _SelectedGame;
            // Backing fields are written directly so that setter side effects such as
            // RefreshCatalog and Apply do not run while loading; each change is then raised by
            // hand below.
            _SelectedCondition = saved.Condition;
            _SelectedTyreSet = saved.TyreSet;
            _IsTimeRace = saved.IsTimeRace;
            _RaceLapsText = saved.RaceLaps;
            _RaceTimeText = saved.RaceMinutes;
            _LapTimeText = saved.LapTime;
            _FuelPerLapText = saved.FuelPerLap;
            _TankCapacityText = saved.TankCapacity;
            _SelectedStintStrategy = saved.StintStrategy;
            _FuelOverrideText = saved.FuelOverride;
            _TankCapacityOverrideText = saved.TankOverride;
            _BopBallastText = saved.BopBallast;
            // Car and track are not selected here, because the lists are not yet filled for the
            // chosen game.
            PersistedCar = saved.Car;
            PersistedTrack = saved.Track;

            Raise(nameof(SelectedCondition));
            Raise(nameof(SelectedTyreSet));
            Raise(nameof(IsTimeRace));
            Raise(nameof(IsLapRace));
            Raise(nameof(RaceLapsText));
            Raise(nameof(RaceTimeText));
            Raise(nameof(LapTimeText));
            Raise(nameof(FuelPerLapText));
            Raise(nameof(TankCapacityText));
            Raise(nameof(SelectedStintStrategy));
            Raise(nameof(FuelOverrideText));
            Raise(nameof(TankCapacityOverrideText));
            Raise(nameof(BopBallastText));
        }
        finally
        {
            Loading = false;
        }
    }

    private void SaveSetup()
    {
        if (!Persist)
        {
            return;
        }

        // Replaces the whole saved section with the current values. This runs from Apply, so every
        // calculation and every stint-strategy change is saved.
        Settings.RaceSetup = new RaceSetupSettings
        {
            Game = SelectedGame,
            Car = SelectedCar,
            Track = SelectedTrack,
            Condition = SelectedCondition,
            TyreSet = SelectedTyreSet,
            IsTimeRace = IsTimeRace,
            RaceLaps = RaceLapsText,
            RaceMinutes = RaceTimeText,
            LapTime = LapTimeText,
            FuelPerLap = FuelPerLapText,
            TankCapacity = TankCapacityText,
            StintStrategy = SelectedStintStrategy,
            FuelOverride = FuelOverrideText,
            TankOverride = TankCapacityOverrideText,
            BopBallast = BopBallastText,
        };
        // Requests a save through the debouncer instead of writing settings directly.
        SettingsSaveDebouncer.RequestSave();
    }

    private void OnTelemetry(TelemetrySnapshot snapshot)
    {
        // Empty ids and the lookup key are ignored, as is a game already queued. Once the user has
        // chosen a game, telemetry never changes it.
        if (GameChosenByUser
            || snapshot.GameId == string.Empty
            || snapshot.GameId == StrategyCondition.LookupKey
            || snapshot.GameId == AutoSelectedGameId)
        {
            return;
        }

        // Recorded before the dispatcher call, so the same id is skipped on later snapshots even
        // if there is no current Application and nothing is queued.
        AutoSelectedGameId = snapshot.GameId;
        // The switch runs later on the WPF dispatcher, not inside the event call. The flag set
        // around it keeps the SelectedGame setter from marking this change as a user choice.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            SuppressGameAutoSelect = true;
            try
            {
                SelectedGame = snapshot.GameId;
            }
            finally
            {
                SuppressGameAutoSelect = false;
            }
        });
    }
}

/// <summary>One row of the generated stint plan.</summary>
public sealed record StintPlanRow(
    int StintNumber,
    int Laps,
    string FuelLiters,
    string AvgLapTime,
    string Compound,
    string FirstCompound,
    string TyrePenalty);
