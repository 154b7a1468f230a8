using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>
/// The <b>live</b> engineer — calls that can only be made while the car is on track:
/// the end of the session, flags, slow cars ahead, the lap coach, split deltas,
/// hot tyres, attack and defend gaps, time or laps to go, a faster class behind,
/// rivals pitting and incidents.
/// </summary>
public sealed partial class LiveStrategyEngine : IDisposable
{
    /// <summary>Mute the engineer for this long.</summary>
    public void MuteEngineer(double seconds) => _speaker?.MuteFor(TimeSpan.FromSeconds(seconds));

    /// <summary>Turn the engineer's voice back on now.</summary>
    public void UnmuteEngineer() => _speaker?.Window.Unmute();

    /// <summary>How much of the mute is left (zero when live).</summary>
    public TimeSpan EngineerMutedFor => _speaker?.Window.MutedFor ?? TimeSpan.Zero;

    // ── End of session, from the game's own flag + laps ─────────────────────

    private void OnSessionCall(TelemetrySnapshot s, PlayerSection P)
    {
        if (_isRace) return;
        float left = s.Session.SessionTimeLeft > 0 ? s.Session.SessionTimeLeft : P.SessionTimeLeft;
        // The flag latches once the clock has been seen above zero, so a session whose clock never
        // ran is not declared over by a zero reading.
        if (left > 0) _sessionClockSeen = true;

        // The game's own flag or phase ends it; a timed session also ends once
        // its clock, seen running, has run out.
        bool over = s.Session.Phase == alz.asu.BR()
                 || P.Flag == alz.asu.BR()
                 || (_sessionClockSeen && left <= 0);

        // The lap count is stored before the returns below, so a crossing made in the pit lane is
        // used up and not replayed on a later tick.
        bool newLap = P.CompletedLaps != _lastSessionCallLap;
        _lastSessionCallLap = P.CompletedLaps;
        if (!newLap || P.InPitLane || _sessionEndCalled) return;

        if (over)
        {
            _sessionEndCalled = true;
            bool won = Classify(s) == alz.asu.Ne();
            Announce(alz.asu.eH(), VoiceLines.SessionEndCall(won, P.Position, P.BestLapTimeMs));
        }
        else if (!_sessionLastLapCalled && left > 0 && PtPaceRef(P) is float need && left < need)
        {
            _sessionLastLapCalled = true;
            Announce(alz.asu.Ey(), VoiceLines.SessionLastLapCall(Classify(s) == alz.asu.Ne()));
        }
    }

