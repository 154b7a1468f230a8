/*
 * Holds the engine's per-session state and the entry points that change its plan. The constructor
 * hooks the hub's snapshot and session events to Update and OnSessionChanged. The forced-stop,
 * brain-settings and lock setters save settings through the SaveBrainSettings callback and then
 * call RescoreBrain. RescoreBrain clears the scoring throttles and, once a snapshot has arrived,
 * runs Update on it at once, so a setting change is scored without waiting for the next frame.
 * Accepting or declining a replan keeps the stop count parsed from the pending call's reason, and
 * OnSessionChanged returns the trackers and fields to their starting values before publishing a
 * disconnected state.
 */
using Minotra.Domain;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Telemetry.Core;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>Subscribes to telemetry, computes the live strategy and maintains the race's end conditions.</summary>
public sealed partial class LiveStrategyEngine : IDisposable
{
    private readonly LapCount _lapCount = new();
    private readonly TyreDegradationModel _tyreModel = new();
    private readonly OpponentStrategyTracker _opponentTracker = new();
    private readonly PitDeltaMeter _pitDeltaMeter = new();
    private readonly FuelRateTracker _fuelRate = new();
    private readonly PitLossModel _pitLoss = new();
    /// <summary>
    /// Starts at DefaultLapSeconds, which is 2, and OnSessionChanged puts back the same value.
    /// </summary>
    private float _fuelReserve = DefaultLapSeconds;
    private const float DefaultLapSeconds = 2f;
    private readonly SpeechGate _speechGate = new();
    private int _lastStrategistRequestLap = -1;
    private string _adviceNote = "";

    private readonly object _sync = new();
    private string _strategistText = "";
    private int _strategistLap = -1;
    private string _lastCallMessage = "";
    private string _lastStrategistLine = "";

    private int _lastAdvisoryLap = -99;
    private string _lastReplanKey = "";
    private string _lastOverrideReason = "";
    private string _lastPaceKey = "";
    private readonly TrackTempTrend _trackTempTrend = new();

    private readonly DriverTimeTracker _driverTime = new();

    private readonly TyreSetTracker _tyreSets = new();
    private readonly WheelOffDetector _wheelOffs = new();
    /// <summary>
    /// DateTime.MinValue is earlier than any real clock reading, so a hold-until time left at this
    /// value has already passed.
    /// </summary>
    private DateTime _incidentHoldUntil = DateTime.MinValue;
    private DateTime _blueFlagHoldUntil = DateTime.MinValue;
    private readonly CautionPaceTracker _cautionPace = new();
    private string _planGame = "", _planCar = "", _planTrack = "", _planCondition = "";
    private string _announcedKey = "", _previousAnnouncedKey = "";
    private DateTime _lastAnnounceTime = DateTime.MinValue;
    private DamageReading _damage = DamageReading.NotReported;
    private double _lastHardCorneringS = -1;
    private readonly RaceRoomDamageFilter _raceRoomDamage = new();
    /// <summary>
    /// Four values, each NaN at start.
    /// </summary>
    private float[] _wheelValues = { float.NaN, float.NaN, float.NaN, float.NaN };
    private string _sessionPhase = "";
    private int _lastDamageLap = -1, _lastWearLap = -1, _lastTempLap = -1;
    private bool _firstDamageRead = true;

    private bool _firstWearRead = true;
    private string _lastYellowCallout = "";
    private DateTime _lastYellowCallTime = DateTime.MinValue;
    private int _lastYellowBucket = -1;
    private DateTime _lastYellowBucketCall = DateTime.MinValue;
    private readonly Dictionary<int, DateTime> _yellowSectorCallTimes = new();
    private readonly PitStopTracker _pit = new();
    private readonly CarConditionMonitor _carCondition = new();
    private DateTime _offTrackWarningUntil = DateTime.MinValue;
    /// <summary>
    /// True at start and set true again by OnSessionChanged.
    /// </summary>
    private bool _pitLap = true;

