/*
 * Holds the live state for a race strategy engine, and small helpers around it. ApplyTest reads a
 * semicolon-separated key/value spec and pushes the parsed values into the brain settings, the
 * brain plan's locks, a placeholder plan, a race-rules override and a driver rotation.
 * ParseDriverRotation builds that rotation from text. StatusLine and LapTime turn engine state
 * into display lines. CautionSpeedRatio and SelectedStops derive values from the pit, plan and
 * caution-pace state. Strategist text and its lap are read and reset together under the _sync
 * lock, so callers never see one updated without the other.
 */
using System.Linq;
using alz;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;
using MinotraBrain = Minotra.Domain.Strategy.Brain;

namespace Minotra.Desktop.Services;

public sealed partial class LiveStrategyEngine : IDisposable
{
    public const int OverrideHoldSeconds = 60;
    private const int MMFProduce=5000, BrainBeat=100;
    private readonly AppTelemetryHub     _hub;
    private readonly CallSpeaker         _speaker;
    private readonly CallLogWriter       _log;
    private readonly CalibrationStore    _memory;

    /// <summary>
    /// Cleared to null and 0 by ResetStrategist, together with the strategist text.
    /// </summary>
    private int? _advisedLap;
    private int  _stopsAtAdvice;
    private StrategyPlan? _plan;
    /// <summary>
    /// Feeds SelectedStops: in Standard mode the stops still needed are this target minus stops
    /// already made.
    /// </summary>
    private int?  _pitStopsRequired;
    private int?  _declinedReplanStops;
    private string? _lastAdvisoryKey;
    private int?  _penaltyLap;
    private RaceOddsResult _raceOdds;
    private DriverRotation? _driverRotation;
    private float? _wearAtPitEntry;
    private double _maxTimeLeftS;
    private float _damageAtPitEntry;
    private bool  _repairedAtStop;
    internal const double OddsHorizonLaps = 20d;
    internal const float  MaxPitLossS     = 250f;
    internal const float  MinStintSeconds = 60f;
    private bool  _savingToFlag;
    public const float CautionChancePerLap = 0.005f;
    public const float ReplanMinWinShare   = 0.55f;
    /// <summary>
    /// Set by ApplyTest only when a race-laps or race-minutes value parses; it replaces just the
    /// given field and keeps the other from the incoming rules.
    /// </summary>
    private Func<RaceRules, RaceRules>? _testRaceRules;
    private int _projectedPosition;
    private SimulationResult _lastSimulation;
    private System.DateTime? _remoteCallUntil;
    private string? _remoteCallKind;
    private string? _remoteCallMessage;
    private int   _lastPitStopSec;
    private bool  _isRace;
    private const float AmberStart = 3.5f;
    private const float AmberHalf  = 40f;
    private PlayerSection? _player;