    // A yellow shown to the player is called once when it comes out; then the
    // nearest crawling car on track ahead.
    private void OnFlagCall(TelemetrySnapshot s, PlayerSection P)
    {
        DateTime now = DateTime.Now;
        // Called only on the change to this flag, only when the game gives no yellow sectors or
        // distance, and at most every 20 s.
        if (!P.InPitLane && P.Flag == alz.asu.BQ() && _lastFlag != alz.asu.BQ()
            && s.Session.YellowSectors.Length == 0 && s.Session.YellowDistanceM < 0
            && now - _lastYellowCallTime >= TimeSpan.FromSeconds(20) && !OwnIncident)
        {
            Announce(alz.asu.Fk(), VoiceLines.YellowFlagShown());
            _lastYellowCallTime = now;
        }
        // The previous flag is updated on every tick, so the change is found on the next one.
        _lastFlag = P.Flag;

        // The speed tracker is fed before the early returns so its readings stay current;
        // TickCount64 is monotonic, unlike the wall clock.
        if (s.Opponents is not null)
            _opponentSpeeds.Update(s.Opponents.Entries, System.Environment.TickCount64 / 1000.0);

        if (s.Opponents is null || P.InPitLane || P.SpeedKmh < 80 || s.Session.TrackLengthM <= 0) return;
        string phase = s.Session.Phase;
        if (phase == alz.asu.nr() || phase == alz.asu.ns() || phase == alz.asu.nS()) return;

        if (now - _lastRivalCall < TimeSpan.FromSeconds(6)) return; // one call at a time
        if (OwnIncident) return;

        float mine = ClassTraffic.Fraction(P.TrackPosition);
        if (mine < 0 || mine > 1) return;

        OpponentEntry? found = null;
        float best = float.MaxValue, bestKmh = 0;
        foreach (var e in s.Opponents.Entries)
        {
            if (e.IsPlayer) continue;
            string ps = e.PitStatus;
            if (ps == alz.asu.Pc() || ps == alz.asu.Pp() || ps == alz.asu.PQ()) continue;
            float? kmh = _opponentSpeeds.Kmh(e);
            // Crawling means under 50 km/h and under 40% of the player's speed, so at 100 km/h a
            // car must be below 40 km/h; a car with no reading yet is skipped.
            if (kmh is null or < 0 or >= 50 || kmh >= P.SpeedKmh * 0.4f) continue;   // only cars that are crawling
            // Wrap past the line: mine 0.95 and theirs 0.05 gives -0.9 + 1 = 0.1 ahead, or 500 m
            // on a 5000 m track.
            float aheadBy = ClassTraffic.Fraction(e.TrackPositionPercent) - mine;
            if (aheadBy < 0) aheadBy += 1;
            float m = aheadBy * s.Session.TrackLengthM;
            if (m is < 20 or > 600 || m >= best) continue;       // within 20–600 m and the closest one so far
            long ck = e.CarId >= 0 ? e.CarId : e.RaceNumber * 1000L + e.Index;
            if (_rivalCallTimes.TryGetValue(ck, out var last) && now - last < TimeSpan.FromSeconds(30)) continue; // per car, once per 30 s
            found = e; best = m; bestKmh = kmh.Value;
        }
        if (found is null) return;

        _rivalCallTimes[found.CarId >= 0 ? found.CarId : found.RaceNumber * 1000L + found.Index] = now;
        _lastRivalCall = now;
        Announce(alz.asu.EZ(), VoiceLines.SlowCarAhead(best, bestKmh < 5));
    }

    /// <summary>The coach's current mood; the no-engine case reads neutral.</summary>
    string CoachMood => CoachStyle.Normalize(_speaker?.Writer?.Mood);

    /// <summary>The session phase the engineer is working to.</summary>
    public string Phase => _sessionPhase;

    /// <summary>Is the coach up to speaking in this phase? The radio must be on,
    /// the coach role set for the phase, and the voice not silenced.</summary>
    bool Coaching => _speaker is { Enabled: true }
        && _speaker.RolesFor(_sessionPhase).HasFlag(RadioRole.Coach)
        && _speaker.Window.Level != Chattiness.Silent;

    /// <summary>Where a track+car+game's coach notes live on disk.</summary>
    static string CoachNotesPath(string key) =>
        Path.Combine(Telemetry.Core.AppPaths.Root, alz.asu.Kt(), key + alz.asu.EO());

    // ── The lap coach ───────────────────────────────────────────────────────