    private int _lapsRemaining = -1;
    private DateTime _lastFuelWarning = DateTime.MinValue, _lastEnergyWarning = DateTime.MinValue;
    private readonly List<float> _lapTimes = new();
    private (int, int, int) _lastPitWindow = (-1, -1, -1);
    /// <summary>
    /// int.MinValue is the sentinel for nothing scored yet; SetPlan, RescoreBrain and
    /// OnSessionChanged all set it back to this value, which defeats the lap throttle on the next
    /// Update.
    /// </summary>
    private int _stintNumber = 1, _scoredLapsLeft = int.MinValue;
    /// <summary>
    /// NaN in these scored inputs, and -1 for the stops made, mark values not yet taken from a
    /// scoring pass.
    /// </summary>
    private float _scoredPace = float.NaN, _scoredFuelPerLap = float.NaN, _scoredTankCapacity = float.NaN, _scoredStopLoss = float.NaN;
    private float _scoredFalloff = float.NaN, _scoredDamagePenalty = float.NaN, _scoredFuel = float.NaN;
    private int _scoredStopsMade = -1;
    /// <summary>
    /// Starts as an empty array rather than null, and OnSessionChanged resets it the same way, so
    /// readers can enumerate it without a null check.
    /// </summary>
    private IReadOnlyList<RemoteCandidateRow> _remoteCandidates = Array.Empty<RemoteCandidateRow>();
    private float _stintStartFuel = float.NaN;
    private DateTime _lastOpponentUpdate = DateTime.MinValue, _lastRecompute = DateTime.MinValue;
    private int _lastPublishedLap = -1;
    private StrategyEngineState _state = StrategyEngineState.Disconnected;
    private BrainSettings _brainSettings = BrainSettings.Default;
    private string _calibrationKey = "";
    private readonly List<float> _calibrationSamples = new();
    private int _lastCalibrationLap = -1;
    private readonly List<int> _summaryLapTimesMs = new();
    private int _lastSummaryLap = -1;
    private string _lastStartPhase = "";
    /// <summary>
    /// True both at start and after a session reset.
    /// </summary>
    private bool _finishCalled = true;
    private int _chequeredLap = -1, _lastLapCallLap = -1;
    private DateTime _lastBriefAt = DateTime.MinValue;
    private int _lastRainIn10 = -1, _lastRainIn30 = -1;
    private DateTime _forecastChangeSeenAt = DateTime.MinValue;
    private RaceRules _raceRules = RaceRules.Default;
    private readonly PlanState _planState = new();
    private readonly BrainShadow _brainShadow = new();
    private string _rulesGame = "";
    private readonly EnergyTracker _energy = new();
    private readonly TyreWearReading _tyreWear = new();
    /// <summary>
    /// The standing call begins as the all-good callout text.
    /// </summary>
    private string _standingCall = Minotra.Desktop.Localisation.Strings.Callout.AllGood;
    private int _lastSpotterSide = -1;
    private string _lastRotationKey = "";
    private string _seatedDriver = "";
    private readonly IncidentDetector _incidentDetector = new();
    private readonly List<(Incident Incident, string Speech)> _incidents = new();
    private readonly SideBySideSpotter _radar = new();
    private float _lastPosX = float.NaN, _lastPosZ = float.NaN;
    private long _lastSpotterWarm = -60000;
    private float _lastTrackPosition = -1f;
    private int _lastSessionCallLap = -1;
    private float _fuelAtLapStart = -1f, _fuelAtStintStart = -1f, _fuelAtPitEntry = -1f;
    private readonly Dictionary<long, DateTime> _rivalCallTimes = new();
    private DateTime _lastRivalCall = DateTime.MinValue;
    private string _lastFlag = "";
    private readonly OpponentSpeeds _opponentSpeeds = new();
    private DateTime _hotTyresSince = DateTime.MinValue, _lastHotTyresCall = DateTime.MinValue;
    private readonly DamageCallCollector _damageCalls = new();
    private readonly LapDelta _lapDelta = new();
    private readonly LapCoach _lapCoach = new();
    private string _coachKey = "";
    private int _splitLap = -1, _lastSplit = -1, _lastSplitCallLap = -1;
    private DateTime _lastAttackCall = DateTime.MinValue, _lastDefendCall = DateTime.MinValue;
    private float _carBehindAlertSeconds = DefaultLapSeconds;
    private int _lastLiveCoachLap = -1;
    private float _lastSpokenDelta = float.NaN;
    private DateTime _lastPaceCall = DateTime.MinValue;
    private float _lastGapAhead = -1, _lastGapBehind = -1, _lastTimeLeft = -1;
    private int _lastLapsToGoMark = -1;
    private DateTime _lastFasterClassCall = DateTime.MinValue;
    private readonly Dictionary<int, bool> _carInPit = new();
    private readonly Dictionary<int, DateTime> _carPitCallTimes = new();
    private readonly RaceIncidentWatch _incidentWatch = new();
    private DateTime _lastIncidentWatchCall = DateTime.MinValue;

