/*
 * Turns each live telemetry frame into spoken engineer and spotter calls and daily JSONL logs.
 * SpeakPosition sets the session fields (_isRace, _sessionPhase, _player), passes the driving
 * gate, and then runs lap reports, pit talk, the radar and the other checks in a fixed order
 * before its own penalty, position, pit-exit and traffic calls. ObserveIncident feeds each frame
 * to the incident detector; when an incident closes, it logs the incident, announces it and may
 * add a repair offer. The methods share state through fields: UpdateRadar writes the heading that
 * NearestCar reads, ObserveIncident stores the worst damage that AdviseRepair reads, and ReportLap
 * and SpeakPosition both move the _prevPosition baseline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Minotra.Desktop.ViewModels;
using Minotra.Domain.Strategy;
using Telemetry.Core;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

public sealed partial class LiveStrategyEngine : IDisposable
{
    /* one JSON line per detected incident, with the place the spotter named */
    private static void WriteIncident(
        Talredex.Telemetry.Snapshot.TelemetrySnapshot t, Incident inc, string where,
        IReadOnlyList<string> corroboration)
    {
        // Any failure while serializing or writing is swallowed, so a logging problem never
        // reaches the per-frame incident path.
        try
        {
            // The property names of the anonymous object become the JSON keys; floats are cast to
            // double and rounded, and the damage map is copied into a double-valued dictionary.
            string json = System.Text.Json.JsonSerializer.Serialize(new
            {
                time       = DateTimeOffset.Now,
                game       = t.GameId, track = t.Session.TrackName,
                session    = t.Session.SessionType,
                lap        = inc.Lap,
                frac       = Math.Round((double)inc.LapFrac, 3),
                claimedWhere = where,
                impact     = inc.Impact.ToString(),
                spun       = inc.Spun,
                severity   = inc.Severity,
                speedBeforeKmh = Math.Round((double)inc.SpeedBeforeKmh),
                speedLowestKmh = Math.Round((double)inc.SpeedLowestKmh),
                speedLostKmh   = Math.Round((double)inc.SpeedLostKmh),
                peakLatG       = Math.Round((double)inc.PeakLateralG, 2),
                peakYawRate    = Math.Round((double)inc.PeakYawRate, 2),
                wentOff        = inc.WentOff,
                damage         = inc.Damage
                    .ToDictionary(kv => kv.Key, kv => (double)kv.Value),
                corroboration  = corroboration
            });
            // The file name carries the local date, so each day's incidents build up in one file,
            // one JSON object per line.
            string file = System.IO.Path.Combine(AppPaths.LogsDir,
                $"incidents-{DateTime.Now:yyyy-MM-dd}.jsonl");
            // Creating a directory that already exists does nothing, so this only matters for the
            // first write into a new logs folder.
            System.IO.Directory.CreateDirectory(AppPaths.LogsDir);
            System.IO.File.AppendAllText(file, json + Environment.NewLine);
        }
        catch { /* diagnostics only */ }
    }

    /// <summary>
    /// Describes the car that was nearest when the detector started collecting. Every path that
    /// ends an incident call clears it, so it never reaches a later call.
    /// </summary>
    private string? _incidentNearby;
    /// <summary>
    /// _lastMinorIncidentAt throttles no-damage calls; _incidentFollowUpAt is set to MinValue every
    /// time an incident closes.
    /// </summary>
    private DateTime _lastMinorIncidentAt, _incidentFollowUpAt;

    /* per-frame incident detection: feed the detector, then speak and log
       what it closes */
    private void ObserveIncident(TelemetrySnapshot t, PlayerSection p, float[] carDamage)
    {
        // Index 0 of the local velocity is taken as sideways and index 2 as forward. Below 25 km/h
        // the slip angle stays null. Example: lateral 5 and forward 5 give atan2 = 45°; driving
        // backwards makes forward negative, which gives more than 90°.
        float[] vel = p.LocalVelocity;
        float lateral = Math.Abs(vel[0]);
        float forward = vel[2];
        float? slipAngle = p.SpeedKmh >= 25f
            ? (float)(Math.Atan2(lateral, forward) * 180d / Math.PI)
            : null;
        // Lateral G falls back to 0 when the acceleration array is missing or empty.
        float latG = p.AccG == null || p.AccG.Length < 1 ? 0f : p.AccG[0];
        Dictionary<string, float> damage = DamageParts(t.GameId, carDamage, p);
        // Kept in a field for AdviseRepair; with no damaged parts it is 0.
        _worstDamageFrac = damage.Count != 0 ? damage.Values.Max() : 0f;
        // A track position outside [0, 1] is passed on as -1.
        float frac = p.TrackPosition >= 0f && p.TrackPosition <= 1f ? p.TrackPosition : -1f;
        // Time comes from the monotonic tick counter in seconds. The car counts as off track when
        // two or more wheels are off.
        var frame = new IncidentFrame(Environment.TickCount64 / 1000d, p.CompletedLaps, frac,
            p.SpeedKmh, slipAngle, p.YawRate, latG, damage, p.InPitLane, p.WheelsOffTrack >= 2);

        // A false-to-true change of Collecting marks the start of an incident. The nearby car is
        // captured at that moment, so the call names the car present at onset rather than at
        // close.
        bool wasCollecting = _incidentDetector.Collecting;
        Incident inc = _incidentDetector.Update(frame);
        if (!wasCollecting && _incidentDetector.Collecting)
        {
            _incidentNearby = NearestCar(t, p);
            _incidentHoldUntil = DateTime.Now.AddSeconds(20);
        }
        // A null result means no incident closed on this frame.
        if (inc is null) return;

        // The place label comes from the lap fraction and the coach's corner list. It is stored
        // with the incident, written to the log, and the detector's triggers are logged as
        // corroboration.
        string where = VoiceLines.WhereOnLap(inc.LapFrac, _lapCoach.Corners);
        _incidentHoldUntil = DateTime.Now.AddSeconds(20);
        _incidents.Add((inc, where));
        WriteIncident(t, inc, where, _incidentDetector.Triggers);
        AppLog.Info($"Incident lap {inc.Lap} | {where} | {inc.Impact} spun={inc.Spun} | {inc.Severity}"
            + $" | speed {inc.SpeedBeforeKmh:0} -> {inc.SpeedLowestKmh:0} (lost {inc.SpeedLostKmh:0}) | "
            + $"latG={inc.PeakLateralG:0.00} yaw={inc.PeakYawRate:0.00} | damage: "
            + string.Join(", ", inc.Damage.Select(kv => $"{kv.Key}={kv.Value:0.00}")));

        // Anything except a pure spin marks the lap as off track. When it happens in the last 15%
        // of the lap (fraction 0.85 or more), the flag is also carried into the next lap.
        if (inc.Impact != ImpactKind.Spin)
        {
            _offTrackThisLap = true;
            if (inc.LapFrac >= 0.85f) _offTrackCarriesOver = true;
        }
        _incidentFollowUpAt = DateTime.MinValue;

        float penPerLap = DamageModel.PenaltyPerLap(_damage.CarArray, _damage.SuspensionArray);
        // damaged and minor never hold together, but neither may hold. Example: 5% damage with
        // light severity, or a spin with no damage, takes the plain "incident" key without
        // throttling. 2% damage and no spin is minor, and a second such incident within 3 minutes
        // is dropped.
        bool damaged = inc.WorstDamage >= 0.03f &&
            (inc.Severity == "moderate" || inc.Severity == "heavy");
        bool minor = inc.WorstDamage < 0.03f && !inc.Spun;

        /* a light off with no damage is called at most every 3 minutes */
        if (minor && DateTime.Now - _lastMinorIncidentAt < TimeSpan.FromMinutes(3))
        {
            // The suppressed path clears the nearby car as well, so a later incident cannot pick
            // up this one's neighbour.
            _incidentNearby = null;
            return;
        }
        // The throttle clock only moves when a minor incident is actually announced.
        if (minor) _lastMinorIncidentAt = DateTime.Now;

        Announce(damaged ? "incident_damage" : "incident",
            VoiceLines.IncidentCall(inc, where, penPerLap, _isRace, _incidentNearby));
        _incidentNearby = null;

        // A repair offer follows only in a race with at least 3% damage, and only when the advice
        // is not "skip".
        if (_isRace && inc.WorstDamage >= 0.03f)
        {
            RepairAdvice advice = AdviseRepair();
            if (advice != null && advice.Kind != "skip")
                Announce(VoiceLines.EventKeys.RepairOffer, VoiceLines.RepairCall(advice, penPerLap));
        }
    }

    /// <summary>
    /// Returns null outside a race. When the remaining lap count is unknown (0 or less), it assumes
    /// 10 laps. It also passes the pit loss, whether a stop is already planned (SelectedStops above
    /// 0) and the worst damage fraction stored by ObserveIncident.
    /// </summary>
    private RepairAdvice AdviseRepair()
    {
        if (!_isRace) return null;
        float penPerLap = DamageModel.PenaltyPerLap(_damage.CarArray, _damage.SuspensionArray);
        int laps = _lapsRemaining > 0 ? _lapsRemaining : 10;
        return RepairDecision.Evaluate(penPerLap, laps, PitLossSeconds(),
            SelectedStops.GetValueOrDefault() > 0, _worstDamageFrac);
    }

    /* the car closest to us (within 6 m), with the side it is on once
       our heading is known */
    private string NearestCar(TelemetrySnapshot t, PlayerSection p)
    {
        // Without an opponent section there is no nearby car to name.
        OpponentSection opp = t.Opponents; if (opp == null) return null;

        OpponentEntry nearest = null;
        // Starting best at 6 m means only cars strictly closer than 6 m qualify, and the closest
        // one wins.
        double best = 6d;
        foreach (var e in opp.Entries)
        {
            if (e.IsPlayer) continue;
            // Entries within 0.1 of the origin on both axes are skipped, the same test UpdateRadar
            // uses to decide whether our own car is placed.
            if (Math.Abs(e.PosX) < 0.1 && Math.Abs(e.PosZ) < 0.1) continue;
            double dx = e.PosX - p.PosX;
            double dz = e.PosZ - p.PosZ;
            // Distance is measured in the X-Z plane only, so height is ignored.
            double dist = Math.Sqrt(dx * dx + dz * dz);
            if (dist < best) { best = dist; nearest = e; }
        }
        if (nearest == null) return null;

        string side = "";
        // The larger of the projected components picks the side, and ties go to left/right.
        // Example: lx 1.5 and lz -1 give "à droite". Without a known heading only the generic
        // phrase is returned.
        if (_headingKnown)
        {
            var (lx, lz) = SpotterMath.ProjectToCarFrame(
                nearest.PosX - p.PosX, nearest.PosZ - p.PosZ, _carFwdX, _carFwdZ);
            side = Math.Abs(lx) >= Math.Abs(lz)
                ? (lx > 0d ? "à droite" : "à gauche")
                : (lz > 0d ? "devant" : "derrière");
        }
        if (side.Length <= 0) return "une voiture tout près";
        return "une voiture " + side;
    }

    /// <summary>
    /// Unit heading vector taken from our own displacement in UpdateRadar; NearestCar reads it as
    /// well.
    /// </summary>
    private bool _headingKnown;
    private float _carFwdX, _carFwdZ;

    /* =============================================================
       Radar: heading from our own movement, every nearby car projected
       into the car frame, the radar decides what to call.
       ============================================================= */
    private void UpdateRadar(TelemetrySnapshot t, PlayerSection p)
    {
        bool spotterOn = _speaker != null && _speaker.RolesFor(_sessionPhase).HasFlag(RadioRole.Spotter);
        bool placed = Math.Abs(p.PosX) > 0.1 || Math.Abs(p.PosZ) > 0.1;
        OpponentSection opp = t.Opponents;
        // On any failed gate the radar resets, the alongside flag clears, and _lastPosX becomes
        // NaN, so the next heading sample does not span the gap.
        if (!spotterOn || !placed || p.InPitLane || p.SpeedKmh < 30f || opp == null || opp.IsStale)
        {
            _radar.Reset();
            _speaker?.SetCarAlongside(false);
            _lastPosX = float.NaN;
            return;
        }

        // The heading only updates after more than 0.3 m of movement since the last frame.
        // Example: a step of (0.3, 0.4) is 0.5 m, giving the heading (0.6, 0.8).
        if (!float.IsNaN(_lastPosX))
        {
            float mx = p.PosX - _lastPosX;
            float mz = p.PosZ - _lastPosZ;
            float moved = MathF.Sqrt(mx * mx + mz * mz);
            if (moved > 0.3f)
            {
                _carFwdX = mx / moved;
                _carFwdZ = mz / moved;
                _headingKnown = true;
            }
        }
        _lastPosX = p.PosX;
        _lastPosZ = p.PosZ;

        // The spotter is warmed at most once every 30 s, measured in tick-counter milliseconds.
        if (Environment.TickCount64 - _lastSpotterWarm > 30000L)
        {
            _lastSpotterWarm = Environment.TickCount64;
            _speaker.WarmSpotter();
        }
        // Projection needs a heading, so frames after a reset return here until the car has moved
        // enough.
        if (!_headingKnown) return;

        var near = new List<(double, double)>();
        foreach (var e in opp.Entries)
        {
            if (e.IsPlayer) continue;
            string pit = e.PitStatus;
            if (pit == "in_pit" || pit == "pit_entry" || pit == "pit_exit" || pit == "garage") continue;
            if (Math.Abs(e.PosX) < 0.1 && Math.Abs(e.PosZ) < 0.1) continue;
            double dx = e.PosX - p.PosX;
            double dz = e.PosZ - p.PosZ;
            // 900 is 30 squared, so only cars within 30 m are passed to the radar.
            if (dx * dx + dz * dz > 900d) continue;
            near.Add(SpotterMath.ProjectToCarFrame(dx, dz, _carFwdX, _carFwdZ));
        }
        // The radar gets car-frame positions plus the time in seconds and returns a call or null.
        // Its Left/Right flags tell the speaker that a car is alongside.
        string call = _radar.Update(near, Environment.TickCount64 / 1000d);
        _speaker.SetCarAlongside(_radar.Left || _radar.Right);
        if (call != null) Announce("spotter", call);
    }

    /// <summary>
    /// Appends the time, game, lap and an arbitrary payload to the daily snaps file; failures are
    /// swallowed.
    /// </summary>
    private static void WriteSnap(Talredex.Telemetry.Snapshot.TelemetrySnapshot t, Talredex.Telemetry.Snapshot.PlayerSection p, object data)
    {
        try
        {
            var rec = new
            {
                time = DateTimeOffset.Now, game = t.GameId,
                lap = p.CompletedLaps, data
            };
            string json = JsonSerializer.Serialize(rec);
            Directory.CreateDirectory(AppPaths.LogsDir);
            File.AppendAllText(Path.Combine(AppPaths.LogsDir, $"snaps-{DateTime.Now:yyyy-MM-dd}.jsonl"), json + Environment.NewLine);
        }
        catch { }
    }

    private float _worstTyreWorn;

    private float? ObserveWear(Talredex.Telemetry.Snapshot.PlayerSection p)
    {
        // For these two game IDs, the wear direction is set to -1 before every reading.
        string game = _lastSnap?.GameId;
        if (game == "iracing" || game == "lemansultimate")
            _tyreWear.KnownDirection(-1);
        float? worn = _tyreWear.Worn(p.Tyres.TyreWear, p.InPitLane);
        // A null reading leaves the last known worn value unchanged.
        if (worn is float w) _worstTyreWorn = w;
        return worn;
    }

    private bool _ptPart1Fired, _ptPart2Fired;
    private float _ptGapAheadAtIn, _ptGapBehindAtIn, _ptWornAtIn;

    /* Part 2 of the pit talk at roughly 40% of the stop, clamped
       [6s, stop-8s]; short stops get no part 2. */
    public static double Part2At(float stopSeconds)
    {
        // Example: 20 s gives 8, inside [6, 12]. 15 s gives 6, clamped to [6, 7]. Under 15 s it
        // returns MaxValue, so part 2 never fires; this also keeps Math.Clamp from getting a lower
        // bound above the upper one, which throws.
        if (stopSeconds <= 0f) return PitTalkPart2After; /* unmeasured */
        if (stopSeconds < 15f) return double.MaxValue;
        return Math.Clamp(stopSeconds * 0.4, 6d, stopSeconds - 8d);
    }

    private void PitTalk(Talredex.Telemetry.Snapshot.TelemetrySnapshot t, Talredex.Telemetry.Snapshot.PlayerSection p)
    {
        // While off, the flags reset and the gaps and wear are copied every frame, so the values
        // used later are those of the last frame before entering the pit.
        if (_pit.Phase == PitPhase.Off)
        {
            _ptPart1Fired = _ptPart2Fired = false;
            _ptGapAheadAtIn = p.GapAhead; _ptGapBehindAtIn = p.GapBehind;
            _ptWornAtIn = _worstTyreWorn;
            return;
        }
        if (_pit.Phase != PitPhase.Stationary) return;

        double stationary = _pit.StationaryNow(Environment.TickCount64 / 1000d);
        // Part 1 fires after 1.5 s stationary. The else-if keeps part 2 from firing on the same
        // frame.
        if (!_ptPart1Fired && stationary >= 1.5)
        {
            _ptPart1Fired = true;
            Announce("pit_talk", VoiceLines.PitTalk(PtFacts(t, p), 1));
        }
        else if (_ptPart1Fired && !_ptPart2Fired &&
                 stationary >= Part2At(p.PitStopTotalSeconds))
        {
            _ptPart2Fired = true;
            Announce("pit_talk", VoiceLines.PitTalk(PtFacts(t, p), 2));
        }
    }

    private VoiceLines.PitTalkFacts PtFacts(Talredex.Telemetry.Snapshot.TelemetrySnapshot t,
                                            Talredex.Telemetry.Snapshot.PlayerSection p)
    {
        var s = t.Session;
        float per = _fuelPerLap > 0 ? _fuelPerLap : p.FuelPerLap;
        int r = _isRace ? _lapsRemaining : -1;
        int needStops = -1; float topUp = 0f;
        if (_isRace && r > 0 && per > 0 && p.MaxFuel > 0)
        {
            // If the fuel needed fits in the tank, no stops are needed and the top-up is need
            // minus fuel (at least 0). Otherwise, example: need 150 with a 100 tank gives
            // ceil(0.5) = 1 more stop, and the top-up fills the tank.
            float need = LiveStrategyMath.FuelToFinish(r, per, _fuelReserve);
            if (need <= p.MaxFuel) { needStops = 0; topUp = Math.Max(0, need - p.Fuel); }
            else
            {
                needStops = (int)Math.Ceiling((need - p.MaxFuel) / p.MaxFuel);
                topUp = Math.Max(0, p.MaxFuel - p.Fuel);
            }
        }
        var fit = _tyreModel.Fit();
        // Minutes left are only given above 60 s. The stop number is StopsMade + 1, and the pace
        // reference needs at least 2 clean laps.
        return new VoiceLines.PitTalkFacts(
            _sessionPhase, p.Position, r,
            s.SessionTimeLeft > 60 ? (int)(s.SessionTimeLeft / 60f) : 0,
            _pit.StopsMade + 1, needStops, topUp,
            Rules.RefuelAllowed, _cleanLaps >= 2 ? PtPaceRef(p).GetValueOrDefault() : 0f,
            p.BestLapTimeMs > 0 ? p.BestLapTimeMs / 1000f : 0f,
            fit is { HasFit: true } ? fit.FalloffPer10Laps : 0f,
            _cleanLaps,
            per, OffLapsExcluded,
            "",
            VoiceLines.ForecastWords(s.RainIn10Min, s.RainIn30Min,
                p.RainIntensity > 0, _sessionPhase))
        {
            // The gaps are the ones captured at pit entry, not live values.
            GapAhead = _isRace && p.Position > 1 ? _ptGapAheadAtIn : 0f,
            GapBehind = _isRace ? _ptGapBehindAtIn : 0f,
            WorstTyreWorn = _ptWornAtIn,
            TrackC = p.RoadTemp,
            Work = p.PitWorkPlanned,
            StopSeconds = p.PitStopTotalSeconds
        };
    }

    private float? PtPaceRef(Talredex.Telemetry.Snapshot.PlayerSection p)
    {
        // Takes the upper median of the sorted lap times. Example: [90, 91, 92, 95] picks index 2,
        // which is 92. Otherwise it uses the last lap, then the best lap plus 2%.
        if (_lapTimes.Count > 0)
        {
            var s = _lapTimes.OrderBy(x => x).ToList();
            return s[s.Count / 2];
        }
        if (p.LastLapTimeMs > 0) return p.LastLapTimeMs / 1000f;
        if (p.BestLapTimeMs > 0) return p.BestLapTimeMs / 1000f * 1.02f;
        return null;
    }

    private float _lastPenalty;
    private int _lastPosition, _prevPosition, _prevBest, _trafficCalledLap = -1;
    private DateTime _positionChangedAt, _posAnnouncedAt;
    private bool _wasInPitLane;

    /// <summary>Per-frame engineer pass: runs the frame's checks, then penalties, position
    /// changes, the pit-exit call and lapped traffic near the end of the race.</summary>
    private void SpeakPosition(Talredex.Telemetry.Snapshot.TelemetrySnapshot t, Talredex.Telemetry.Snapshot.PlayerSection p, DegradationFit fit, float? fuelPlanLocal, int? lapsLocal, PenaltyInfo penalty)
    {
        // The session fields are set before any gate returns, so other code sees current values
        // even with no speaker.
        _isRace = PitWallViewModel.IsRace(t);
        _sessionPhase = EngineerWriter.PhaseOf(t.Session.SessionType, _isRace);
        _player = p;
        if (_speaker == null) return;
        if (!DrivingGate(t, p)) return;

        // ReportLap runs first and resets _prevPosition at each reported lap, so the
        // position-change check below measures from the last lap report.
        ReportLap(p);
        PitLaneCalls(p);
        LapSummaryCall(p);
        PitTalk(t, p);
        UpdateRadar(t, p);
        RainForecastAlert(t, p);
        UpdateFlags(t, p);
        OnFlagCall(t, p);
        Analyse(t, p);
        OnOpponentPit(t, p);
        OnIncidents(t, p);
        OnFasterClassBehind(t, p);
        OnSessionCall(t, p);
        OnTimeToGo(t, p);
        FinishCalls(t, p);

        /* penalties: a new pit penalty is announced, a growing time penalty too */
        float penNow = penalty?.TimeSeconds ?? 0f;
        // A pit penalty is announced when the previous penalty was under 1 s. Otherwise, example:
        // 5 s last frame and 10 s now announces a 10 s total.
        if (penalty?.Type == "long_pit_stop" && _lastPenalty < 1f)
        {
            Announce("overly_aggressive_causing_contact", $"Penalité : {penalty.TimeSeconds:0} secondes, à purger au stand.");
        }
        else if (penalty?.Type != "none" && penNow > _lastPenalty + 2f)
        {
            Announce("overly_aggressive_causing_contact",
                $"Pénalité : {penNow:0} secondes au total.");
        }
        _lastPenalty = penalty?.TimeSeconds ?? 0f;

        /* position change (race only) */
        var now = DateTime.Now;
        // A position call needs a change of 3 or more from the baseline, 8 s without further
        // change and 20 s since the last position call. Example: baseline 8 and now P5 gives delta
        // 3, a gain of "3 places".
        if (p.Position != _lastPosition) _positionChangedAt = now;
        _lastPosition = p.Position;
        if (p.Position > 0 && _prevPosition <= 0) _prevPosition = p.Position;
        if (_isRace && p.Position > 0 && p.CompletedLaps >= 1 && !p.InPitLane &&
            Math.Abs(p.Position - _prevPosition) >= 3 &&
            now - _positionChangedAt >= TimeSpan.FromSeconds(8) &&
            now - _posAnnouncedAt >= TimeSpan.FromSeconds(20))
        {
            int delta = _prevPosition - p.Position; // +up, -down (lower number = ahead)
            string places = Math.Abs(delta) != 1 ? $"{Math.Abs(delta)} places" : "une place";
            string bank = delta > 0 ? "net_position_gain" : "net_position_loss";
            string txt = delta > 0 ? $"Belle remontée, {places}, P{p.Position}" : $"Tu viens de perdre {places}, P{p.Position}";
            Announce(bank, txt);
            _prevPosition = p.Position;
            _posAnnouncedAt = now;
        }
        else if (p.InPitLane || p.CompletedLaps < 1) _prevPosition = p.Position;

        // ReportLap requires an earlier best lap before calling a personal best.
        _prevBest = p.BestLapTimeMs;

        /* pit exit: what the stop was, fuel on board, stops still needed */
        if (_wasInPitLane && !p.InPitLane)
        {
            float localPer = _fuelPerLap > 0 ? _fuelPerLap : p.FuelPerLap;
            float lapsLeftNow = localPer > 0 ? p.Fuel / localPer : 0f;
            string stopTxt;
            if (!_isRace) stopTxt = "Belle sortie. ";
            else if (_lastPitVisit is { IsStop: true } visit)
                stopTxt = $"Arrêt {visit.Number} fait" + (visit.Planned ? "" : ", imprévu") + ". ";
            else if (_lastPitVisit != null) stopTxt = "Passage aux stands. ";
            else stopTxt = $"Sortie {_stintNumber}. ";
            // Fuel on board is turned into laps with the same per-lap figure and rounded, e.g. 23
            // l at 3 l/lap gives 8 laps.
            string fuelTxt = lapsLeftNow > 0 ? $"{Math.Max(0, (int)Math.Round(lapsLeftNow))} tours de fuel. " : "";
            string saveTxt = "";
            if (_isRace && localPer > 0 && _lapsRemaining > 0)
            {
                FuelSaveTarget save = RaceAnalytics.ComputeFuelSave(_lapsRemaining, p.Fuel, localPer, p.MaxFuel, 2f);
                if (save != null)
                    saveTxt = save.StopsNeeded != 0
                        ? $"Encore {save.StopsNeeded} arrêt{(save.StopsNeeded > 1 ? "s" : "")} à faire."
                        : "Plus d'arrêt, on va au bout.";
            }
            Announce(VoiceLines.EventKeys.StintStopComplete, stopTxt + fuelTxt + saveTxt);
            // The visit is cleared so the next exit cannot repeat this stop's text.
            _lastPitVisit = null;
        }
        _wasInPitLane = p.InPitLane;

        /* lapped traffic in the last laps */
        if (_isRace && _trafficCalledLap != p.CompletedLaps && lapsLocal is int lapsLeft &&
            lapsLeft <= 3 && lapsLeft >= 0)
        {
            int traffic = _opponentTracker.Predictions.Count(o => ClosesOn(o, p));
            if (traffic >= 2)
            {
                Announce("traffic", VoiceLines.Traffic(traffic));
                _trafficCalledLap = p.CompletedLaps;
            }
        }
    }

    /// <summary>A lapped car the player is catching: a lap or more down and slower on best lap.</summary>
    private static bool ClosesOn(OpponentPrediction o, Talredex.Telemetry.Snapshot.PlayerSection p) =>
        o.Laps < p.CompletedLaps && o.PaceGapToPlayerSeconds > 0f;

    private int _lapReported = -1, _lapPending = -1, _lapStartPosition, _lastLapTimeSeen;
    private bool _lapInPit, _prevLapInPit;
    private DateTime _lapPendingSince;
    private float _prevGapAheadLap, _prevGapBehindLap;

    /* one short line per completed lap, gated by the chattiness level */
    private void ReportLap(Talredex.Telemetry.Snapshot.PlayerSection p)
    {
        DateTime now = DateTime.Now;
        // A new lap is one above both the reported and the pending count. The first one seen only
        // sets the baseline, with no announcement.
        if (p.CompletedLaps > _lapReported && p.CompletedLaps > _lapPending)
        {
            if (_lapReported < 0)
            {
                _lapReported = p.CompletedLaps;
                _lapStartPosition = p.Position;
                _lastLapTimeSeen = p.LastLapTimeMs;
                _lapInPit = p.InPitLane;
                return;
            }
            _lapPending = p.CompletedLaps;
            _prevLapInPit = _lapInPit;
            _lapInPit = p.InPitLane;
            _lapPendingSince = now;
        }
        if (_lapPending <= _lapReported) return;

        /* wait up to 4 s for the lap time to arrive */
        bool timed = p.LastLapTimeMs > 0 && p.LastLapTimeMs != _lastLapTimeSeen;
        if (!timed && now - _lapPendingSince < TimeSpan.FromSeconds(4)) return;

        _lapReported = _lapPending;
        _lastLapTimeSeen = p.LastLapTimeMs;
        // A positive gained means places won over the lap. Both baselines restart from here.
        int gained = _lapStartPosition > 0 && p.Position > 0 ? _lapStartPosition - p.Position : 0;
        _lapStartPosition = p.Position;
        _prevPosition = p.Position;
        if (p.InPitLane) return;

        float per = _fuelPerLap > 0 ? _fuelPerLap : p.FuelPerLap;
        float? lapsLeftByFuel = per > 0 && p.Fuel > 0 ? p.Fuel / per : null;
        if (!timed)
        {
            // An untimed lap is called "not counted" unless the previous lap was spent in the pit.
            if (!_prevLapInPit)
                Announce("lap_report", VoiceLines.LapNotCounted(lapsLeftByFuel));
            return;
        }

        // Requiring an earlier best keeps the first timed lap from being called a personal best.
        bool pbL = p.BestLapTimeMs > 0 && p.LastLapTimeMs == p.BestLapTimeMs && _prevBest > 0;

        // gap change between laps, and a trend flag for the line below.
        float gapAhead = _isRace && p.Position > 1 ? p.GapAhead : 0f;
        float gapBehind = _isRace ? p.GapBehind : 0f;
        var gapTrend = GapTrend.Next(_prevGapAheadLap, _prevGapBehindLap, gapAhead, gapBehind, gained != 0);
        _prevGapAheadLap = gapAhead; _prevGapBehindLap = gapBehind;

        bool fuelLow = lapsLeftByFuel is float lf && lf <= 3.5f;
        bool speak = pbL || gained != 0 || gapTrend.Notable || fuelLow;

        // global chattiness throttle: gate the per-lap line by level.
        Chattiness chatLevel = _speaker.Window.Level;
        // Quiet speaks only for a personal best or low fuel. Normal adds notable laps and every
        // third lap: lap 7 with nothing notable is skipped, lap 9 is spoken. Other levels speak
        // every lap.
        if (chatLevel == Chattiness.Quiet && !(pbL || fuelLow)) return;
        if (chatLevel == Chattiness.Normal && !speak && p.CompletedLaps % 3 != 0) return;

        string txt = VoiceLines.LapReport(p.LastLapTimeMs, p.BestLapTimeMs, pbL, _isRace, p.Position,
            gained, gapAhead, lapsLeftByFuel, gapBehind, gapTrend.AheadRate, gapTrend.BehindRate);
        // An empty line from LapReport is not announced.
        if (txt.Length > 0) Announce("lap_report", txt);
    }
}
