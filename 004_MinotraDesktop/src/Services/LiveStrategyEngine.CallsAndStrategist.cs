/*
 * Turns live telemetry and the engine's shared State into status text, spoken calls and brain
 * inputs for the driver during a session. BuildContextLine and BuildAdviceNote build a short
 * status line from State, the latest player section and the advice note kept under _sync.
 * RequestStrategistAdvice checks a series of gates, allows at most one strategist request per
 * completed lap and runs it on a pool thread. OnStrategistAnswer then stores the answer under the
 * same lock and announces it. AnnounceCall throttles repeats before it speaks, logs and raises
 * Changed, while ApplyCarCondition, BuildFuelCall and the Build helpers turn car, track, penalty
 * and fuel readings into calls.
 */
using Minotra.Desktop.Localisation;
using Minotra.Domain.Data;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Telemetry.Core;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

public sealed partial class LiveStrategyEngine : IDisposable
{
    /// <summary>
    /// Joins the main parts with alz.asu.Ft(), then appends the gap entries and the status entries,
    /// each group with its own separator. In the alz.asu.ac() phase it shows position out of total,
    /// gaps and laps left. Any other phase shows position, best and last lap and minutes left. With
    /// no player section only the advice note is returned.
    /// </summary>
    private string BuildContextLine()
    {
        // _player is read once into a local, so every later check and use sees the same section.
        PlayerSection? player = _player;
        if (player == null)
        {
            string note = BuildAdviceNote();
            // An empty note gives alz.asu.I(). Otherwise the note follows the alz.asu.Og() prefix.
            return note is { Length: > 0 } ? alz.asu.Og() + note : alz.asu.I();
        }

        StrategyEngineState core = State;
        var parts = new List<string> { _sessionPhase, alz.asu.ms() + core.CompletedLaps };
        var secondary = new List<string>();
        var status = new List<string>();

        if (_sessionPhase == alz.asu.ac())
        {
            parts.Add(alz.asu.mT() + core.Position + alz.asu.mt() + core.TotalDrivers);
            // A gap is listed only when it is positive, so a zero or negative gap leaves its entry
            // out.
            if (player.GapAhead > 0f) secondary.Add(alz.asu.mU() + player.GapAhead.ToString(alz.asu.Ho()) + alz.asu.mu());
            if (player.GapBehind > 0f) secondary.Add(alz.asu.mV() + player.GapBehind.ToString(alz.asu.Ho()) + alz.asu.mu());
            if (core.RaceLapsLeftText.Length > 0) parts.Add(core.RaceLapsLeftText);
            if (core.PitStatusText.Length> 0) status.Add(core.PitStatusText);
        }
        else
        {
            parts.Add(alz.asu.mv() + core.Position + alz.asu.mt() + core.TotalDrivers + alz.asu.mW());
            if (player.BestLapTimeMs > 0) parts.Add(alz.asu.mw() + LapTime(player.BestLapTimeMs));
            if (player.LastLapTimeMs > 0) parts.Add(alz.asu.mX() + LapTime(player.LastLapTimeMs));
            // SessionTimeLeft is divided by 60, so 450 becomes 7.5 before it is formatted.
            if (player.SessionTimeLeft > 0f) parts.Add((player.SessionTimeLeft / 60f).ToString(alz.asu.BZ()) + alz.asu.mx());
        }

        if (core.LapsOfFuelLeft> 0) status.Add(alz.asu.mY() + core.LapsOfFuelLeft + alz.asu.my());
        // BuildAdviceNote runs again here, so with a live player the candidates and the strategist
        // note end up in the status group.
        var health = BuildAdviceNote();
        if (health is { Length: > 0 }) status.Add(health);

        var headline = string.Join(alz.asu.Ft(), parts);
        if (secondary.Count > 0) headline += alz.asu.OH() + string.Join(alz.asu.Ft(), secondary);
        if (status.Count > 0) headline += alz.asu.Oh() + string.Join(alz.asu.OI(), status);
        return headline;
    }
    /// <summary>
    /// Joins up to three candidate names and the current _adviceNote with alz.asu.OI(). The result
    /// is cut to 400 characters, so a 450-character message keeps only its first 400.
    /// </summary>
    private string BuildAdviceNote()
    {
        var parts = new List<string>();
        if (State.Candidates.Count > 0)
            parts.Add(alz.asu.Oi() + string.Join(alz.asu.OJ(), State.Candidates.Take(3).Select(c => c.Name)));
        string note;
        // _adviceNote is also written by OnStrategistAnswer on a pool thread, so it is read under
        // _sync.
        lock (_sync) note = _adviceNote;
        if (!string.IsNullOrEmpty(note))
            parts.Add(note);

        var message = string.Join(alz.asu.OI(), parts);
        return message.Length <= 400 ? message : message[..400];
    }
    /// <summary>
    /// Returns early unless every gate passes: a race, a strategist model, an enabled speaker whose
    /// EngineerLines equals alz.asu.dn(), a racing and non-stale snapshot, a new completed lap, one
    /// of six allowed call kinds, no active override and an idle strategist. After the gates it
    /// records the lap, works out the stint and the note, and starts TryStrategize on a pool
    /// thread.
    /// </summary>
    private void RequestStrategistAdvice(Talredex.Telemetry.Snapshot.TelemetrySnapshot snapshot, string callKind, int? pitLap, int? windowEndLap, float? fuelNeeded, string rivalName, int? rivalPosition, string tyreNote, string weatherNote, string paceNote, IReadOnlyList<RemoteCandidateRow> candidates, int lapsLeft, int raceLaps, int position)
    {
        if (!_isRace || StrategistWriter is not {Model.Length: > 0} writer || _speaker is not { } speaker || speaker.EngineerLines != alz.asu.dn() || !speaker.Enabled || snapshot.Status != Talredex.Telemetry.Snapshot.GameStatus.Racing || snapshot.IsStale)
            return;

        int laps = snapshot.Player.CompletedLaps;
        if (laps == this._lastStrategistRequestLap)
            return;
        if (callKind != alz.asu.w() && callKind != alz.asu.W() && callKind != alz.asu.x() && callKind != alz.asu.Ff() && callKind != alz.asu.Ew() && callKind != alz.asu.fr())
            return;
        if (State.OverrideActive)
            return;
        if (writer.StrategistBusy)
            return;

        // The lap is recorded before the request runs, so even a failed or vetoed answer blocks
        // further requests until the next lap.
        _lastStrategistRequestLap = laps;
        // The lap of the last visit flagged IsRealStop, or null before any stop. Last throws if no
        // visit matches, so a positive StopsMade is expected to come with at least one such visit.
        int? lastStopLap = _pit.StopsMade > 0 ? _pit.Visits.Last(visit => visit.IsRealStop).Lap : (int?)null;
        // Stint length in laps: lap 25 after a stop on lap 18 gives 7, and with no stop it is the
        // full lap count. Math.Max keeps the result at zero or above.
        int stint = lastStopLap is {} box ? Math.Max(0, laps - box) : laps;
        string note;
        lock (_sync)
        {
            // Clearing _advisedLap makes the outcome join the note only once. It runs under the
            // same lock BuildAdviceNote reads with.
            string outcome = EngineerWriter.AdviceOutcome(_advisedLap, _stopsAtAdvice, _pit.StopsMade, lastStopLap, laps);
            if (outcome.Length > 0)
            {
                // When the earlier advice has an outcome, the note becomes the last strategist
                // line followed by that outcome.
                _adviceNote = _lastStrategistLine + alz.asu.Oj() + outcome;
                _advisedLap = null;
            }
            note = _adviceNote;
        }
        PlayerSection? live = _player;
        EngineerWriter.StrategistRequest request = new(
            laps,
            lapsLeft,
            raceLaps,
            pitLap,
            windowEndLap,
            callKind == alz.asu.w() || callKind == alz.asu.W() || pitLap != null,
            fuelNeeded,
            rivalName,
            rivalPosition,
            position,
            tyreNote,
            weatherNote,
            paceNote,
            candidates.Take(3).Select(c => new EngineerWriter.StrategistCandidate(c.Stops, c.Stints, c.Time, c.Delta)).ToList(),
            live != null
                ? StatusLine(_sessionPhase, live, State)
                : alz.asu.I(),
            speaker.RecentlySpoken(),
            note,
            callKind,
            snapshot.Player.GapAhead is > 0f and < 120f ? snapshot.Player.GapAhead : 0f,
            Math.Max(0f, snapshot.Player.GapBehind),
            stint,
            _pit.StopsMade);
        // StopsMade is captured now, so OnStrategistAnswer stores the stop count from when the
        // question was asked, not from when the answer arrives.
        int pitted = _pit.StopsMade;
        // The answer is handled on a pool thread, which is why OnStrategistAnswer writes its
        // fields under _sync.
        _ = Task.Run(() => OnStrategistAnswer(request, writer.TryStrategize(request), pitted));
    }