    /// <summary>
    /// Only the hub is required; with no calibration store given, one is created under
    /// AppPaths.Root, while a missing speaker or call log stays null and the code that uses them
    /// checks for null first.
    /// </summary>
    public LiveStrategyEngine(AppTelemetryHub hub, CallSpeaker? speaker = null, CallLogWriter? callLog = null, CalibrationStore? calibration = null)
    {
        _hub = hub;
        _speaker = speaker;
        _log = callLog;
        _memory = calibration ?? new CalibrationStore(AppPaths.Root);
        // From here on, every published snapshot and every session change reach this engine
        // through these two handlers.
        hub.SnapshotPublished += Update;
        hub.SessionChanged += OnSessionChanged;
    }

    /// <summary>Installs the strategy plan.</summary>
    public void SetPlan(StrategyPlan? plan)
    {
        // The same instance is ignored, so setting the plan again keeps the scoring throttle as it
        // is; a different instance, null included, is taken.
        if (ReferenceEquals(_plan, plan)) return;
        _plan = plan;
        // Resets only the lap sentinel, so the new plan is scored on the next snapshot rather than
        // at once.
        _scoredLapsLeft = int.MinValue;
    }

    /// <summary>Records the session identity.</summary>
    public void SetPlanContext(string game, string car, string track, string condition)
    {
        // Only records the four strings; nothing is rescored or saved.
        _planGame = game; _planCar = car; _planTrack = track; _planCondition = condition;
    }

    /// <summary>Forces a stop count, or clears the lock.</summary>
    public void SetForcedStops(int? stops)
    {
        // The with-expression replaces the stop lock and keeps every other lock as it was.
        BrainPlan.SetLocks(BrainPlan.Locks with { Stops = stops });
        // A forced count switches the brain to SetPlan mode; clearing it returns to Auto only when
        // no other lock remains, otherwise the mode stays as it is.
        if (stops.HasValue) BrainPlan.SetMode(BrainMode.SetPlan);
        else if (!BrainPlan.Locks.Any) BrainPlan.SetMode(BrainMode.Auto);
        // Saving comes before the rescore, and PersistBrainSettings folds the mode just set into
        // the saved settings.
        PersistBrainSettings();
        RescoreBrain();
    }

    public BrainSettings BrainSettings
    {
        get => _brainSettings;
        // Private setter: outside code changes settings through SetBrainSettings or
        // LoadBrainSettings.
        private set => _brainSettings = value;
    }

    /// <summary>Persists the pilot's brain settings.</summary>
    public Action<BrainSettings, CautionPolicy>? SaveBrainSettings
    {
        get => _saveBrainSettings;
        set => _saveBrainSettings = value;
    }

    /// <summary>Loads saved brain settings into the engine straight to the fields, with no persist round-trip.</summary>
    public void LoadBrainSettings(BrainSettings settings, CautionPolicy caution)
    {
        // Unlike SetBrainSettings, this neither calls SaveBrainSettings nor rescores, so loading
        // saved settings does not write them straight back.
        BrainSettings = settings;
        BrainPlan.SetMode(settings.Mode);
        // Only the caution policy is replaced; the other locks are kept.
        BrainPlan.SetLocks(BrainPlan.Locks with { Caution = caution });
    }

    public void SetBrainSettings(BrainSettings settings)
    {
        // Settings equal to the current ones return here, so applying the same settings twice
        // causes no save and no rescore.
        if (settings == BrainSettings) return;
        BrainSettings = settings;
        BrainPlan.SetMode(settings.Mode);
        PersistBrainSettings();
        RescoreBrain();
    }

    public void SetBrainLocks(PlanLocks locks)
    {
        BrainPlan.SetLocks(locks);
        PersistBrainSettings();
        RescoreBrain();
    }

    /// <summary>The pilot accepted the replan folded into <see cref="PlanState.PendingReplan"/>.</summary>
    public void AcceptReplan()
    {
        // The accepted call is used only when its reason carries a stop count; otherwise just the
        // rescore below runs.
        var call = BrainPlan.AcceptReplan();
        if (call is not null && ReplanStopCount(call.Reason) is { } n)
        {
            // The parsed count is stops still to make, so the required total adds the stops
            // already made: a replan of 1 after 2 stops gives 3 required.
            _pitStopsRequired = n + _pit.StopsMade;
            // Accepting a count clears any count kept from an earlier decline.
            _declinedReplanStops = null;
            LogCall(Strings.Log.BrainOptionNew, Strings.Log.BrainNewStops(n));
        }
        RescoreBrain();
    }

    public void DeclineReplan()
    {
        var call = BrainPlan.PendingReplan;
        // The pending call has to be read before DeclineReplan runs, so its count can be kept in
        // _declinedReplanStops.
        if (call is not null) _declinedReplanStops = ReplanStopCount(call.Reason);
        BrainPlan.DeclineReplan();
        RescoreBrain();
    }

