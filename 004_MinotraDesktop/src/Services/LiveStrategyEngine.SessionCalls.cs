using System;
using System.Collections.Generic;
using System.Linq;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

public sealed partial class LiveStrategyEngine : IDisposable
{
    /// <summary>The remembered profile for the car/track/temperature being driven.
    /// Null when nothing is remembered yet.</summary>
    public CalibrationProfile? SessionMemory => _calibrationProfile;

    /// <summary>Clamps a box call's lap to the race length and words it with the lap and the
    /// race distance. Every other call passes through untouched.</summary>
    private static StrategyCall Reconcile(StrategyCall call, int? nextPitLap, int? raceLaps, List<OpponentPrediction> op)
    {
        // Only a box call with both a pit lap and a race length is reworded.
        if (call.Kind != alz.asu.w() || nextPitLap is not { } due || raceLaps is not { } race) return call;
        if (race < 1) return new StrategyCall(alz.asu.w(), alz.asu.fP());
        if (due > race) due = race;                      // never name a lap that won't be run
        // Counts opponents predicted to box between the due lap and the flag, both ends included.
        // With due 18, race 20 and predictions 17, 18 and 20, two count and the extra tail is
        // added.
        int pitting = op.Count(o => o.PitLap >= due && o.PitLap <= race);
        if (pitting < 2) return call with { Message = $"{alz.asu.NZ()}{due}{alz.asu.HK()}{race}" };
        return call with { Message = $"{alz.asu.NZ()}{due}{alz.asu.HK()}{race}{alz.asu.nR()}" };
    }

    // ---- self-calibration: persist + remember the profile for THIS car/track/weather ----

    /// <summary>Records the fuel burned per lap since the session start, with the fitted tyre
    /// falloff, against the current car/track/temperature.</summary>
    private void RecordFuelCalibration(TelemetrySnapshot snap)
    {
        var p = snap.Player;
        // More than two laps are needed, which also keeps the division below safe. Starting with
        // 60 and holding 36 after 4 laps gives 6 per lap.
        if (_cleanLaps <= 2 || _stintStartFuel <= 0f || p.Fuel <= 0f) return;
        float used = Math.Max(0f, _stintStartFuel - p.Fuel);
        // Refuelling leaves more than the start amount; that session is not recorded.
        if (used <= 0f) return;
        float perLap = used / _cleanLaps;
        var fit = _tyreModel.Fit();
        float falloff = fit is not null && fit.HasFit ? fit.FalloffPer10Laps : 0f;
        var (gameName, carName, trackName, compound, tempBand) = Identity(snap);
        if (trackName.Length == 0) return;
        _memory.Record(gameName, carName, trackName, compound, perLap, falloff, tempBand);
    }

    private string GameName(TelemetrySnapshot snap) => _planGame.Length > 0 ? _planGame : snap.GameId;

    /// <summary>Game, car, track (with layout), compound and temperature band of the running session.</summary>
    private (string Game, string Car, string Track, string Compound, string TempBand) Identity(TelemetrySnapshot snap)
    {
        string car = snap.Opponents?.Entries.FirstOrDefault(e => e.IsPlayer)?.CarModel ?? alz.asu.I();
        if (car.Length == 0) car = _planCar;
        string track = (snap.Session.TrackName ?? alz.asu.I()).Trim();
        string layout = (snap.Session.TrackConfiguration ?? alz.asu.I()).Trim();
        // The layout is appended only when the track name doesn't already hold it, case aside.
        if (layout.Length > 0 && !track.Contains(layout, StringComparison.OrdinalIgnoreCase)) track = string.Concat(track, alz.asu.bc(), layout);
        if (track.Length == 0) track = _planTrack;
        // Road temperature is used when it reads above zero, air temperature otherwise.
        float temp = snap.Player.RoadTemp > 0f ? snap.Player.RoadTemp : snap.Player.AirTemp;
        return (GameName(snap), car, track, _planCondition, TemperatureBand.Of(temp));
    }