    private DateTime _sessionStart;
    private int   _completedLaps;
    private int   _lapBase;
    private bool  _fullCourseYellow;
    private bool  _offTrackThisLap;
    private bool  _offTrackCarriesOver;
    private bool  _lastLapOffTrack;
    private PitVisit?  _lastPitVisit;
    private int?  _tyreChangeMs;
    private float _fuelPerLap;
    private int   _snapshotLap;
    private (int, int, string)? _pendingCall;
    private (int, int, int)? _snapshotKey;
    private int   _snapshotStops;
    private bool  _snapshotArmed;
    private int   _inLapMs;
    private int?  _pitExitLap;
    private RaceRules _scoredRules;
    private int?  _scoredSelectedStops;
    private SimulationResult _brainSimulation;
    private int _cleanLaps;
    private bool _inPitLaneLastFrame;
    private int? _lastRainLap;
    private float _peakAmberS;
    private Talredex.Telemetry.Snapshot.TelemetrySnapshot? _lastSnap;
    private bool _disposed;
    private long _lastStateTicks;
    private System.Action<BrainSettings, CautionPolicy>? _saveBrainSettings;
    private CalibrationProfile _calibrationProfile;
    private bool _calibrationDirty;
    private float _sessionBestLapS;
    private const int   PaceMinLaps = 5;
    private const int BrainCallsPerMinute = 4;
    private bool _formationCalled;
    private bool _lightsCalled;
    private bool _greenCalled;
    private bool _lastLapCalled;
    private bool _crossedUnderChequered;
    private int  _gridPosition;
    private System.DateTime? _debriefAt;
    private bool _pitEntrySeen;
    private bool  _speedingCalled;
    private const float FuelWarnPercent = 85f;
    private bool _voiceReleased;
    private System.DateTime? _movingSince;
    private int    _stintBase;
    internal const int MinRotationStints = 2;
    private const long RebuildIntervalMs = 5_000;
    private (int,int,float,float,float) _brainFp;
    private long _lastBrainRebuildTicks;
    private Dictionary<string, RaceRules>? _rulesByGame;
    private System.Action? _saveRules;
    private bool _byClass;
    private int   _stopsNeeded;
    private float _peakWetness;
    internal const float  MinPaceDeltaS      = 1f;
    internal const float  HalfLapWeight      = 0.5f;
    internal const double DegradationMinLaps = 6d;
    internal const float  MaxPitLaneS        = 120f;
    private string? _rotationMismatch;
    private IReadOnlyList<string>? _autoAdoptedLineup;
    private (int, string, int)? _pendingSwap;
    private float _worstDamageFrac;
    private string? _pitNowReason;
    internal const int RecentLapWindow = 10;
    private float _snapshotWear;
    private float _liveWearPerLap;
    private bool  _hasDriven;
    public const double PitTalkPart2After = 12d;
    private bool  _ownIncident;
    private bool  _forcedPitUntrusted;
    private float _pitFuelStart;
    private float _pitFuelAdded;
    private bool _sessionClockSeen;
    private bool _sessionEndCalled;
    private bool _sessionLastLapCalled;
    private const float MaxFuelPercent = 110f;
    private CoachAdvice? _coachAdvice;
    private float _lastCoachSuppression;
    private int   _coachStrikes;
    private bool _coachIntroduced;
    private int   _lastProgressCleanLaps;
    private const float WearDeltaThreshold = 0.3f;
    private bool _attackArmed;
    private bool _defendArmed;

    public Minotra.Domain.Strategy.DegradationFit DegradationFit => _tyreModel.Fit();

    public StrategyEngineState State { get => _state; private set => _state = value; }

    public StrategyInputs Inputs { get; private set; }