    private static int? ReplanStopCount(string reason)
    {
        int n;
        // When the reason starts with the replan marker, the text from index 7 onward is parsed as
        // an integer; if that text is not a number, or the marker is absent, the result is null.
        return reason.StartsWith(Strings.Brain.ReplanMarker)
            && int.TryParse(reason.AsSpan(7), out n)
            ? n : null;
    }

    /// <summary>Writes an engine-side entry to the call log, against the current game and lap.</summary>
    private void LogCall(string kind, string message) => _log?.LogCall(State.GameId, State.CompletedLaps, kind, message);

    private void PersistBrainSettings()
    {
        // Copies the brain's current mode into the settings first, so a mode changed by
        // SetForcedStops is what gets saved.
        BrainSettings = BrainSettings with { Mode = BrainPlan.Mode };
        // With no callback set, nothing is saved, but the settings are still updated in memory.
        SaveBrainSettings?.Invoke(BrainSettings, BrainPlan.Locks.Caution);
    }

    /// <summary>Re-score the standing plan under the just-changed setting (mode, locks).</summary>
    private void RescoreBrain()
    {
        // Both sentinels defeat the lap and time throttles, so the next Update scores again. When
        // _lastSnap is set, that happens at once.
        _scoredLapsLeft = int.MinValue;
        _lastRecompute = DateTime.MinValue;
        if (_lastSnap != null) Update(_lastSnap);
    }

    /// <summary>The team engineer's live call — shown over the standing call and logged.
    /// Clears on its own 60 s after.</summary>
    public void SubmitRemoteCall(string kind, string message)
    {
        // The kind, message and expiry are all reset again by OnSessionChanged.
        _remoteCallKind = kind;
        _remoteCallMessage = message;
        // The hold runs from now by OverrideHoldSeconds, so a second call made before it ends
        // starts the hold over.
        _remoteCallUntil = DateTime.Now.AddSeconds(OverrideHoldSeconds);
        // Logged under the engineer source with lap 0, not against the current game and lap as
        // LogCall would record it.
        _log?.LogCall("engineer", 0, kind, message, "");
        // Clearing the recompute time lets the Update below run a full pass. Before any snapshot
        // has arrived, the call is written straight into State, with the team prefix and the
        // override flag set.
        _lastRecompute = DateTime.MinValue;
        if (_lastSnap != null) Update(_lastSnap);
        else
            State = State with
            {
                CallKind = "remote", CallMessage = "[TEAM] " + message,
                CallColor = "#6FB6FF", OverrideActive = true, OverrideMessage = message
            };
        // The call is announced in both branches, after State holds it.
        AnnounceCall(true);
    }

    internal void ProcessSnapshot(TelemetrySnapshot snapshot)
    {
        // Internal entry into the same path the SnapshotPublished event takes.
        Update(snapshot);
    }

    internal void ResetSession()
    {
        // Internal entry into the same reset the SessionChanged event triggers.
        OnSessionChanged();
    }