    private void VoiceLapCoachCalls(TelemetrySnapshot s, PlayerSection P, float frac)
    {
        string car = s.Opponents?.Entries.FirstOrDefault(e => e.IsPlayer)?.CarModel ?? alz.asu.I();
        string track = LapCoach.KeyFor(s.GameId, s.Session.TrackName ?? alz.asu.I(),
                                       s.Session.TrackConfiguration ?? alz.asu.I(), car);
        if (track != _coachKey)
        {
            // A new key is adopted only once the track name is known; until then the old key and
            // its state stay.
            if ((s.Session.TrackName ?? alz.asu.I()).Length > 0)
            {
                // A new track+car+game: start over and restore its saved reference lap.
                _coachKey = track;
                _lapCoach.Reset();
                _coachAdvice = null; _coachStrikes = 0; _coachIntroduced = false; _lastProgressCleanLaps = 0;
                string notesPath = CoachNotesPath(track);
                if (_lapCoach.ImportReference(LapCoach.Load(notesPath)))
                    Telemetry.Core.AppLog.Info(alz.asu.pB() + _lapCoach.ReferenceLapS.ToString(alz.asu.iS()) + alz.asu.pb() + track);
            }
        }
        LapReview? review = _lapCoach.Sample(P.CompletedLaps, frac, P.CurrentLapTimeMs, P.SpeedKmh, P.Gas, P.Brake,
            P.WheelsOffTrack > 2, P.InPitLane, s.Session.TrackLengthM);
        if (_lapCoach.ReferenceChanged && _coachKey.Length > 0)
        {
            var notes = _lapCoach.ExportReference();
            if (notes is not null)
            {
                string notesPath = CoachNotesPath(_coachKey);
                // The write is not awaited, so the tick never waits on the disk.
                _ = System.Threading.Tasks.Task.Run(() => LapCoach.Save(notesPath, notes));
            }
        }
        if (!Coaching)
        {
            // The pending live corner is still taken, and dropped, while coaching is off.
            _lapCoach.TakeLive();
            return;
        }

        // Introduce the coach once, when the car first moves on a known track.
        if (!_coachIntroduced && P.SpeedKmh > 30 && _coachKey.Length > 0)
        {
            _coachIntroduced = true;
            string refSpoken = _lapCoach.HasReference
                ? alz.asu.pc() + VoiceLines.SpokenLapTime((int)(_lapCoach.ReferenceLapS * 1000)) + alz.asu.pD()
                : alz.asu.pC();
            _speaker!.Speak(alz.asu.eI(),
                CoachStyle.Wrap(CoachMood, alz.asu.Jm(), refSpoken),
                alz.asu.pd() + (_lapCoach.HasReference
                    ? alz.asu.pe() + _lapCoach.ReferenceLapS.ToString(alz.asu.iS()) + alz.asu.pF()
                    : alz.asu.pE()), _sessionPhase,
                _lapCoach.HasReference
                    ? alz.asu.pG() + _lapCoach.ReferenceLapS.ToString(alz.asu.iS()) + alz.asu.pg()
                    : alz.asu.pf());
        }

        CornerLive? live = _lapCoach.TakeLive();
        if (live is not null)
            VoiceLiveCall(live, P.CompletedLaps);
        if (review is not null)
            VoiceLapCall(review);
    }

    private void VoiceLiveCall(CornerLive live, int lap)
    {
        bool chatty = _speaker!.Window.Level == Chattiness.Chatty;
        var advice = LapCoach.AdviseLive(live, _coachAdvice, chatty, CoachMood);
        if (advice is null) return;

        bool sameSpot = _coachAdvice?.Corner == live.Corner.Number;
        // A new corner gets one live call per lap; more advice on the same corner as the last one
        // is not limited.
        if (!sameSpot && _lastLiveCoachLap == lap) return;  // one live call a lap, then the debrief's turn
        if (!sameSpot) _lastLiveCoachLap = lap;

        _speaker.Speak(alz.asu.ea(), advice.Spoken, alz.asu.pH() + CoachMood + alz.asu.ph(), _sessionPhase, advice.Facts);
    }