    /// <summary>
    /// Takes the strategist's answer: its spoken line becomes the strategist text and the note the
    /// next request carries, and its box lap opens an advice whose outcome the next note reports
    /// against the stops made when it was asked. A failed or vetoed request (null) changes nothing.
    /// </summary>
    private void OnStrategistAnswer(EngineerWriter.StrategistRequest request, EngineerWriter.StrategistDecision? answer, int pitted)
    {
        if (answer is null) return;
        string line = EngineerWriter.StrategistLine(answer, request);
        lock (_sync)
        {
            _strategistText = line;
            _strategistLap = request.CompletedLap;
            _advisedLap = answer.BoxLap;
            _stopsAtAdvice = pitted;
            _lastStrategistLine = line;
            _adviceNote = line;
        }
        // Announce runs outside the lock. An empty line is still stored as the text and the note,
        // but nothing is spoken.
        if (line.Length > 0) Announce(request.EngineCallKind, line);
    }
    /// <summary>
    /// Uses TickCount64 in seconds as the clock. The time is stamped whenever the combined first
    /// two AccG readings reach 3.5 while out of the pit lane at 40 km/h or more; for example, 3 and
    /// 2 combine to about 3.61 and count. Returns the seconds since the last stamp.
    /// </summary>
    private float SecondsSinceHardCornering(Talredex.Telemetry.Snapshot.TelemetrySnapshot snapshot, Talredex.Telemetry.Snapshot.PlayerSection player)
    {
        double seconds = Environment.TickCount64 / 1000.0;
        if (player.AccG is {Length: >= 2} g && !player.InPitLane && player.SpeedKmh >= 40f && MathF.Sqrt(g[0] * g[0] + g[1] * g[1]) >= 3.5f)
            _lastHardCorneringS = seconds;

        // -1 while _lastHardCorneringS is negative.
        return _lastHardCorneringS < 0 ? -1 : (float)(seconds - _lastHardCorneringS);
    }
    /// <summary>
    /// Reads four CarDamage values, using 0 for any that are missing. It logs them with
    /// acceleration, speed and pit-lane state only when a stored value is NaN or a value moved by
    /// more than 0.01. For example, 0.20 to 0.205 is not logged, but 0.20 to 0.22 is.
    /// </summary>
    private void LogDamageChange(Talredex.Telemetry.Snapshot.PlayerSection player)
    {
        var raw = player.CarDamage ?? System.Array.Empty<float>();
        var readings = new[] { ValueAt(raw, 0), ValueAt(raw, 1), ValueAt(raw, 2), ValueAt(raw, 3) };
        bool changed = false;
        for (int i = 0; i < 4; i++)
            if (float.IsNaN(_wheelValues[i]) || MathF.Abs(readings[i] - _wheelValues[i]) > 0.01f)
                changed = true;

        if (!changed)
            return;

        // The readings are copied into _wheelValues only once a change is found, so drift is
        // measured against the values last logged.
        Array.Copy(readings, _wheelValues, 4);
        // The combined acceleration is worked out as in SecondsSinceHardCornering, and is 0 when
        // there are fewer than two readings.
        float accel = player.AccG is { Length: >= 2 } g ? MathF.Sqrt(player.AccG[0] * player.AccG[0] + player.AccG[1] * player.AccG[1]) : 0f;
        AppLog.Info(alz.asu.OK() + readings[0].ToString(alz.asu.iS())
            + alz.asu.Ok() + readings[1].ToString(alz.asu.iS())
            + alz.asu.OL() + readings[2].ToString(alz.asu.iS())
            + alz.asu.bc() + alz.asu.Ol() + readings[3].ToString(alz.asu.iS())
            + alz.asu.OM() + accel.ToString(alz.asu.it())
            + alz.asu.Om() + player.SpeedKmh.ToString(alz.asu.BZ())
            + alz.asu.ON() + player.InPitLane);
    }
    /// <summary>
    /// An index past the end gives 0 instead of throwing.
    /// </summary>
    private static float ValueAt(float[] values, int index)
    {
        return index < values.Length ? values[index] : 0f;
    }
    private float DamagePenaltyPerLap(Talredex.Telemetry.Snapshot.TelemetrySnapshot snapshot)
    {
        float perLap = Minotra.Domain.Strategy.DamageModel.PenaltyPerLap(_damage.CarArray, _damage.SuspensionArray);
        return perLap;
    }
    /// <summary>
    /// Counts how many repeats AnnounceCall has allowed for the current urgent key.
    /// </summary>
    private int _urgentRepeats;

