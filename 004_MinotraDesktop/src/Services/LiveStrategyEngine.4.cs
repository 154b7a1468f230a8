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
    public CalibrationProfile? SessionMemory => dkn;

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
        if (djx <= 2 || djw <= 0f || p.Fuel <= 0f) return;
        float used = Math.Max(0f, djw - p.Fuel);
        // Refuelling leaves more than the start amount; that session is not recorded.
        if (used <= 0f) return;
        float perLap = used / djx;
        var fit = dfj.Fit();
        float falloff = fit is not null && fit.HasFit ? fit.FalloffPer10Laps : 0f;
        var (gameName, carName, trackName, compound, tempBand) = Identity(snap);
        if (trackName.Length == 0) return;
        dfh.Record(gameName, carName, trackName, compound, perLap, falloff, tempBand);
    }

    private string GameName(TelemetrySnapshot snap) => dhd.Length > 0 ? dhd : snap.GameId;

    /// <summary>Game, car, track (with layout), compound and temperature band of the running session.</summary>
    private (string Game, string Car, string Track, string Compound, string TempBand) Identity(TelemetrySnapshot snap)
    {
        string car = snap.Opponents?.Entries.FirstOrDefault(e => e.IsPlayer)?.CarModel ?? alz.asu.I();
        if (car.Length == 0) car = dhe;
        string track = (snap.Session.TrackName ?? alz.asu.I()).Trim();
        string layout = (snap.Session.TrackConfiguration ?? alz.asu.I()).Trim();
        // The layout is appended only when the track name doesn't already hold it, case aside.
        if (layout.Length > 0 && !track.Contains(layout, StringComparison.OrdinalIgnoreCase)) track = string.Concat(track, alz.asu.bc(), layout);
        if (track.Length == 0) track = dhf;
        // Road temperature is used when it reads above zero, air temperature otherwise.
        float temp = snap.Player.RoadTemp > 0f ? snap.Player.RoadTemp : snap.Player.AirTemp;
        return (GameName(snap), car, track, dhg, TemperatureBand.Of(temp));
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
        if (identityKey != dko)
        {
            dko = identityKey;
            dkn = dfh.Get(gameName, carName, trackName, compound, tempBand);
            dkp = false;
        }

        // dks lets each completed lap be recorded only once.
        if (p.LastLapTimeMs <= 0 || dir || diq || p.CompletedLaps == dks) return;
        dks = p.CompletedLaps;
        dkq.Add(p.LastLapTimeMs / 1000f);
        float best = p.BestLapTimeMs > 0 ? p.BestLapTimeMs / 1000f : 0f;
        if (best > 0f && (dkr <= 0f || best < dkr)) dkr = best;
        // Flushes on the 5th, 10th, 15th recorded lap.
        if (dkq.Count >= 5 && dkq.Count % 5 == 0) FlushSessionProfile();
    }

    /// <summary>Speaks the remembered profile once, with only the facts that are present.</summary>
    private void AnnounceCalibration(TelemetrySnapshot snap, PlayerSection p)
    {
        var c = dkn;
        if (c is null || !c.Known || dkp || dff is null) return;
        string phase = snap.Session.Phase;
        bool careful = phase == alz.asu.nr() || phase == alz.asu.nS() || phase == alz.asu.ns() || phase == alz.asu.nT();
        // In a race it waits for the first completed lap unless a pre-start phase is running;
        // outside a race it speaks at once.
        if (dho ? (!careful && p.CompletedLaps < 1) : p.CompletedLaps < 0) return;
        string? detail = CalibrationDetail();
        if (detail is null || detail.Length == 0) return;
        Announce(alz.asu.ef(), detail);
        dfg?.LogCall(snap.GameId, p.CompletedLaps, alz.asu.nt(), detail, alz.asu.I());
    }

    /// <summary>Stores the session's median lap, best lap, fuel rate, tyre falloff and pit loss
    /// under the current profile key.</summary>
    private void FlushSessionProfile()
    {
        if (dko.Length == 0) return;
        // The key must split into five '|' fields, passed on in the order Key received them; with
        // fewer, nothing is stored.
        string[] key = dko.Split('|');
        if (key.Length < 5) return;
        float medianLap = Median(dkq);
        float pitLoss = dfl.Measured.GetValueOrDefault();
        float fuelPerLap = dfm.PerLap is { } rate && rate > 0f ? rate : 0f;
        var fit = dfj.Fit();
        float falloff = fit is not null && fit.HasFit ? fit.FalloffPer10Laps : 0f;
        dfh.RecordSession(key[0], key[1], key[2], key[3], key[4], dhv.Length > 0 ? dhv : alz.asu.aF(), fuelPerLap, falloff, medianLap, dkr, pitLoss);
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
        var c = dkn;
        if (c is null || !c.Known || dkp) return null;
        var parts = new List<string>();
        if (c.FuelPerLap > 0f) parts.Add(c.FuelPerLap.ToString(alz.asu.Ho()) + alz.asu.nU());
        // Wear below 0.05 per ten laps is left unspoken.
        if (c.DegPer10Laps > 0.05f) parts.Add(alz.asu.nu() + c.DegPer10Laps.ToString(alz.asu.Ho()) + alz.asu.nV());
        if (c.PitLossSeconds > 0f) parts.Add(alz.asu.nv() + c.PitLossSeconds.ToString(alz.asu.BZ()) + alz.asu.mu());
        if (parts.Count == 0) return null;
        // Marked spoken only when something is said, so an empty profile can still be announced
        // once it fills.
        dkp = true;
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
        if (SelectedStops is { } n) { var cand = dju?.Candidates.FirstOrDefault(c => c.StopCount == n); if (cand?.Stints is { Count: > 0 }) return Math.Max(0, cand.Stints[0].Laps); }
        if (dga is null) return null;
        var s = dga.Stints.FirstOrDefault(st => st.OpenEnded || st.Stops == SelectedStops);
        return s is null ? null : Math.Max(0, s.Laps - djx);
    }

    private float LapTimeEstimateS(PlayerSection p)
    {
        // Upper median of dja when diq is set.
        if (diq && dja.Count > 0) return dja.OrderBy(v => v).ElementAt(dja.Count / 2);
        float current = p.LastLapTimeMs > 0 ? p.LastLapTimeMs / 1000f : p.BestLapTimeMs / 1000f;
        if (current > 0f) return current;
        var c = dkn;
        if (c is not null && c.LapSeconds > 0f) return c.LapSeconds;     // remembered session pace
        return c is not null && c.BestLapSeconds > 0f ? c.BestLapSeconds : 0f;
    }

    private float FuelPerLapEstimate(PlayerSection p)
    {
        if (!float.IsNaN(djw) && djw > 0f && p.Fuel > 0f) return Math.Max(0f, djw - p.Fuel);
        return 0f;
    }

    // ---- lap summary ----

    /// <summary>Every fourth recorded lap outside a race: the lap count and best lap, with the
    /// position and time left in one session type and the gap of recent laps to the best in others.</summary>
    private void LapSummaryCall(PlayerSection p)
    {
        if (dho) return;
        // A lap count that goes backwards starts the history over.
        if (p.CompletedLaps < N) dku.Clear();
        if (p.CompletedLaps == N) return;
        N = p.CompletedLaps;
        if (p.LastLapTimeMs <= 0 || p.CompletedLaps < 1) return;
        dku.Add(p.LastLapTimeMs);
        // Speaks on the 4th, 8th, 12th recorded lap.
        if (dku.Count % 4 != 0 || p.BestLapTimeMs <= 0) return;
        if (dhv == alz.asu.dm() && Coaching && dnm.HasReference) return;
        int laps = dku.Count;
        string best = VoiceLines.SpokenLapTime(p.BestLapTimeMs);
        string line;
        if (dhv == alz.asu.dN())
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
            double off = (dku.TakeLast(3).Average() - p.BestLapTimeMs) / 1000d;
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
        if (!dho) return;
        string phase = snap.Session.Phase ?? alz.asu.I();
        if (phase != dkv)
        {
            if (phase == alz.asu.nr() && !dkw)
            {
                dkw = true;
                Announce(alz.asu.eB(), VoiceLines.FormationCall(p.Position));
            }
            else if (phase == alz.asu.ns() && !dkx)
            {
                dkx = true;
                Announce(alz.asu.eB(), VoiceLines.LightsCall());
            }
            else if (phase == alz.asu.OF() && !dky && p.CompletedLaps == 0)
            {
                string previous = dkv;
                // Green is only called after a pre-start phase, so a session joined already at
                // green stays silent.
                if (previous == alz.asu.ns() || previous == alz.asu.nr() || previous == alz.asu.nS())
                {
                    dky = true;
                    dil.Reset();
                    Announce(alz.asu.eB(), VoiceLines.GreenCall());
                }
            }
            dkv = phase;
        }
        // O keeps the last known position before the first lap completes, which the finish call
        // and debrief use as the grid slot.
        if (p.CompletedLaps == 0 && p.Position > 0) O = p.Position;
    }

    /// <summary>Last-lap, finish and post-race debrief calls of a race.</summary>
    private void FinishCalls(TelemetrySnapshot snap, PlayerSection p)
    {
        if (!dho) return;
        // While laps remain and the line has not been crossed under the chequered flag, any
        // earlier finish is undone so a later finish can still be spoken.
        if (diw > 0 && !dlb)
        {
            dla = false;
            if (dff is not null) dff.Window.RaceOver = false;
        }
        if (dlc is { } debriefAt && DateTime.Now >= debriefAt)
        {
            dlc = null;
            Announce(alz.asu.eE(), VoiceLines.PostRaceDebrief(new PostRaceFacts(
                p.Position, O, p.BestLapTimeMs, p.CompletedLaps, dil.StopsMade,
                dmi.Count(e => e.Item1.PlayerInvolved),
                dmi.Count(e => !e.Item1.PlayerInvolved))));
        }
        bool chequered = snap.Session.Phase == alz.asu.BR() || p.Flag == alz.asu.BR();
        // o holds the lap count at the first sight of the chequered flag; below zero means it has
        // not been seen.
        if (chequered && o < 0) o = p.CompletedLaps;
        // One last-lap call per race: on the lap counter reaching one without a chequered flag, or
        // on the lap where the chequered flag first showed, and only once at least one lap is
        // complete.
        if (((diw == 1 && !chequered) || (chequered && p.CompletedLaps == o)) && !dkz && !dla && p.CompletedLaps >= 1)
        {
            dkz = true;
            P = p.CompletedLaps;
            Announce(alz.asu.Ey(), VoiceLines.LastLapCall(p.Position, chequered));
        }
        // Crossing the line after the chequered flag is known only once the lap count passes o.
        if (chequered && o >= 0 && p.CompletedLaps > o) dlb = true;
        // The finish is spoken once, when the lap counter hits zero or the line is crossed under
        // the chequered flag.
        if (!(diw == 0 || dlb) || dla) return;
        dla = true;
        Announce(alz.asu.FL(), VoiceLines.FinishCall(p.Position, O));
        if (dff is not null) dff.Window.RaceOver = true;
        // The debrief fires 20 s later, on a later pass through the check above.
        dlc = DateTime.Now.AddSeconds(20);
    }

    // ---- pit lane ----

    private void PitLaneCalls(PlayerSection p)
    {
        // Entering the lane rearms the speeding warning, so it can sound once per visit.
        if (p.InPitLane && !dld)
        {
            dle = false;
            Announce(alz.asu.ec(), VoiceLines.PitEntryCall(p.PitLimiterOn));
        }
        dld = p.InPitLane;
        // Speeding means above 85 km/h with the limiter off, outside the box.
        if (p.InPitLane && !p.PitLimiterOn && p.SpeedKmh > 85f && !dle && !p.InPitBox)
        {
            dle = true;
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
        if (dlg) return true;
        // Phase changes are still tracked while the voice is held, so the start calls keep their
        // order.
        RaceStartCalls(snap, p);
        // Speed must stay above 15 km/h for two seconds; dropping below restarts the wait.
        if (p.SpeedKmh > 15f)
        {
            dlh ??= DateTime.Now;
            if (DateTime.Now - dlh.Value >= TimeSpan.FromSeconds(2))
            {
                dlg = true;
                if (dff is not null) dff.HoldUntilDriving = false;
                bool raceUnderway = false;
                if (dho && p.CompletedLaps == 0)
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
            dlh = null;
        }
        if (!dlg)
        {
            if (dff is not null) dff.HoldUntilDriving = true;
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
        float fpl = div > 0 ? div : p.FuelPerLap;
        bool wetTyres = p.Tyres.Compound.Contains(alz.asu.Nh(), StringComparison.OrdinalIgnoreCase)
                        || p.Tyres.RainTyres > 0;
        var brief = new VoiceLines.SessionBrief(
            sessionType: dhv, track: s.TrackName ?? alz.asu.I(),
            totalLaps: timed ? s.TotalLaps : 0,
            timeMin: s.SessionTimeLeft > 60f && !timed ? (int)(s.SessionTimeLeft / 60f) : 0,
            remaining: timed ? Math.Max(0, s.TotalLaps - p.CompletedLaps) : 0, completed: p.CompletedLaps, position: p.Position,
            airC: p.AirTemp, roadC: p.RoadTemp, weather: s.Weather ?? alz.asu.I(), rain: p.RainIntensity,
            flag: p.TrackStatus ?? alz.asu.I(), wetTyres: wetTyres,
            lapsOfFuel: fpl > 0 && p.Fuel > 0 ? p.Fuel / fpl : 0f,
            compound: p.Tyres.Compound ?? alz.asu.I(), rain10: s.RainIn10Min, rain30: s.RainIn30Min);
        this.p = s.RainIn10Min; Q = s.RainIn30Min;   // the brief spoke the first values; the forecast alert must not repeat them
        string line = VoiceLines.SessionBriefing(brief);
        if (line.Length == 0) return;
        dli = DateTime.Now;   // lower-priority lines hold back while the brief is fresh
        Announce(alz.asu.ef(), line);
    }

    // ---- forecast change ----

    private void RainForecastAlert(TelemetrySnapshot snap, PlayerSection p)
    {
        int new10 = snap.Session.RainIn10Min, new30 = snap.Session.RainIn30Min;
        if (new10 < 0 && new30 < 0) return;    // no forecast data
        // An unchanged forecast clears any pending change, so a flicker that resolves is never
        // spoken.
        if (new10 == this.p && new30 == Q)
        {
            dlj = DateTime.MinValue;
            return;
        }
        // Hold the FIRST change of a streak and need it to persist before announcing —
        // if it's a flicker it resolves back and nothing is said.
        // The brief seeds last-seen WITHOUT announcing, so a forecast already standing when the
        // car goes live is never spoken late.
        if (dlj == DateTime.MinValue)
        {
            dlj = DateTime.Now;
            return;
        }
        // A change must stand for 10 s before it is spoken; reverting sooner resets the hold at
        // the unchanged check.
        if (DateTime.Now - dlj < TimeSpan.FromSeconds(10)) return;
        dlj = DateTime.MinValue;
        bool wet = snap.Session.Weather == alz.asu.fT() || !(p.RainIntensity < 2);
        bool wetTyres = p.Tyres.Compound.Contains(alz.asu.Nh(), StringComparison.OrdinalIgnoreCase) || p.Tyres.RainTyres > 0;
        int? boxLap = null;
        if (dho && !wetTyres && new10 >= 3)
        {
            var est = LapTimeEstimateSec(p);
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
        string line = this.p < 0 && Q < 0
            ? alz.asu.I()
            : VoiceLines.RainForecastCall(new10, new30, this.p, Q, wet, dho, boxLap);
        this.p = new10; Q = new30;
        if (line.Length > 0) Announce(alz.asu.eg(), line);
    }

    // ---- voice ----

    /// <summary>The single speak path: drops lower-priority lines while a fresh session brief
    /// holds the wire, then hands the rest to the speaker.</summary>
    private void Announce(string priority, string text)
    {
        if (dff is null) return;
        // Lines of this priority are dropped within 30 s of the brief.
        if (priority == alz.asu.EX() && DateTime.Now - dli < TimeSpan.FromSeconds(30)) return;
        dff.Speak(priority, text, Detail(), dhv, alz.asu.I());
    }
}