    private void VoiceLapCall(LapReview review)
    {
        string mood = CoachMood;
        CoachProgress? progress = _lapCoach.Progress();
        // Every four clean laps, a progress read takes the place of the lap debrief.
        if (progress is not null && _lapCoach.CleanLaps >= _lastProgressCleanLaps + 4)
        {
            _lastProgressCleanLaps = _lapCoach.CleanLaps;
            var push = LapCoach.ProgressAdvice(progress, mood);
            // A logging failure is swallowed so it cannot stop the spoken call.
            try { _log?.LogCall(State.GameId, review.Lap, alz.asu.eI(), push.Facts, alz.asu.I()); } catch { }
            _speaker!.Speak(alz.asu.eI(), push.Spoken, PackageReview(review, push.Facts, progress), _sessionPhase, push.Facts);
            return;
        }

        var advice = LapCoach.Advise(review, _coachAdvice, _lastCoachSuppression, mood);
        if (advice is null)
        {
            // Clean but nothing more to say → the car is the limit.
            if (++_coachStrikes >= 3 && review.Clean && review.ReferenceS - review.IdealS >= 0.2f)
            {
                _coachStrikes = 0;
                var worst = review.Corners
                    .OrderByDescending(c => c.LostS).Take(2)
                    .Select(LapCoach.NameCorner).ToList();
                string lab = alz.asu.pI() + VoiceLines.SpokenGap(review.ReferenceS - review.IdealS) + alz.asu.bc()
                           + alz.asu.pi() + string.Join(alz.asu.HK(), worst) + alz.asu.Cx();
                _speaker!.Speak(alz.asu.eI(),
                    CoachStyle.Wrap(mood, alz.asu.Kj(), lab),
                    PackageReview(review, alz.asu.pJ() + review.IdealS.ToString(alz.asu.iS()) + alz.asu.pj()
                        + review.ReferenceS.ToString(alz.asu.iS()) + alz.asu.pF(), progress),
                    _sessionPhase, alz.asu.pK() + review.IdealS.ToString(alz.asu.iS()) + alz.asu.pk()
                        + review.ReferenceS.ToString(alz.asu.iS()) + alz.asu.pL() + alz.asu.pl()
                        + string.Join(alz.asu.HK(), review.Corners.OrderByDescending(c => c.LostS).Take(2).Select(LapCoach.NameCorner))
                        + alz.asu.Cx());
            }
            return;
        }
        _coachStrikes = 0;
        // Only these two kinds are kept as the last advice, with the time lost at that corner (0
        // if the corner is missing), for the next lap's advice to compare against.
        if (advice.Kind == alz.asu.Jo() || advice.Kind == alz.asu.JR())
        {
            _coachAdvice = advice;
            _lastCoachSuppression = review.Corners.FirstOrDefault(c => c.Number == advice.Corner)?.LostS ?? 0;
        }

        try { _log?.LogCall(State.GameId, review.Lap, alz.asu.eI(), advice.Facts, alz.asu.I()); } catch { }
        _speaker!.Speak(alz.asu.eI(), advice.Spoken, PackageReview(review, advice.Facts, progress), _sessionPhase,
            advice.Kind + alz.asu.bg() + advice.Cause + alz.asu.pM() + advice.Facts);
    }

    /// <summary>What the coach found on the lap, as the facts behind a call:
    /// mood, lap and reference times, the verdict, the corners off balance and
    /// the progress read — at most 700 characters.</summary>
    private string PackageReview(LapReview review, string verdict, CoachProgress? progress)
    {
        string steer = string.Join(alz.asu.pm(),
            review.Corners.Where(c => c.Steering is SteeringVerdict.Understeer or SteeringVerdict.Oversteer)
                          .Select(c => $"{LapCoach.NameCorner(c)} {c.Steering.ToString().ToLowerInvariant()}"));
        string packageFacts = alz.asu.pN() + CoachMood + alz.asu.pn() + review.Lap + alz.asu.bc()
            + review.LapS.ToString(alz.asu.iS()) + alz.asu.pj() + review.ReferenceS.ToString(alz.asu.iS()) + alz.asu.FQ()
            + (_lapCoach.ReferenceFromEarlier ? alz.asu.pO() : alz.asu.I())
            + alz.asu.Hi()
            + verdict
            + alz.asu.bc()
            + (review.Corners.Count > 0 ? alz.asu.po() + (steer.Length > 0 ? steer : alz.asu.pP()) + alz.asu.Hi() : alz.asu.I())
            + progress?.Facts;
        // Cut hard at 700 characters, even mid-word.
        return packageFacts.Length <= 700 ? packageFacts : packageFacts.Substring(0, 700);
    }

    /// <summary>How close a car behind must be, in seconds, for the defend call.</summary>
    public float CarBehindAlertSeconds
    {
        get => _carBehindAlertSeconds;
        set => _carBehindAlertSeconds = value;
    }