    /// <summary>
    /// The key is the call kind plus the message. Without force or an urgent repeat, a key equal to
    /// the current one is never spoken again, and a key equal to the previous one must wait 5 s. So
    /// two calls that alternate are each held back for 5 s.
    /// </summary>
    private void AnnounceCall(bool force)
    {
        string key = State.CallKind + alz.asu.Bs() + State.CallMessage;
        DateTime now = DateTime.Now;
        bool repeatAllowed = false;
        // An urgent call with an unchanged key may repeat after 30 s, at most twice, since
        // _urgentRepeats counts 0→1→2 and resets only when the key changes.
        if (SpeechGate.IsUrgent(State.CallKind) && key == _announcedKey && (now - _lastAnnounceTime).TotalSeconds >= 30 && _urgentRepeats < 2)
            repeatAllowed = true;

        if (repeatAllowed)
            _urgentRepeats++;
        else if (key != _announcedKey)
            _urgentRepeats = 0;

        if (!force && !repeatAllowed)
        {
            bool gapElapsed = (now - _lastAnnounceTime).TotalMilliseconds >= 5000;
            if ((!gapElapsed && (key == _announcedKey || key == _previousAnnouncedKey)) || (gapElapsed && key == _announcedKey))
                return;
        }

        // _previousAnnouncedKey takes the old key only on a change, so the current and previous keys always differ.
        if (key != _announcedKey)
        {
            _previousAnnouncedKey = _announcedKey;
            _announcedKey = key;
        }

        // The time updates on every accepted pass, including tyre replays, so the 5 s and 30 s
        // gaps run from the last call let through.
        _lastAnnounceTime = now;
        bool replaying = false;
        if (State.CallKind == alz.asu.w())
        {
            var current = _lastPitWindow;
            // A tyre call counts as a replay when Item2 is within 1, Item1 has not dropped by more
            // than 1 and Item3 matches. For example, last (10, 20, x) and now (9, 21, x) is a
            // replay. _snapshotKey is kept then, so drift is measured against the last call actually taken.
            if (_snapshotKey is var lastTyre && lastTyre is {} t && Math.Abs(current.Item2 - t.Item2) <= 1 && current.Item1 >= t.Item1 - 1 && current.Item3 == t.Item3)
                replaying = true;

            if (!replaying)
                _snapshotKey = current;
        }

        // Speech is skipped here, but the call log and Changed below still run.
        if (_speaker != null && !State.OverrideActive && !replaying && (_isRace || !VoiceLines.IsRaceOnly(State.CallKind)) && (State.CallKind != alz.asu.EV() || !_hasDriven))
            _speaker.Speak(State.CallKind, State.CallMessage, BuildContextLine(), _sessionPhase, alz.asu.I());

        // The call is logged only when GameId differs from alz.asu.I().
        if (_log != null && State.GameId != alz.asu.I())
            _log.LogCall(State.GameId, State.CompletedLaps, State.CallKind, State.CallMessage, State.ConfidenceText);

        Changed?.Invoke();
    }
    /// <summary>
    /// Replaces the call in priority order. Protected kinds pass through unchanged. Otherwise wheel
    /// off, flat, detached and a repair of kind alz.asu.v() come first, then an existing
    /// alz.asu.v() call, then the blue-flag hold, then overheating, and finally the original call.
    /// </summary>
    private StrategyCall ApplyCarCondition(StrategyCall call, string callKind)
    {
        if (IsProtectedCallKind(callKind))
            return call;

        if (_carCondition.WheelOff)
            return new StrategyCall(alz.asu.v(), alz.asu.On() + string.Join(alz.asu.HK(), _carCondition.WheelOffCorners));

        if (_carCondition.HasFlat)
            return new StrategyCall(alz.asu.v(), alz.asu.OO() + string.Join(alz.asu.HK(), _carCondition.FlatCorners));

        if (_carCondition.Detached)
            return new StrategyCall(alz.asu.v(), alz.asu.Oo());

        var repair = AdviseRepair();
        if (repair != null && repair.Kind == alz.asu.v())
        {
            // The lost time is stated only when it is at least 5 s. Smaller losses get the fixed
            // alz.asu.OP() text.
            string suffix = repair.LossToFlagS >= 5 ? alz.asu.Op() + repair.LossToFlagS.ToString(alz.asu.BZ()) + alz.asu.OQ() : alz.asu.OP();
            return new StrategyCall(alz.asu.v(), suffix);
        }

        if (call.Kind == alz.asu.v())
            return call;

        // Each blue-flag reading pushes the hold 6 s ahead, so the call stays up 6 s after the
        // flag clears. BuildTrackState shares the same deadline.
        if (_carCondition.BlueFlag)
            _blueFlagHoldUntil = DateTime.Now.AddSeconds(6);

        if (DateTime.Now < _blueFlagHoldUntil)
            return new StrategyCall(alz.asu.eD(), alz.asu.Oq());

        if (_carCondition.Overheating)
            return new StrategyCall(alz.asu.ej(), alz.asu.OR());

        return call;
    }
    /// <summary>
    /// Lists the twelve call kinds that ApplyCarCondition never overrides.
    /// </summary>
    private static bool IsProtectedCallKind(string callKind)
    {
        return callKind == alz.asu.Or()
            || callKind == alz.asu.OS()
            || callKind == alz.asu.Os()
            || callKind == alz.asu.OT()
            || callKind == alz.asu.Ot()
            || callKind == alz.asu.OU()
            || callKind == alz.asu.Ou()
            || callKind == alz.asu.Ow()
            || callKind == alz.asu.OX()
            || callKind == alz.asu.OV()
            || callKind == alz.asu.Ov()
            || callKind == alz.asu.OW();
    }
    /// <summary>
    /// Spectating, frozen and Off status are checked first. After that, a fingerprint of five
    /// player readings is compared with the last one, and the time is stamped whenever it changes.
    /// If the readings stay unchanged for more than 5000 ms after a stamp, Off is reported even
    /// though the status says racing. Before the first stamp, Off is never reported this way.
    /// </summary>
    private Minotra.Domain.Strategy.Brain.FeedHealth ReadFeedHealth(Talredex.Telemetry.Snapshot.TelemetrySnapshot snapshot)
    {
        if (snapshot.Session.Spectating)
            return Minotra.Domain.Strategy.Brain.FeedHealth.Spectating;

        if (snapshot.IsFrozen)
            return Minotra.Domain.Strategy.Brain.FeedHealth.Frozen;

        if (snapshot.Status == Talredex.Telemetry.Snapshot.GameStatus.Off)
            return Minotra.Domain.Strategy.Brain.FeedHealth.Off;

        var player = snapshot.Player;
        var current = (player.CompletedLaps, player.CurrentLapTimeMs, player.Fuel, player.SpeedKmh, player.Rpms);
        long now = Environment.TickCount64;
        if (!current.Equals(_brainFp))
        {
            _brainFp = current;
            _lastBrainRebuildTicks = now;
        }
        else if (_lastBrainRebuildTicks > 0 && now - _lastBrainRebuildTicks > 5000) // readings that have not moved while the status says racing
        {
            return Minotra.Domain.Strategy.Brain.FeedHealth.Off;
        }

        return Minotra.Domain.Strategy.Brain.FeedHealth.Live;
    }
    private Minotra.Domain.Strategy.Brain.CarTrouble BuildCarTrouble()
    {
        var repair = AdviseRepair();
        string? repairKind = repair?.Kind;
        // Maps the repair kind to its text. Kinds alz.asu.Ox() and alz.asu.OY() share one text,
        // and no repair or any other kind gives alz.asu.I().
        string repairText = repairKind == alz.asu.v() ? alz.asu.GI()
            : repairKind == alz.asu.NU() ? alz.asu.Oy()
            : repairKind == alz.asu.Ox() || repairKind == alz.asu.OY() ? alz.asu.OZ()
            : alz.asu.I();

        // Returns null through null!, so callers must treat this non-nullable result as possibly
        // null when there is no trouble and no repair text.
        if (!_carCondition.HasFlat && !_carCondition.WheelOff && !_carCondition.Detached && !_carCondition.Undrivable && !_carCondition.Overheating && repairText.Length == 0)
            return null!;

        // The corner text lists wheel-off corners first, then flat corners, and is otherwise
        // empty.
        return new Minotra.Domain.Strategy.Brain.CarTrouble(_carCondition.HasFlat, _carCondition.WheelOff, _carCondition.Detached, _carCondition.Undrivable, _carCondition.Overheating, repairText, Minotra.Domain.Strategy.DamageModel.PenaltyPerLap(_damage.CarArray, _damage.SuspensionArray), repair?.LossToFlagS ?? 0, _carCondition.WheelOff ? string.Join(alz.asu.HK(), _carCondition.WheelOffCorners) : _carCondition.HasFlat ? string.Join(alz.asu.HK(), _carCondition.FlatCorners) : alz.asu.I());
    }
    /// <summary>
    /// Refreshes the blue-flag hold as ApplyCarCondition does. The flag is compared to alz.asu.Oz()
    /// ignoring case. The last two flags need a race that has not finished, plus either a session
    /// type of alz.asu.BR() or the lead after at least one lap.
    /// </summary>
    private Minotra.Domain.Strategy.Brain.TrackState BuildTrackState(Talredex.Telemetry.Snapshot.TelemetrySnapshot snapshot, Talredex.Telemetry.Snapshot.PlayerSection player, int position, bool finished)
    {
        if (_carCondition.BlueFlag)
            _blueFlagHoldUntil = DateTime.Now.AddSeconds(6);

        string sessionType = snapshot.Session.Phase ?? alz.asu.I();
        return new Minotra.Domain.Strategy.Brain.TrackState(sessionType, string.Equals(player.Flag, alz.asu.Oz(), StringComparison.OrdinalIgnoreCase), DateTime.Now < _blueFlagHoldUntil, _isRace && !finished && sessionType == alz.asu.BR(), _isRace && !finished && position == 1 && player.CompletedLaps > 0);
    }
    /// <summary>
    /// A null penalty gives alz.asu.I() and 0 seconds. The gap behind is passed on only when it is
    /// strictly between 0 and 120, and is -1 otherwise, like the other unknown fields.
    /// </summary>
    private Minotra.Domain.Strategy.Brain.PenaltyState BuildPenaltyState(Talredex.Telemetry.Snapshot.PlayerSection player, Minotra.Domain.Strategy.PenaltyInfo penalty)
    {
        string type = penalty?.Type ?? alz.asu.I();
        float seconds = penalty?.TimeSeconds ?? 0;
        float gap = player.GapBehind;
        return new Minotra.Domain.Strategy.Brain.PenaltyState(type, seconds, gap is > 0 and < 120 ? player.GapBehind : -1, -1, -1, player.IncidentPoints, -1);
    }
    /// <summary>
    /// Before damage is reported there is one fixed entry. After that, worst damage is graded at
    /// 0.75 and 0.4, so 0.5 picks alz.asu.oB(). The per-lap loss is added only from 0.1 upward.
    /// Temperatures and counts are added when positive, and all entries are joined with
    /// alz.asu.bC().
    /// </summary>
    private string BuildCarConditionText(Talredex.Telemetry.Snapshot.PlayerSection player)
    {
        var parts = new List<string>();
        if (!_damage.Reported)
        {
            parts.Add(alz.asu.oA());
        }
        else
        {
            float worst = _carCondition.WorstDamage;
            if (worst > 0)
            {
                string area = worst >= 0.75f ? alz.asu.ob() : worst >= 0.4f ? alz.asu.oB() : alz.asu.oa();
                float perLap = Minotra.Domain.Strategy.DamageModel.PenaltyPerLap(_damage.CarArray, _damage.SuspensionArray);
                parts.Add(perLap < 0.1f ? alz.asu.oC() + area : alz.asu.oC() + area + alz.asu.oc() + perLap.ToString(alz.asu.Ho()) + alz.asu.oD());
            }
            else
            {
                parts.Add(alz.asu.od());
            }
        }

        if (player.WaterTemp > 0)
            parts.Add(alz.asu.oE() + player.WaterTemp.ToString(alz.asu.BZ()) + alz.asu.oe());

        if (player.OilTempC > 0)
            parts.Add(alz.asu.oF() + player.OilTempC.ToString(alz.asu.BZ()) + alz.asu.oe());

        if (_carCondition.Contacts > 0)
            parts.Add(alz.asu.of() + _carCondition.Contacts);

        if (_carCondition.OffTracks > 0)
            parts.Add(alz.asu.oG() + _carCondition.OffTracks);

        return string.Join(alz.asu.bC(), parts);
    }
    /// <summary>
    /// Returns the first match in this order, so a flat hides a blue flag. Returns alz.asu.I() when
    /// nothing applies.
    /// </summary>
    private string CurrentWarning()
    {
        if (_carCondition.HasFlat) return alz.asu.oI();
        if (_carCondition.Detached) return alz.asu.oh();
        if (_carCondition.BlueFlag) return alz.asu.ep();
        if (_carCondition.Overheating) return alz.asu.oH();
        if (DateTime.Now < _offTrackWarningUntil) return alz.asu.og();
        return alz.asu.I();
    }
    /// <summary>
    /// The label depends on whether the pit phase is InPit. Negative laps left return the label
    /// alone, and a fuel rate of zero or less adds alz.asu.oj().
    /// </summary>
    private StrategyCall BuildFuelCall(PlayerSection player, float fuelPerLap, int lapsLeft)
    {
        string label = _pit.Phase == PitPhase.InPit ? alz.asu.oJ() : alz.asu.oi();
        if (lapsLeft < 0)
            return new StrategyCall(alz.asu.EV(), label);

        if (fuelPerLap <= 0)
            return new StrategyCall(alz.asu.EV(), label + alz.asu.oj());

        // For example, a 42.3 finish figure with 20 in the tank needs 22.3. With max 60 the room
        // is 40 and the call says 23. With max 35 the room is 15, the call reports the room and
        // _tyreChangeMs becomes 1.
        float needed = Minotra.Domain.Strategy.LiveStrategyMath.FuelToFinish(lapsLeft, fuelPerLap, _fuelReserve) - player.Fuel;
        // A MaxFuel of zero or less is treated as unlimited room.
        float room = player.MaxFuel > 0f ? player.MaxFuel - player.Fuel : float.MaxValue;
        // _tyreChangeMs is set before the early returns, so every call with a usable estimate refreshes it.
        _tyreChangeMs = needed > 0.5f && needed > room ? 1 : 0;
        if (needed <= 0.5f)
            return new StrategyCall(alz.asu.EV(), label + alz.asu.oK());

        if (needed > room)
            return new StrategyCall(alz.asu.EV(), label + alz.asu.ok() + room.ToString(alz.asu.BZ()) + alz.asu.oL());

        // The needed fuel is rounded up, so 22.3 is said as 23.
        return new StrategyCall(alz.asu.EV(), label + alz.asu.ol() + Math.Ceiling(needed).ToString(alz.asu.BZ()) + alz.asu.oM());
    }
}