    private void OnSessionChanged()
    {
        // The steps below are independent resets. After them, the engine keeps nothing from the
        // old session apart from its settings, plan and plan context, which are left as they were.
        ResetStrategist();
        _calibrationProfile = null;
        _calibrationKey = "";
        _calibrationDirty = false;
        _calibrationSamples.Clear();
        _sessionBestLapS = 0f;
        _tyreModel.Reset();
        _opponentTracker.Reset();
        _pitDeltaMeter.Reset();
        _fuelRate.Reset();
        _pitLoss.Reset();
        _fuelReserve = DefaultLapSeconds;
        _lastPitStopSec = 0;
        _pit.Reset();
        _carCondition.Reset();
        _offTrackThisLap = _offTrackCarriesOver = _lastLapOffTrack = false;
        _incidentDetector.Reset();
        _incidents.Clear();
        _seatedDriver = "";
        _pendingSwap = null;
        RotationMismatch = null;
        AutoAdoptedLineup = null;
        _lastRotationKey = "";
        _pitLap = true;
        OffLapsExcluded = 0;
        // Set true, not false, as at construction.
        _finishCalled = true;
        _crossedUnderChequered = false;
        _formationCalled = _lightsCalled = _greenCalled = _lastLapCalled = false;
        _fuelAtStintStart = _fuelAtPitEntry = -1f;
        _lastTimeLeft = -1f;
        _lastLapsToGoMark = -1;
        _carInPit.Clear();
        _carPitCallTimes.Clear();
        _incidentWatch.Reset();
        _lastIncidentWatchCall = DateTime.MinValue;
        _voiceReleased = false;
        _movingSince = null;
        _lastBriefAt = DateTime.MinValue;
        _lastRainIn10 = _lastRainIn30 = -1;
        _forecastChangeSeenAt = DateTime.MinValue;
        // The speaker is told to hold calls until the car is driving again; with no speaker this
        // step is skipped.
        if (_speaker != null) _speaker.HoldUntilDriving = true;
        _damageCalls.Reset();
        _lapDelta.Reset();
        _lapCoach.Reset();
        _coachAdvice = null;
        _coachStrikes = 0;
        _coachKey = "";
        _coachIntroduced = false;
        _lastProgressCleanLaps = 0;
        _lastSessionCallLap = -1;
        _sessionClockSeen = _sessionEndCalled = _sessionLastLapCalled = false;
        _rivalCallTimes.Clear();
        _lastFlag = "";
        _opponentSpeeds.Reset();
        _debriefAt = null;
        // Clears the speaker window's race-over flag so calls can be made in the new session.
        if (_speaker != null) _speaker.Window.RaceOver = false;
        _energy.Reset();
        _tyreWear.Reset();
        _peakWetness = 0f;
        _stopsNeeded = 0;
        _byClass = false;
        _brainShadow.Reset();
        // Clears the brain's plan state. The brain settings held here are left untouched, and
        // nothing is saved.
        BrainPlan.Reset();
        _penaltyLap = null;
        _trackTempTrend.Reset();
        _projectedPosition = 0;
        _raceOdds = null;
        _driverTime.Reset();
        _tyreSets.Reset();
        _wearAtPitEntry = null;
        _maxTimeLeftS = 0;
        _wheelOffs.Reset();
        _savingToFlag = false;
        // Both the required stop count and any count kept from a declined replan are cleared
        // together.
        _pitStopsRequired = _declinedReplanStops = null;
        _lastAdvisoryKey = null;
        _lastAdvisoryLap = -99;
        _lastReplanKey = "";
        _lastSplit = _lastSplitCallLap = -1;
        _lastGapAhead = _lastGapBehind = -1f;
        _attackArmed = _defendArmed = false;
        _lastStartPhase = "";
        _gridPosition = 0;
        _chequeredLap = _lastLapCallLap = -1;
        _raceRoomDamage.Reset();
        _lastPitVisit = null;
        _tyreChangeMs = null;
        _snapshotLap = 0;
        _lapTimes.Clear();
        _pendingCall = null;
        _snapshotKey = null;
        _snapshotStops = 0;
        _snapshotArmed = false;
        _stintNumber = 1;
        _announcedKey = "";
        _previousAnnouncedKey = "";
        _remoteCandidates = Array.Empty<RemoteCandidateRow>();
        _brainSimulation = null;
        // The scoring and recompute throttles are both cleared, so the first snapshot of the new
        // session is scored at once.
        _scoredLapsLeft = int.MinValue;
        _lastRecompute = DateTime.MinValue;
        _stintStartFuel = float.NaN;
        _cleanLaps = 0;
        _inPitLaneLastFrame = false;
        _lastAnnounceTime = DateTime.MinValue;
        _remoteCallUntil = null;
        _remoteCallKind = null;
        _remoteCallMessage = null;
        _inLapMs = 0;
        _pitExitLap = null;
        _lastRainLap = null;
        // The frame watchers start over as well: the lap report takes a new baseline, and the
        // position, pit, radar, incident and penalty calls hold nothing from the old session.
        _lapReported = _lapPending = -1;
        _lastPosition = _prevPosition = _prevBest = 0;
        _trafficCalledLap = _lastSnapLap = -1;
        _urgentRepeats = 0;
        _lastPenalty = _worstTyreWorn = 0f;
        _prevGapAheadLap = _prevGapBehindLap = 0f;
        _wasInPitLane = _headingKnown = _ptPart1Fired = _ptPart2Fired = false;
        _lastPosX = float.NaN;
        _incidentNearby = null;
        _lastMinorIncidentAt = DateTime.MinValue;
        _radar.Reset();
        // The disconnected state is set before the listeners are told, so both StateUpdated and
        // Changed see the reset state.
        State = StrategyEngineState.Disconnected;
        RefreshOutputs();
        Changed?.Invoke();
    }

    /// <summary>Hands the current state to the listeners of <see cref="StateUpdated"/>.</summary>
    private void RefreshOutputs() => StateUpdated?.Invoke();
}