    /// <summary>The per-tick watchers. <c>t</c> is the car's lap fraction (-1 when
    /// it isn't known) — it drives the lap coach and the split calls.</summary>
    private void Analyse(TelemetrySnapshot s, PlayerSection P)
    {
        float t = P.TrackPosition is >= 0 and <= 1 ? P.TrackPosition : -1;
        _lapDelta.Sample(P.CompletedLaps, t, P.CurrentLapTimeMs, P.LastLapTimeMs, P.BestLapTimeMs, P.InPitLane);
        VoiceLapCoachCalls(s, P, t);

        if (P.InPitLane || t < 0) return;

        // Split calls — once per lap at each third.
        int third = t >= (2f / 3) ? 2 : t >= (1f / 3) ? 1 : 0;
        // A new lap resets the third to 0, and the third only moves up, so calls come at the 1/3
        // and 2/3 marks, each at most once a lap.
        if (_splitLap != P.CompletedLaps) { _splitLap = P.CompletedLaps; _lastSplit = 0; }
        if (third > _lastSplit)
        {
            _lastSplit = third;
            if (_lapDelta.DeltaNow(t, P.CurrentLapTimeMs) is float d)
            {
                Chattiness level = _speaker!.Window.Level;
                // Big means 0.25 s gained or 0.8 s lost; moved needs 0.3 s of change from the last
                // spoken delta, and NaN counts as moved.
                bool big = d <= -0.25f || d >= 0.8f;
                bool moved = float.IsNaN(_lastSpokenDelta) || Math.Abs(d - _lastSpokenDelta) >= 0.3f;
                // chatty calls the small ones too; normal only the big ones
                if ((level == Chattiness.Chatty || (level == Chattiness.Normal && big))
                    && moved
                    && _lastSplitCallLap != P.CompletedLaps)
                {
                    // Both marks are checked, but this lap stamp allows only one split call per
                    // lap.
                    _lastSplitCallLap = P.CompletedLaps; _lastSpokenDelta = d;
                    Announce(alz.asu.ei(), VoiceLines.SplitCall(d, _isRace));
                }
            }
        }

        // Tyre temp — core temperatures when the game reports them, else surface.
        var corePerCorner = P.Tyres.TyreCoreTemperature;
        // Core temperatures are used only when all four are present and at least one is positive.
        float[]? tp = corePerCorner is { Length: 4 } && corePerCorner.Any(v => v > 0)
            ? corePerCorner
            : P.Tyres.TyreTemp;
        if (!P.Tyres.Compound.Contains(alz.asu.Nh(), StringComparison.OrdinalIgnoreCase)
            && P.Tyres.RainTyres <= 0
            && tp is { Length: 4 })
        {
            float hottest = tp.Max();
            if (hottest is > 110 and < 200)   // Celsius; hot, yet a real reading
            {
                // The reading must stay hot for 15 s in a row; any cool or missing reading
                // restarts the wait.
                if (_hotTyresSince == DateTime.MinValue) _hotTyresSince = DateTime.Now;
                if (DateTime.Now - _hotTyresSince > TimeSpan.FromSeconds(15)
                    && DateTime.Now - _lastHotTyresCall > TimeSpan.FromMinutes(3))
                {
                    _lastHotTyresCall = DateTime.Now;
                    // The hottest corner's index is 0–3; on a tie, the first one is taken.
                    int worst = Array.IndexOf(tp, tp.Max());
                    Announce(alz.asu.eC(), VoiceLines.HotTyresCall(worst));
                }
            }
            else _hotTyresSince = DateTime.MinValue;
        }
        else _hotTyresSince = DateTime.MinValue;

        if (!_isRace || P.CompletedLaps < 1) return;

        DateTime now = DateTime.Now;
        // The same 5 s idle gate holds back both the attack and the defend calls.
        bool attackIdle = now - _lastFuelWarning > TimeSpan.FromSeconds(5);

        // Attack: a clear gap ahead arms the call, closing it in speaks it.
        if (P.GapAhead >= 1.3f)
            _attackArmed = true;

        // Hysteresis: the gap must first open to 1.3 s, then close to 0.2–1.0 s; the flag is
        // cleared on speaking, so the gap must open again before a repeat.
        if (_attackArmed && attackIdle && P.GapAhead is >= 0.2f and < 1f && P.Position > 1
            && now - _lastAttackCall > TimeSpan.FromSeconds(45))
        {
            _attackArmed = false; _lastAttackCall = now;
            Announce(alz.asu.Fj(), VoiceLines.AttackCall(P.GapAhead));
        }

        // Defend: the same two gates for a car closing in behind.
        if (P.GapBehind >= CarBehindAlertSeconds + 0.3f)
            _defendArmed = true;

        // With a 1.0 s alert, the call is armed at 1.3 s and fires between 0.2 and 1.0 s.
        if (_defendArmed && attackIdle && P.GapBehind >= 0.2f && P.GapBehind < CarBehindAlertSeconds
            && now - _lastDefendCall > TimeSpan.FromSeconds(45))
        {
            _defendArmed = false; _lastDefendCall = now;
            Announce(alz.asu.FJ(), VoiceLines.DefendCall(P.GapBehind));
        }

        // Zero or negative gaps are not stored; the last positive one stays.
        if (P.GapAhead > 0) _lastGapAhead = P.GapAhead;
        if (P.GapBehind > 0) _lastGapBehind = P.GapBehind;
    }