    public EngineerWriter? StrategistWriter {get;set;}
    /// <summary>
    /// Takes the lock so the text and its lap always come from the same update.
    /// </summary>
    private (string,int) StrategistTextAndLap()
    {lock(_sync) return (_strategistText, _strategistLap);}
    /// <summary>
    /// Under one lock, sets the request lap and strategist lap back to -1, resets the texts, and
    /// drops the advised lap and its stop count, so no reader sees a half-cleared state.
    /// </summary>
    private void ResetStrategist()
    {lock(_sync){_lastStrategistRequestLap=-1;_adviceNote=alz.asu.I();_strategistText=alz.asu.I();_strategistLap=-1;
     _lastCallMessage=alz.asu.I();_advisedLap=null;_stopsAtAdvice=0;_lastStrategistLine=alz.asu.I();}}
    /// <summary>
    /// True only while the local clock is before _incidentHoldUntil.
    /// </summary>
    private bool OwnIncident=>DateTime.Now<_incidentHoldUntil;
    public void ApplyTest(string spec)
    {
        // Parts are split on ';', trimmed and empty ones dropped; each part must split into
        // exactly two pieces or it is ignored. Keys are case-insensitive, and a repeated key makes
        // ToDictionary throw an ArgumentException.
        var kv = spec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split(alz.asu.Ft())).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
        // Mode is parsed case-insensitively and set on both BrainSettings and BrainPlan; a value
        // that does not parse leaves both unchanged.
        if (kv.TryGetValue(alz.asu.mk(), out var mode) && Enum.TryParse<BrainMode>(mode, true, out var parsedMode)) { BrainSettings = BrainSettings with { Mode = parsedMode }; BrainPlan.SetMode(parsedMode); }
        // Only the one matching value (compared case-insensitively) selects Deviation; any other
        // value present selects Automatic.
        if (kv.TryGetValue(alz.asu.mL(), out var replan)) BrainSettings = BrainSettings with { Replan = replan.Equals(alz.asu.ml(), StringComparison.OrdinalIgnoreCase) ? ReplanPolicy.Deviation : ReplanPolicy.Automatic };
        // Starts from the current locks, so each key changes only its own field; SetLocks runs
        // even when no lock key was given, re-applying the same locks.
        var locks = BrainPlan.Locks;
        if (kv.TryGetValue(alz.asu.mM(), out var bl) && int.TryParse(bl, out var iBl)) locks = locks with {BoxLap=iBl};
        if (kv.TryGetValue(alz.asu.mm(), out var st) && int.TryParse(st, out var iSt)) locks = locks with {Stops=iSt};
        if (kv.TryGetValue(alz.asu.mN(), out var fs)) locks = locks with {FuelSave=fs.Equals(alz.asu.mn(), StringComparison.OrdinalIgnoreCase)};
        if (kv.TryGetValue(alz.asu.mO(), out var pace) && Enum.TryParse<PaceMode>(pace, true, out var paceMode)) locks = locks with {Pace=paceMode};
        if (kv.TryGetValue(alz.asu.mo(), out var cp) && Enum.TryParse<CautionPolicy>(cp, true, out var cautionPolicy)) locks = locks with {Caution=cautionPolicy};
        BrainPlan.SetLocks(locks);
        // Builds a plan that carries only the parsed stop count and a label; every time and fuel
        // figure is zero and it has no stints.
        if (kv.TryGetValue(alz.asu.mP(), out var planned) && int.TryParse(planned, out var stops)) SetPlan(new StrategyPlan(0f,0f,stops,0,0f,0f,0f,0f,Array.Empty<StintPlan>(),alz.asu.mp()+stops+alz.asu.mQ()));
        // Null when the key is absent or its value is not an integer, which leaves the rule's own
        // value in place.
        int? raceLaps=kv.TryGetValue(alz.asu.mq(),out var rl)&&int.TryParse(rl,out var parsedRaceLaps)?parsedRaceLaps:null;
        int? raceMin=kv.TryGetValue(alz.asu.mR(),out var rm)&&int.TryParse(rm,out var parsedRaceMin)?parsedRaceMin:null;
        if (raceLaps is not null || raceMin is not null) _testRaceRules=rules=>rules with {RaceLaps=raceLaps??rules.RaceLaps,RaceMin=raceMin??rules.RaceMin};
        // Applied only when parsing yields a valid rotation; otherwise any existing rotation
        // stays.
        if (kv.TryGetValue(alz.asu.mr(), out var rot) && ParseDriverRotation(rot) is { } driverRotation) SetDriverRotation(driverRotation);