    /// <summary>Resolves the remembered profile for the current car/track/temperature and records
    /// each completed lap's time, flushing the session profile every fifth lap.</summary>
    private void RecordMemory(TelemetrySnapshot snap, PlayerSection p)
    {
        var (gameName, carName, trackName, compound, tempBand) = Identity(snap);
        if (trackName.Length == 0) return;
        string identityKey = Minotra.Domain.Strategy.CalibrationStore.Key(gameName, carName, trackName, compound, tempBand);
        // The profile is loaded only when the identity changes, and is then unannounced so it can
        // be spoken once.
        if (identityKey != _calibrationKey)
        {
            _calibrationKey = identityKey;
            _calibrationProfile = _memory.Get(gameName, carName, trackName, compound, tempBand);
            _calibrationDirty = false;
        }

        // _lastCalibrationLap lets each completed lap be recorded only once.
        if (p.LastLapTimeMs <= 0 || _pitLap || _lastLapOffTrack || p.CompletedLaps == _lastCalibrationLap) return;
        _lastCalibrationLap = p.CompletedLaps;
        _calibrationSamples.Add(p.LastLapTimeMs / 1000f);
        float best = p.BestLapTimeMs > 0 ? p.BestLapTimeMs / 1000f : 0f;
        if (best > 0f && (_sessionBestLapS <= 0f || best < _sessionBestLapS)) _sessionBestLapS = best;
        // Flushes on the 5th, 10th, 15th recorded lap.
        if (_calibrationSamples.Count >= 5 && _calibrationSamples.Count % 5 == 0) FlushSessionProfile();
    }

    /// <summary>Speaks the remembered profile once, with only the facts that are present.</summary>
    private void AnnounceCalibration(TelemetrySnapshot snap, PlayerSection p)
    {
        var c = _calibrationProfile;
        if (c is null || !c.Known || _calibrationDirty || _speaker is null) return;
        string phase = snap.Session.Phase;
        bool careful = phase == alz.asu.nr() || phase == alz.asu.nS() || phase == alz.asu.ns() || phase == alz.asu.nT();
        // In a race it waits for the first completed lap unless a pre-start phase is running;
        // outside a race it speaks at once.
        if (_isRace ? (!careful && p.CompletedLaps < 1) : p.CompletedLaps < 0) return;
        string? detail = CalibrationDetail();
        if (detail is null || detail.Length == 0) return;
        Announce(alz.asu.ef(), detail);
        _log?.LogCall(snap.GameId, p.CompletedLaps, alz.asu.nt(), detail, alz.asu.I());
    }

    /// <summary>Stores the session's median lap, best lap, fuel rate, tyre falloff and pit loss
    /// under the current profile key.</summary>
    private void FlushSessionProfile()
    {
        if (_calibrationKey.Length == 0) return;
        // The key must split into five '|' fields, passed on in the order Key received them; with
        // fewer, nothing is stored.
        string[] key = _calibrationKey.Split('|');
        if (key.Length < 5) return;
        float medianLap = Median(_calibrationSamples);
        float pitLoss = _pitDeltaMeter.Measured.GetValueOrDefault();
        float fuelPerLap = _fuelRate.PerLap is { } rate && rate > 0f ? rate : 0f;
        var fit = _tyreModel.Fit();
        float falloff = fit is not null && fit.HasFit ? fit.FalloffPer10Laps : 0f;
        _memory.RecordSession(key[0], key[1], key[2], key[3], key[4], _sessionPhase.Length > 0 ? _sessionPhase : alz.asu.aF(), fuelPerLap, falloff, medianLap, _sessionBestLapS, pitLoss);
    }

    private static float Median(List<float> values)
    {
        if (values.Count == 0) return 0f;
        var sorted = values.OrderBy(v => v).ToList();
        // An even count takes the upper middle value: 90, 91, 92, 93 gives 92. An empty list gives
        // zero.
        return sorted[sorted.Count / 2];
    }

    /// <summary>The remembered profile as one spoken line; marks it announced. Null when there is
    /// nothing to say.</summary>
    private string? CalibrationDetail()
    {
        var c = _calibrationProfile;
        if (c is null || !c.Known || _calibrationDirty) return null;
        var parts = new List<string>();
        if (c.FuelPerLap > 0f) parts.Add(c.FuelPerLap.ToString(alz.asu.Ho()) + alz.asu.nU());
        // Wear below 0.05 per ten laps is left unspoken.
        if (c.DegPer10Laps > 0.05f) parts.Add(alz.asu.nu() + c.DegPer10Laps.ToString(alz.asu.Ho()) + alz.asu.nV());
        if (c.PitLossSeconds > 0f) parts.Add(alz.asu.nv() + c.PitLossSeconds.ToString(alz.asu.BZ()) + alz.asu.mu());
        if (parts.Count == 0) return null;
        // Marked spoken only when something is said, so an empty profile can still be announced
        // once it fills.
        _calibrationDirty = true;
        return (c.LastSession.Length > 0 ? alz.asu.nw() + c.LastSession.ToLowerInvariant() + alz.asu.nX() : alz.asu.nW()) + alz.asu.gB() + string.Join(alz.asu.Ft(), parts) + alz.asu.Cx();
    }