    // Minutes to go in a timed race (20, 10, 5), laps to go in a lap race
    // (10, 5), each with the fuel verdict.
    private void OnTimeToGo(TelemetrySnapshot s, PlayerSection P)
    {
        float left = s.Session.SessionTimeLeft;
        // The last time left is still tracked while no call is made, so a mark passed in the pits
        // is not called on leaving.
        if (!_isRace || P.InPitLane)
        {
            _lastTimeLeft = left;
            return;
        }

        int totalLaps = s.Session.TotalLaps;
        // A lap count of 10000 or more is treated as a timed race.
        bool lapBased = totalLaps > 0 && totalLaps < 10000;
        string? call = null;
        if (!lapBased && left > 0 && _lastTimeLeft > 0)
        {
            // A mark is called when the previous and current readings straddle it; if one tick
            // crosses several, the last one in the list wins.
            foreach (int minutes in new[] { 20, 10, 5 })
                if (_lastTimeLeft > minutes * OverrideHoldSeconds && left <= minutes * OverrideHoldSeconds)
                    call = VoiceLines.MinutesToGo(minutes);
        }
        else if (lapBased && (_lapsRemaining == 5 || _lapsRemaining == 10) && _lapsRemaining != _lastLapsToGoMark && P.CompletedLaps >= 1)
        {
            // Each lap mark (10, then 5) is called once.
            _lastLapsToGoMark = _lapsRemaining;
            call = VoiceLines.LapsToGo(_lapsRemaining);
        }
        _lastTimeLeft = left;
        if (call is null) return;

        Announce(alz.asu.eb(), call + alz.asu.bc() + VoiceLines.FuelVerdict(P.Fuel, _fuelPerLap, _lapsRemaining));
    }

    // A faster class closing in behind, once per 40 s at most.
    private void OnFasterClassBehind(TelemetrySnapshot s, PlayerSection P)
    {
        if (s.Opponents is null || P.InPitLane || P.SpeedKmh < 60) return;
        if (DateTime.Now - _lastFasterClassCall < TimeSpan.FromSeconds(40)) return;

        var behind = ClassTraffic.FasterClassBehind(s.Opponents.Entries, P.TrackPosition, s.Session.TrackLengthM, 3f, _opponentSpeeds.Kmh, P.SpeedKmh);
        if (behind is null) return;

        _lastFasterClassCall = DateTime.Now;
        Announce(alz.asu.eK(), VoiceLines.FasterClassCall(behind.Value.Item1, behind.Value.Item2, behind.Value.Item3));
    }