        Telemetry.Core.AppLog.Info(alz.asu.mS() + spec);
    }
    /// <summary>Test dev: parses "A:21-33,B:33-40" into an explicit rotation.</summary>
    internal static DriverRotation? ParseDriverRotation(string raw)
    {
        // Each comma-separated part is "driver:start-end". Parts that fail any check are skipped
        // without error.
        var planned = new List<PlannedStint>();
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The last colon and last dash are used. A part needs a non-empty name before the
            // colon and at least one character between the colon and the dash. For "A:21-33",
            // colon=1 and dash=4, which gives start 21 and end 33.
            var colon = part.LastIndexOf(':'); var dash = part.LastIndexOf('-');
            if (colon < 1 || dash <= colon + 1) continue;
            var driver = part[..colon].Trim();
            // Both bounds must parse as doubles, end must exceed start, and start must not be
            // negative.
            if (!(double.TryParse(part[(colon + 1)..dash].Trim(), out var start)
                  && double.TryParse(part[(dash + 1)..].Trim(), out var end)
                  && driver.Length > 0 && end > start && start >= 0)) continue;
            // Stint numbers are 1-based and follow accepted parts only, so skipped parts leave no
            // gaps.
            planned.Add(new PlannedStint(planned.Count + 1, driver, start, end));
        }
        // Needs at least two stints and two distinct drivers ignoring case, so "A:0-10,a:10-20"
        // returns null.
        if (planned.Count < 2 || planned.Select(stint => stint.Driver).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2) return null;
        // Sums StintLaps per driver, case-insensitively, so a driver with several stints gets one
        // total.
        var totals = planned.GroupBy(stint => stint.Driver, StringComparer.OrdinalIgnoreCase)
            .Select(group => new DriverTotal(group.Key, group.Sum(stint => stint.StintLaps))).ToList();
        return new DriverRotation(planned, totals, Array.Empty<string>());
    }
    /// <summary>Swaps in an explicit driver rotation.</summary>
    public void SetDriverRotation(DriverRotation rotation) => _driverRotation = rotation;
    /// <summary>
    /// Returns a ratio only when a lap-time estimate, the track length and an average caution speed
    /// are all available; a null estimate from CautionPit is passed through as null.
    /// </summary>
    private float? CautionSpeedRatio(TelemetrySnapshot snap, PlayerSection me)
    {
        var carLaps = LapTimeEstimateS(me);
        // Gives null unless a lap time, the track length and an average speed are all
        // known.
        if (carLaps > 0f && snap.Session.TrackLengthM > 0f && (_cautionPace.AverageKmh is { } avgKmh))
        {
            var estimate = CautionPit.Estimate(PitLossSeconds(), carLaps, snap.Session.TrackLengthM, avgKmh);
            return estimate is null ? null : (float)estimate.SpeedRatio;
        }
        return null;
    }
    // Explicit brain lock, else the stops still required in Standard mode; null = unknown.
    private System.Nullable<int> SelectedStops => BrainPlan.EffectiveLocks.Stops ?? ((BrainPlan.Mode==BrainMode.Standard&&_pitStopsRequired is {} target)?(int?)Math.Max(0,target-_pit.StopsMade):null);
    /// <summary>
    /// Always starts with the car name and completed laps. One car-name value selects the position,
    /// gaps, laps-left and pit lines; any other name gets position, best and last lap and time
    /// left. Lines are joined with the same separator ApplyTest uses inside key/value pairs.
    /// </summary>
    internal static string StatusLine(string carName, PlayerSection me, StrategyEngineState eng)
    {
        var lines = new List<string> { carName, alz.asu.ms() + eng.CompletedLaps };
        if (carName == alz.asu.ac())
        {
            lines.Add(alz.asu.mT() + eng.Position + alz.asu.mt() + eng.TotalDrivers);
            // Gaps are added only when positive, so zero or missing gaps print nothing.
            if (me.GapAhead > 0f)  lines.Add(alz.asu.mU() + me.GapAhead.ToString(alz.asu.Ho())  + alz.asu.mu());
            if (me.GapBehind > 0f) lines.Add(alz.asu.mV() + me.GapBehind.ToString(alz.asu.Ho()) + alz.asu.mu());
            if (eng.RaceLapsLeftText.Length > 0) lines.Add(eng.RaceLapsLeftText);
            if (eng.PitStatusText.Length > 0) lines.Add(eng.PitStatusText);
        }
        else
        {
            lines.Add(alz.asu.mv() + eng.Position + alz.asu.mt() + eng.TotalDrivers + alz.asu.mW());
            if (me.BestLapTimeMs > 0) lines.Add(alz.asu.mw() + LapTime(me.BestLapTimeMs));
            if (me.LastLapTimeMs > 0) lines.Add(alz.asu.mX() + LapTime(me.LastLapTimeMs));
            // Time left is divided by 60 before formatting; 754 becomes about 12.57.
            if (me.SessionTimeLeft > 0f) lines.Add((me.SessionTimeLeft/60f).ToString(alz.asu.BZ()) + alz.asu.mx());
        }
        // Shown for either kind of car, and only when at least one lap of fuel is left.
        if (eng.LapsOfFuelLeft > 0) lines.Add(alz.asu.mY() + eng.LapsOfFuelLeft + alz.asu.my());
        return string.Join(alz.asu.Ft(), lines);
    }
    /// <summary>
    /// Integer arithmetic splits the milliseconds: 83456 gives 1 minute, 23 seconds and 456
    /// milliseconds, each formatted separately.
    /// </summary>
    private static string LapTime(int ms) => (ms / 60000) + alz.asu.Cw() + (ms % 60000 / 1_000).ToString(alz.asu.mZ()) + alz.asu.Cx() + (ms % 1_000).ToString(alz.asu.mz());
    /// <summary>
    /// Readable by callers but changed only inside the engine.
    /// </summary>
    public int OffLapsExcluded { get; private set; }
    public event System.Action? Changed;
    public event System.Action? StateUpdated;
}