    private static string SaveDetail(PlanLocks c)
    {
        var parts = new List<string>();
        if (c.Stops is { } s) parts.Add(s + alz.asu.nn());
        if (c.BoxLap is { } b) parts.Add(alz.asu.hB() + b);
        if (c.FuelSave is { } fs) parts.Add(fs ? alz.asu.nY() : alz.asu.nx());
        if (c.Pace is { } pc) parts.Add(alz.asu.ny() + pc.ToString().ToLowerInvariant());
        if (c.Caution != CautionPolicy.Never) parts.Add(alz.asu.nZ() + c.Caution.ToString().ToLowerInvariant());
        return parts.Count == 0 ? alz.asu.I() : alz.asu.nz() + string.Join(alz.asu.bC(), parts);
    }

    private int? SelectedStopsLive()
    {
        // With a stop count chosen, the matching candidate's first stint length is used; otherwise
        // the plan's stint less the laps already run.
        if (SelectedStops is { } n) { var cand = _brainSimulation?.Candidates.FirstOrDefault(c => c.StopCount == n); if (cand?.Stints is { Count: > 0 }) return Math.Max(0, cand.Stints[0].Laps); }
        if (_plan is null) return null;
        var s = _plan.Stints.FirstOrDefault(st => st.OpenEnded || st.Stops == SelectedStops);
        return s is null ? null : Math.Max(0, s.Laps - _cleanLaps);
    }

    private float LapTimeEstimateS(PlayerSection p)
    {
        // Upper median of _lapTimes when _lastLapOffTrack is set.
        if (_lastLapOffTrack && _lapTimes.Count > 0) return _lapTimes.OrderBy(v => v).ElementAt(_lapTimes.Count / 2);
        float current = p.LastLapTimeMs > 0 ? p.LastLapTimeMs / 1000f : p.BestLapTimeMs / 1000f;
        if (current > 0f) return current;
        var c = _calibrationProfile;
        if (c is not null && c.LapSeconds > 0f) return c.LapSeconds;     // remembered session pace
        return c is not null && c.BestLapSeconds > 0f ? c.BestLapSeconds : 0f;
    }

    private float FuelPerLapEstimate(PlayerSection p)
    {
        if (!float.IsNaN(_stintStartFuel) && _stintStartFuel > 0f && p.Fuel > 0f) return Math.Max(0f, _stintStartFuel - p.Fuel);
        return 0f;
    }

    // ---- lap summary ----

    /// <summary>Every fourth recorded lap outside a race: the lap count and best lap, with the
    /// position and time left in one session type and the gap of recent laps to the best in others.</summary>
    private void LapSummaryCall(PlayerSection p)
    {
        if (_isRace) return;
        // A lap count that goes backwards starts the history over.
        if (p.CompletedLaps < _lastSummaryLap) _summaryLapTimesMs.Clear();
        if (p.CompletedLaps == _lastSummaryLap) return;
        _lastSummaryLap = p.CompletedLaps;
        if (p.LastLapTimeMs <= 0 || p.CompletedLaps < 1) return;
        _summaryLapTimesMs.Add(p.LastLapTimeMs);
        // Speaks on the 4th, 8th, 12th recorded lap.
        if (_summaryLapTimesMs.Count % 4 != 0 || p.BestLapTimeMs <= 0) return;
        if (_sessionPhase == alz.asu.dm() && Coaching && _lapCoach.HasReference) return;
        int laps = _summaryLapTimesMs.Count;
        string best = VoiceLines.SpokenLapTime(p.BestLapTimeMs);
        string line;
        if (_sessionPhase == alz.asu.dN())
        {
            string timeLeft = p.SessionTimeLeft > 0f
                ? alz.asu.OA() + (p.SessionTimeLeft / 60f).ToString(alz.asu.BZ()) + alz.asu.Oa()
                : alz.asu.I();
            line = $"{VoiceLines.NumberWords(laps)}{alz.asu.OB()}{best}{alz.asu.Ob()}{State.Position}{alz.asu.mt()}{State.TotalDrivers}{alz.asu.OC()}{timeLeft}";
        }
        else
        {
            // Mean of the last three laps against the best. Laps of 92.4, 92.6 and 92.8 s against
            // 92.0 s give 0.6 s.
            double off = (_summaryLapTimesMs.TakeLast(3).Average() - p.BestLapTimeMs) / 1000d;
            string gap = off < 0.15 ? alz.asu.Od() : alz.asu.Oc() + VoiceLines.SecondsWords((float)off) + alz.asu.OD();
            line = $"{VoiceLines.NumberWords(laps)}{alz.asu.OE()}{best}{alz.asu.Ft()}{gap}{alz.asu.Oe()}";
        }
        Announce(alz.asu.eh(), line);
    }