    // A rival just ahead, just behind or leading has gone into the pits —
    // called once per car per two minutes, in the player's own class.
    private void OnOpponentPit(TelemetrySnapshot s, PlayerSection P)
    {
        if (s.Opponents is null) return;

        OpponentEntry? me = s.Opponents.Entries.FirstOrDefault(e => e.IsPlayer);
        bool multiClass = ClassTraffic.IsMultiClass(s.Opponents.Entries);
        foreach (var e in s.Opponents.Entries)
        {
            if (e.IsPlayer) continue;
            int car = e.CarId < 0 ? e.RaceNumber : e.CarId;
            string ps = e.PitStatus;
            bool inPit = ps == alz.asu.Pc() || ps == alz.asu.Pp();
            // Pit state is stored for every car before any filter, so "just went in" is always
            // judged against the previous tick.
            bool wasInPit = _carInPit.TryGetValue(car, out bool was) && was;
            _carInPit[car] = inPit;

            if (!inPit || wasInPit || !_isRace || P.CompletedLaps < 1 || P.InPitLane || me is null) continue;
            if (multiClass && e.ClassName != me.ClassName) continue;

            int myPos = multiClass && me.PositionInClass > 0 ? me.PositionInClass : P.Position;
            int theirPos = multiClass && e.PositionInClass > 0 ? e.PositionInClass : e.Position;
            // The leader is named only when the player is third or lower; at second, the leader is
            // already the car ahead.
            string? who = theirPos == myPos - 1 ? alz.asu.nf()
                        : theirPos == myPos + 1 ? alz.asu.Of()
                        : theirPos == 1 && myPos > 2 ? alz.asu.pp()
                        : null;
            if (who is null) continue;

            if (_carPitCallTimes.TryGetValue(car, out var last) && DateTime.Now - last < TimeSpan.FromMinutes(2)) continue;
            _carPitCallTimes[car] = DateTime.Now;
            Announce(alz.asu.ek(), VoiceLines.OpponentPitCall(who, e.DriverName));
        }
    }

    // Incidents among the player's rivals, the nearest one first, once per 10 s.
    private void OnIncidents(TelemetrySnapshot s, PlayerSection P)
    {
        if (s.Opponents is null || s.Opponents.IsStale) return;

        // The tracker is updated before the gates, so it sees every fresh snapshot.
        var incidents = _incidentWatch.Update(s.Opponents.Entries, System.Environment.TickCount64 / 1000.0);
        if (incidents.Count == 0 || !_isRace || P.CompletedLaps < 1) return;
        string phase = s.Session.Phase;
        if (phase == alz.asu.nr() || phase == alz.asu.ns() || phase == alz.asu.nS()) return;
        if (DateTime.Now - _lastIncidentWatchCall < TimeSpan.FromSeconds(10)) return;

        OpponentEntry? me = s.Opponents.Entries.FirstOrDefault(e => e.IsPlayer);
        bool multiClass = ClassTraffic.IsMultiClass(s.Opponents.Entries);
        int myPos = multiClass && me is not null && me.PositionInClass > 0 ? me.PositionInClass : P.Position;

        var pick = incidents
            .Where(i => !multiClass || i.Car.ClassName == me?.ClassName)
            .Select(i =>
            {
                int theirPos = multiClass && i.Car.PositionInClass > 0 ? i.Car.PositionInClass : i.Car.Position;
                string? who = theirPos == myPos - 1 ? alz.asu.nf()
                            : theirPos == myPos + 1 ? alz.asu.Of()
                            : theirPos == 1 && myPos > 2 ? alz.asu.pp()
                            : null;
                return (Incident: i, Position: theirPos, Who: who);
            })
            .Where(x => x.Who is not null)
            .OrderBy(x => x.Position)
            .FirstOrDefault();
        // When nothing qualifies, the default tuple's name is null.
        if (pick.Who is null) return;

        string call = VoiceLines.IncidentCall(pick.Incident.Kind, pick.Who, pick.Incident.Car.DriverName, pick.Position,
            VoiceLines.WhereOnLap(pick.Incident.LapFrac, _lapCoach.Corners));
        // An empty line is not spoken and does not restart the 10 s wait.
        if (call.Length == 0) return;

        _lastIncidentWatchCall = DateTime.Now;
        Announce(alz.asu.eF(), call);
    }
}