    // ---- race start / finish ----

    /// <summary>Formation, lights and green calls on the phase transitions of a race, and the
    /// grid position while no lap is complete.</summary>
    private void RaceStartCalls(TelemetrySnapshot snap, PlayerSection p)
    {
        if (!_isRace) return;
        string phase = snap.Session.Phase ?? alz.asu.I();
        if (phase != _lastStartPhase)
        {
            if (phase == alz.asu.nr() && !_formationCalled)
            {
                _formationCalled = true;
                Announce(alz.asu.eB(), VoiceLines.FormationCall(p.Position));
            }
            else if (phase == alz.asu.ns() && !_lightsCalled)
            {
                _lightsCalled = true;
                Announce(alz.asu.eB(), VoiceLines.LightsCall());
            }
            else if (phase == alz.asu.OF() && !_greenCalled && p.CompletedLaps == 0)
            {
                string previous = _lastStartPhase;
                // Green is only called after a pre-start phase, so a session joined already at
                // green stays silent.
                if (previous == alz.asu.ns() || previous == alz.asu.nr() || previous == alz.asu.nS())
                {
                    _greenCalled = true;
                    _pit.Reset();
                    Announce(alz.asu.eB(), VoiceLines.GreenCall());
                }
            }
            _lastStartPhase = phase;
        }
        // _gridPosition keeps the last known position before the first lap completes, which the
        // finish call and debrief use as the grid slot.
        if (p.CompletedLaps == 0 && p.Position > 0) _gridPosition = p.Position;
    }

    /// <summary>Last-lap, finish and post-race debrief calls of a race.</summary>
    private void FinishCalls(TelemetrySnapshot snap, PlayerSection p)
    {
        if (!_isRace) return;
        // While laps remain and the line has not been crossed under the chequered flag, any
        // earlier finish is undone so a later finish can still be spoken.
        if (_lapsRemaining > 0 && !_crossedUnderChequered)
        {
            _finishCalled = false;
            if (_speaker is not null) _speaker.Window.RaceOver = false;
        }
        if (_debriefAt is { } debriefAt && DateTime.Now >= debriefAt)
        {
            _debriefAt = null;
            Announce(alz.asu.eE(), VoiceLines.PostRaceDebrief(new PostRaceFacts(
                p.Position, _gridPosition, p.BestLapTimeMs, p.CompletedLaps, _pit.StopsMade,
                _incidents.Count(e => e.Item1.PlayerInvolved),
                _incidents.Count(e => !e.Item1.PlayerInvolved))));
        }
        bool chequered = snap.Session.Phase == alz.asu.BR() || p.Flag == alz.asu.BR();
        // _chequeredLap holds the lap count at the first sight of the chequered flag; below zero
        // means it has not been seen.
        if (chequered && _chequeredLap < 0) _chequeredLap = p.CompletedLaps;
        // One last-lap call per race: on the lap counter reaching one without a chequered flag, or
        // on the lap where the chequered flag first showed, and only once at least one lap is
        // complete.
        if (((_lapsRemaining == 1 && !chequered) || (chequered && p.CompletedLaps == _chequeredLap)) && !_lastLapCalled && !_finishCalled && p.CompletedLaps >= 1)
        {
            _lastLapCalled = true;
            _lastLapCallLap = p.CompletedLaps;
            Announce(alz.asu.Ey(), VoiceLines.LastLapCall(p.Position, chequered));
        }
        // Crossing the line after the chequered flag is known only once the lap count passes _chequeredLap.
        if (chequered && _chequeredLap >= 0 && p.CompletedLaps > _chequeredLap) _crossedUnderChequered = true;
        // The finish is spoken once, when the lap counter hits zero or the line is crossed under
        // the chequered flag.
        if (!(_lapsRemaining == 0 || _crossedUnderChequered) || _finishCalled) return;
        _finishCalled = true;
        Announce(alz.asu.FL(), VoiceLines.FinishCall(p.Position, _gridPosition));
        if (_speaker is not null) _speaker.Window.RaceOver = true;
        // The debrief fires 20 s later, on a later pass through the check above.
        _debriefAt = DateTime.Now.AddSeconds(20);
    }

    // ---- pit lane ----

    private void PitLaneCalls(PlayerSection p)
    {
        // Entering the lane rearms the speeding warning, so it can sound once per visit.
        if (p.InPitLane && !_pitEntrySeen)
        {
            _speedingCalled = false;
            Announce(alz.asu.ec(), VoiceLines.PitEntryCall(p.PitLimiterOn));
        }
        _pitEntrySeen = p.InPitLane;
        // Speeding means above 85 km/h with the limiter off, outside the box.
        if (p.InPitLane && !p.PitLimiterOn && p.SpeedKmh > 85f && !_speedingCalled && !p.InPitBox)
        {
            _speedingCalled = true;
            Announce(alz.asu.ee(), VoiceLines.PitSpeedingCall());
        }
    }

    /// <summary>How the nearest other car within 10 m relates to the player; null when there is none.</summary>
    private static string? NearbyCarRelation(TelemetrySnapshot snap, PlayerSection p)
    {
        // A player at the origin is treated as having no position.
        if (snap.Opponents is null || (!(Math.Abs(p.PosX) > 0.1) && !(Math.Abs(p.PosZ) > 0.1))) return null;
        OpponentEntry? nearest = null;
        // Only cars strictly closer than 10 m on the ground plane count; height is ignored.
        float nearestDistance = 10f;
        foreach (var entry in snap.Opponents.Entries)
        {
            if (entry.IsPlayer) continue;
            float distance = MathF.Sqrt(MathF.Pow(entry.PosX - p.PosX, 2f) + MathF.Pow(entry.PosZ - p.PosZ, 2f));
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = entry;
            }
        }
        if (nearest is null) return null;
        if (snap.Session.SessionType.Contains(alz.asu.ac(), StringComparison.OrdinalIgnoreCase) && nearest.Position > 0 && p.Position > 0)
            return nearest.Position >= p.Position ? alz.asu.Of() : alz.asu.nf();
        return alz.asu.OG();
    }

    /// <summary>Holds the voice until the player has been moving for two seconds, then speaks
    /// the session brief unless a race is already under way. True once the player drives.</summary>
    private bool DrivingGate(TelemetrySnapshot snap, PlayerSection p)
    {
        if (_voiceReleased) return true;
        // Phase changes are still tracked while the voice is held, so the start calls keep their
        // order.
        RaceStartCalls(snap, p);
        // Speed must stay above 15 km/h for two seconds; dropping below restarts the wait.
        if (p.SpeedKmh > 15f)
        {
            _movingSince ??= DateTime.Now;
            if (DateTime.Now - _movingSince.Value >= TimeSpan.FromSeconds(2))
            {
                _voiceReleased = true;
                if (_speaker is not null) _speaker.HoldUntilDriving = false;
                bool raceUnderway = false;
                if (_isRace && p.CompletedLaps == 0)
                {
                    string phase = snap.Session.Phase;
                    // Any phase but the three pre-start ones means the race is running and the
                    // brief is skipped.
                    raceUnderway = phase != alz.asu.nr() && phase != alz.asu.nS() && phase != alz.asu.ns();
                }
                if (!raceUnderway) SessionBrief(snap, p);
            }
        }
        else
        {
            _movingSince = null;
        }
        if (!_voiceReleased)
        {
            if (_speaker is not null) _speaker.HoldUntilDriving = true;
            return false;
        }
        return true;
    }

    // ---- session brief ----

    /// <summary>Builds the session brief from what's already live — track, laps, weather,
    /// forecast, position, tyres, fuel — and speaks it.</summary>
    private void SessionBrief(TelemetrySnapshot snap, PlayerSection p)
    {
        var s = snap.Session;
        // A lap total is trusted only from 1 to 9999; otherwise the minutes left are given, when
        // more than one.
        bool timed = s.TotalLaps > 0 && s.TotalLaps < 10000;
        float fpl = _fuelPerLap > 0 ? _fuelPerLap : p.FuelPerLap;
        bool wetTyres = p.Tyres.Compound.Contains(alz.asu.Nh(), StringComparison.OrdinalIgnoreCase)
                        || p.Tyres.RainTyres > 0;
        var brief = new VoiceLines.SessionBrief(
            Phase: _sessionPhase, Track: s.TrackName ?? alz.asu.I(),
            TotalLaps: timed ? s.TotalLaps : 0,
            MinutesLeft: s.SessionTimeLeft > 60f && !timed ? (int)(s.SessionTimeLeft / 60f) : 0,
            LapsLeft: timed ? Math.Max(0, s.TotalLaps - p.CompletedLaps) : 0, CompletedLaps: p.CompletedLaps, Position: p.Position,
            AirC: p.AirTemp, TrackC: p.RoadTemp, Weather: s.Weather ?? alz.asu.I(), RainIntensity: p.RainIntensity,
            TrackStatus: p.TrackStatus ?? alz.asu.I(), OnWets: wetTyres,
            FuelLaps: fpl > 0 && p.Fuel > 0 ? p.Fuel / fpl : 0f,
            Compound: p.Tyres.Compound ?? alz.asu.I(), RainIn10Min: s.RainIn10Min, RainIn30Min: s.RainIn30Min);
        this._lastRainIn10 = s.RainIn10Min; _lastRainIn30 = s.RainIn30Min;   // the brief spoke the first values; the forecast alert must not repeat them
        string line = VoiceLines.SessionBriefing(brief);
        if (line.Length == 0) return;
        _lastBriefAt = DateTime.Now;   // lower-priority lines hold back while the brief is fresh
        Announce(alz.asu.ef(), line);
    }

    // ---- forecast change ----

    private void RainForecastAlert(TelemetrySnapshot snap, PlayerSection p)
    {
        int new10 = snap.Session.RainIn10Min, new30 = snap.Session.RainIn30Min;
        if (new10 < 0 && new30 < 0) return;    // no forecast data
        // An unchanged forecast clears any pending change, so a flicker that resolves is never
        // spoken.
        if (new10 == this._lastRainIn10 && new30 == _lastRainIn30)
        {
            _forecastChangeSeenAt = DateTime.MinValue;
            return;
        }
        // Hold the FIRST change of a streak and need it to persist before announcing —
        // if it's a flicker it resolves back and nothing is said.
        // The brief seeds last-seen WITHOUT announcing, so a forecast already standing when the
        // car goes live is never spoken late.
        if (_forecastChangeSeenAt == DateTime.MinValue)
        {
            _forecastChangeSeenAt = DateTime.Now;
            return;
        }
        // A change must stand for 10 s before it is spoken; reverting sooner resets the hold at
        // the unchanged check.
        if (DateTime.Now - _forecastChangeSeenAt < TimeSpan.FromSeconds(10)) return;
        _forecastChangeSeenAt = DateTime.MinValue;
        bool wet = snap.Session.Weather == alz.asu.fT() || !(p.RainIntensity < 2);
        bool wetTyres = p.Tyres.Compound.Contains(alz.asu.Nh(), StringComparison.OrdinalIgnoreCase) || p.Tyres.RainTyres > 0;
        int? boxLap = null;
        if (_isRace && !wetTyres && new10 >= 3)
        {
            var est = PtPaceRef(p);
            if (est is float le && le > 0f)
            {
                // Laps run in ten minutes, at least one. A 90 s lap gives 600 / 90 = 6.67, rounded
                // to 7.
                int? remainEst = Math.Max(1, (int)Math.Round(600f / le));
                int? boxIn = WeatherAdvisor.AssessRainWindow(remainEst, null, wetTyres, p.RoadTemp > 0f ? p.RoadTemp : p.AirTemp).BoxLapForWets;
                if (boxIn is { } lapsToBox) boxLap = p.CompletedLaps + lapsToBox;
            }
        }
        // With no earlier forecast on record the first values are stored without a call.
        string line = this._lastRainIn10 < 0 && _lastRainIn30 < 0
            ? alz.asu.I()
            : VoiceLines.RainForecastCall(new10, new30, this._lastRainIn10, _lastRainIn30, wet, _isRace, boxLap);
        this._lastRainIn10 = new10; _lastRainIn30 = new30;
        if (line.Length > 0) Announce(alz.asu.eg(), line);
    }

    // ---- voice ----

    /// <summary>The single speak path: drops lower-priority lines while a fresh session brief
    /// holds the wire, then hands the rest to the speaker.</summary>
    private void Announce(string priority, string text)
    {
        if (_speaker is null) return;
        // Lines of this priority are dropped within 30 s of the brief.
        if (priority == alz.asu.EX() && DateTime.Now - _lastBriefAt < TimeSpan.FromSeconds(30)) return;
        _speaker.Speak(priority, text, BuildContextLine(), _sessionPhase, alz.asu.I());
    }
}
