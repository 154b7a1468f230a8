using System;
using System.Collections.Generic;
using System.Linq;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Telemetry.Core;
using Talredex.Telemetry.Snapshot;
using PitPhase = Minotra.Domain.Strategy.PitPhase;

namespace Minotra.Desktop.Services;

/// <summary>
/// Glues the live telemetry stream to the MINOTRA domain strategy layer.
/// </summary>
public sealed partial class LiveStrategyEngine : IDisposable
{
    /// <summary>
    /// Where the player's car is in its pit stop, with the work being done and the time left
    /// (or spent) while it's stationary. Empty when it isn't stopping.
    /// </summary>
    string PitPhaseLine(PlayerSection player) => _pit.Phase switch
    {
        PitPhase.Entering => alz.asu.oO(),
        PitPhase.InPit => player.PitStopTotalSeconds > 0f && player.PitStopElapsedSeconds >= 0f
            ? alz.asu.om() + WorkDone(player) + alz.asu.bC() + Math.Max(0f, player.PitStopTotalSeconds - player.PitStopElapsedSeconds).ToString(alz.asu.BZ()) + alz.asu.oN()
            : alz.asu.on() + _pit.StationaryNow(Environment.TickCount64 / 1000.0).ToString(alz.asu.BZ()) + alz.asu.FQ(),
        _ => alz.asu.I(),
    };

    // what's being worked on in the stop, fuel aside
    static string WorkDone(PlayerSection p) => VoiceLines.PitWorkWords(p.PitWorkNow is { } w ? w & ~PitWork.Fuel : null) is { Length: > 0 } completed ? completed.ToUpperInvariant() : alz.asu.oo();

    /// <summary>
    /// The stops made so far and what the last one did. Has its own line until the car has stopped once.
    /// </summary>
    string PitHistoryLine()
    {
        if (_pit.StopsMade == 0)
            return alz.asu.oP();
        var last = _pit.Visits.Last(v => v.IsStop);
        var fuel = last.FuelAdded > 0 ? alz.asu.oR() + last.FuelAdded.ToString(alz.asu.BZ()) + alz.asu.no() : alz.asu.oq();

        return alz.asu.op() + _pit.StopsMade + alz.asu.oQ() + last.Lap + fuel +
               alz.asu.Ft() + last.StationarySeconds.ToString(alz.asu.Ho()) + alz.asu.@or() +
               (last.Planned ? alz.asu.I() : alz.asu.oS());
    }

    /// <summary>The active game's house rules.</summary>
    public RaceRules Rules
    {
        get => _raceRules;
        set => _raceRules = value;
    }

    /// <summary>The plan the last update reached.</summary>
    public PlanState BrainPlan => _planState;

    /// <summary>Every game's rules, for when the game changes.</summary>
    public Dictionary<string, RaceRules> RulesByGame
    {
        get => _rulesByGame;
        set => _rulesByGame = value;
    }

    /// <summary>Persists the stored rules.</summary>
    public Action SaveRules
    {
        get => _saveRules;
        set => _saveRules = value;
    }

    /// <summary>The game the rules belong to.</summary>
    public string RulesGame => _rulesGame;

    /// <summary>Replaces the rules outright, and makes sure they are the ones stored for this game.</summary>
    public void SetRules(RaceRules rules)
    {
        Rules = rules;
        _lastRecompute = DateTime.MinValue;
        // Stored and saved only when the game is known and a store has been set.
        if (RulesByGame != null && _rulesGame.Length > 0)
        {
            RulesByGame[_rulesGame] = rules;
            SaveRules?.Invoke();
        }
    }

    // the house rules are per game, so remember which game is active and switch with it
    void SelectRules(string game)
    {
        // An empty or unchanged game keeps the current rules, so rules set by SetRules aren't
        // replaced on every frame.
        if (game.Length == 0 || game == _rulesGame)
            return;

        _rulesGame = game;
        Rules = RulesByGame != null && RulesByGame.TryGetValue(game, out var stored)
            ? stored
            : RaceRules.Default;
    }

    // the kind of session, read from the game's session type
    static string Classify(TelemetrySnapshot snap)
    {
        var type = snap.Session.SessionType ?? alz.asu.I();
        if (type.Contains(alz.asu.gQ(), StringComparison.OrdinalIgnoreCase))
            return alz.asu.Ne();
        if (type.Contains(alz.asu.dm(), StringComparison.OrdinalIgnoreCase) ||
            type.Contains(alz.asu.os(), StringComparison.OrdinalIgnoreCase) ||
            type.Contains(alz.asu.oT(), StringComparison.OrdinalIgnoreCase))
            return alz.asu.oU();
        return alz.asu.ot();
    }

    // the time a stop costs: measured if possible, else the plan's average, else the player's history
    float PitLossSeconds() =>
        _pitDeltaMeter.Measured
        ?? (_plan != null && _plan.TotalPitDeltaSeconds > 0f && _plan.Stops > 0 ? _plan.TotalPitDeltaSeconds / _plan.Stops : (float?)null)
        ?? (_calibrationProfile != null && _calibrationProfile.PitLossSeconds > 0f ? _calibrationProfile.PitLossSeconds : (float?)null)
        ?? 25f;

    // the tank's size, when the game doesn't report it: the plan's stint, or ten laps over what's in it
    float TankCapacity(PlayerSection player, float fuelPerLap)
    {
        if (player.MaxFuel > 0f)
            return player.MaxFuel;
        if (_plan != null && _plan.FuelPerLap > 0f && _plan.LapsPerStint > 0f)
            return _plan.FuelPerLap * _plan.LapsPerStint;
        // E.g. 40 in the tank at 3 per lap gives 70; 0 when there's no consumption to go on.
        return fuelPerLap > 0f ? player.Fuel + 10f * fuelPerLap : 0f;
    }

    // the leader's lap time and where it is in the traffic; nothing when the player leads
    static (float? LapTime, float Traffic) LeaderPace(TelemetrySnapshot snap)
    {
        var leader = snap.Opponents?.Entries.FirstOrDefault(e => e.Position == 1);
        if (leader == null || leader.IsPlayer)
            return (null, 0f);

        // Without a last lap, the best lap plus 1% stands in, e.g. 90 s gives 90.9 s.
        float? lap = leader.LastLapTime is float last && last > 0f ? last
                   : leader.BestLapTime is float best && best > 0f ? best * 1.01f
                   : (float?)null;
        return (lap, ClassTraffic.Fraction(leader.TrackPositionPercent));
    }

    // the three likeliest outcomes of the last odds run
    string OddsLine()
    {
        var odds = _raceOdds;
        if (odds == null || odds.Runs <= 0 || odds.Odds.Count < 2)
            return alz.asu.I();

        // Requires at least two outcomes, and shows at most three, highest probability first.
        var top = odds.Odds.OrderByDescending(o => o.Probability).Take(3).Select(o => o.Label);
        return alz.asu.ou() + odds.Runs + alz.asu.oV() + string.Join(alz.asu.bC(), top);
    }

    // once saving to the flag is on, it takes more to switch it off again
    float? SaveToFlag(int laps, float fuel, float fuelPerLap, float margin)
    {
        // The last argument is 0.75 when saving was on last frame and 0.5 otherwise, so the state
        // keeps to one side near the boundary instead of flipping every frame.
        var save = FinishFuel.SaveToFlag(laps, fuel, fuelPerLap, margin, _savingToFlag ? 0.75f : 0.5f);
        _savingToFlag = save.HasValue;
        return save;
    }

    /// <summary>
    /// The driver-swap decision for this frame. Null, with the reason logged, when there's
    /// no rotation to follow or it doesn't fit the driver or the session.
    /// </summary>
    DriverSwap NextDriverSwap(TelemetrySnapshot snap, PlayerSection player)
    {
        var rotation = _driverRotation;
        if (rotation?.Stints is not { Count: > 1 })
        {
            ExplainRotation(alz.asu.ov());
            return null;
        }

        AdoptRotation(snap, rotation);
        // Reread, since AdoptRotation may have replaced the rotation with one for the real lineup.
        rotation = _driverRotation;

        var driver = snap.Opponents?.Entries.FirstOrDefault(e => e.IsPlayer)?.DriverName ?? alz.asu.I();
        if (driver.Length == 0)
            driver = player.DriverName ?? alz.asu.I();
        // The name counts as reported only when the game gives a driver index too; otherwise the
        // remembered driver is used.
        var reported = snap.Player.DriverIndex >= 0 && driver.Length > 0;
        if (!reported && _seatedDriver.Length > 0)
            driver = _seatedDriver;

        // When the game doesn't report who is driving, a swap due within a lap is held until a
        // stop beyond the count at that moment, and then the next driver is taken as seated.
        if (_pendingSwap is { } pending && _pit.StopsMade > pending.Item3)
        {
            _seatedDriver = pending.Item2;
            _pendingSwap = null;
            if (!reported)
                driver = _seatedDriver;
        }

        // Counts as driving when out of the pit lane or moving above 1 km/h.
        _driverTime.Update(driver, Environment.TickCount64 / 1000.0, !player.InPitLane || player.SpeedKmh > 1f);

        var total = rotation.Stints[rotation.Stints.Count - 1].EndSeconds;
        var left = snap.Session.SessionTimeLeft;
        if (left <= 0 || total <= 0)
        {
            ExplainRotation(left <= 0 ? alz.asu.ow() : alz.asu.oW());
            return null;
        }

        RotationMismatch = driver.Length == 0
            ? alz.asu.oY()
            : !rotation.Stints.Any(s => string.Equals(s.Driver, driver, StringComparison.OrdinalIgnoreCase))
                ? alz.asu.oX() + driver + alz.asu.ox()
                : null;
        ExplainRotation(RotationMismatch);
        if (driver.Length == 0 || RotationMismatch != null)
            return null;

        // Only ever grows, so it holds the most time left seen this session and isn't thrown off
        // by the clock counting down.
        _maxTimeLeftS = Math.Max(_maxTimeLeftS, left);
        // The session clock must agree with the rotation's length to within 300 s or 5% of it,
        // whichever is larger. For a 6 h rotation (21600 s) that is 1080 s; for a 1 h rotation 5%
        // is only 180 s, so 300 s applies.
        if (Math.Abs(_maxTimeLeftS - total) > Math.Max(300.0, total * 0.05))
        {
            ExplainRotation(alz.asu.oy() + _maxTimeLeftS.ToString(alz.asu.BZ()) + alz.asu.oZ() + total.ToString(alz.asu.BZ()) + alz.asu.oz() + alz.asu.PA());
            return null;
        }

        ExplainRotation(null);
        // Clamped to 0..total, so time left above the rotation length gives 0 elapsed rather than
        // a negative.
        var elapsed = Math.Clamp(total - left, 0.0, total);
        var swap = DriverSwapPlanner.Next(rotation, elapsed, driver, _driverTime.For(driver), player.CompletedLaps, LapTimeEstimateS(player));
        // Held only when the seat isn't reported, keeping the swap lap, the incoming driver and
        // the stops made so far.
        if (swap != null && swap.Lap <= player.CompletedLaps + 1 && !reported)
            _pendingSwap = (swap.Lap, swap.NextDriver, _pit.StopsMade);
        return swap;
    }

    /// <summary>Why the rotation can't be followed with the driver in the seat. Null when it can.</summary>
    public string RotationMismatch
    {
        get => _rotationMismatch;
        private set => _rotationMismatch = value;
    }

    void ExplainRotation(string reason)
    {
        // Logged only when the reason changes, so a steady state doesn't repeat every frame.
        if (reason == _lastRotationKey)
            return;

        _lastRotationKey = reason;
        AppLog.Milestone(reason == null ? alz.asu.PB() : alz.asu.Pa() + reason);
    }

    /// <summary>
    /// The lineup put on the rota from the car's drivers when the rota only held placeholder names.
    /// </summary>
    public IReadOnlyList<string>? AutoAdoptedLineup
    {
        get => _autoAdoptedLineup;
        private set => _autoAdoptedLineup = value;
    }

    void AdoptRotation(TelemetrySnapshot snap, DriverRotation rot)
    {
        // Empty names are dropped and duplicates are removed ignoring case.
        var lineup = snap.Player.CarDrivers?.Where(d => d.Length > 0)
                                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (lineup == null || CoverageFromRotation(rot, lineup) is not { } adopted)
            return;

        _driverRotation = adopted;
        AutoAdoptedLineup = lineup;
        RotationMismatch = null;
        AppLog.Milestone(alz.asu.Pb() + string.Join(alz.asu.Ft(), lineup));
    }

    /// <summary>
    /// Replans a rotation of placeholder drivers over the same time for a real <paramref name="lineup"/>.
    /// Null when the rotation names real drivers or the lineup has fewer than two.
    /// </summary>
    internal static DriverRotation? CoverageFromRotation(DriverRotation rot, IReadOnlyList<string> lineup)
    {
        if (rot.Stints.Count < 2 || !rot.Stints.All(s => IsPlaceholderDriver(s.Driver)) || lineup.Count < 2)
            return null;

        var total = rot.Stints[rot.Stints.Count - 1].EndSeconds;
        // The target stint keeps the old average, e.g. 14400 s over 4 stints gives 3600 s.
        var patched = StintPlanner.Plan(total, total / rot.Stints.Count, lineup.Select(n => new PlanDriver(n, 0)).ToList(), 2, startOffsetSeconds: 0);
        return patched.Stints.Count > 1 ? patched : null;
    }

    static bool IsPlaceholderDriver(string name) =>
        name.StartsWith(alz.asu.PC(), StringComparison.OrdinalIgnoreCase) &&
        name.Substring(alz.asu.PC().Length).All(char.IsDigit);

    // the other cars still running, in the player's class when racing by class
    List<RivalCar> Rivals(TelemetrySnapshot snap, PlayerSection player)
    {
        var entries = snap.Opponents?.Entries;
        if (entries == null)
            return new List<RivalCar>();

        var own = entries.FirstOrDefault(e => e.IsPlayer);
        var ownLap = player.LastLapTimeMs > 0 ? player.LastLapTimeMs / 1000f : 0f;
        var rivals = new List<RivalCar>();
        foreach (var entry in entries)
        {
            if (entry.IsPlayer || entry.PitStatus == alz.asu.Pc())
                continue;
            if (_byClass && own != null && entry.ClassName != own.ClassName)
                continue;

            var prediction = _opponentTracker.Predictions.FirstOrDefault(pr => pr.DriverName == entry.DriverName);
            var paceDelta = ownLap > 0f && entry.LastLapTime is float lap && lap > 0f ? lap - ownLap : 0f;
            // Positive means the rival is slower, e.g. 92.3 s against 90.0 s gives 2.3; capped at
            // ±5 s.
            rivals.Add(new RivalCar(entry.DriverName, entry.GapToPlayer, Math.Clamp(paceDelta, -5f, 5f), prediction?.PredictedPitLap,
                                    prediction != null && !prediction.Estimated && prediction.ObservedStints >= 1, prediction?.StopsLeft));
        }
        return rivals;
    }

    // the position in class when racing by class and the field reports it, else the overall one
    int ClassPosition(TelemetrySnapshot snap, PlayerSection player)
    {
        if (_byClass && snap.Opponents?.Entries.FirstOrDefault(e => e.IsPlayer) is { PositionInClass: > 0 } own)
            return own.PositionInClass;
        return player.Position;
    }

    // the gap to the car ahead, in class when racing by class
    float GapAhead(TelemetrySnapshot snap, PlayerSection player)
    {
        if (!_byClass)
            return player.GapAhead;

        var own = snap.Opponents?.Entries.FirstOrDefault(e => e.IsPlayer);
        var ahead = own == null
            ? null
            : snap.Opponents.Entries.FirstOrDefault(e => e.ClassName == own.ClassName && e.PositionInClass == own.PositionInClass - 1);
        // Cars ahead have a negative gap to the player, so it is flipped to a positive value; 0
        // when no car ahead is found.
        return ahead != null && ahead.GapToPlayer < 0f ? -ahead.GapToPlayer : 0f;
    }

    // whether the laps left fit into the stops the tank window needs
    bool WindowCovers(TankWindow window, int lapsLeft, float fuelPerLap, float capacity, float reserve, int stopsMade)
    {
        // A negative lap count is taken as covered.
        if (lapsLeft < 0)
            return true;
        // With no refuelling allowed or no stops needed, this is true only when no stops are
        // needed and at least one stop has been made.
        if (!Rules.RefuelAllowed || window.StopsNeeded == 0)
            return stopsMade > 0 && window.StopsNeeded == 0;

        // E.g. 100 capacity, 5 reserve, 3.1 per lap: floor(95 / 3.1) = 30 laps a tank, so 2 stops
        // cover up to 60 laps.
        var lapsPerTank = fuelPerLap > 0f && capacity > reserve ? (int)Math.Floor((capacity - reserve) / fuelPerLap) : 0;
        return lapsPerTank > 0 && lapsLeft <= window.StopsNeeded * lapsPerTank;
    }

    /// <summary>The incidents seen so far, each with its description.</summary>
    public IReadOnlyList<(Incident, string)> Incidents => _incidents;

    // damage by part: lost and flat wheels, then the game's own per-area damage where it has it
    Dictionary<string, float> DamageParts(string game, float[] carDamage, PlayerSection p = null)
    {
        var parts = new Dictionary<string, float>();
        string[] wheels = { alz.asu.PD(), alz.asu.Pd(), alz.asu.PE(), alz.asu.Pe() };
        for (int i = 0; i < 4; i++)
        {
            // A detached wheel takes precedence over a flat one on the same corner: 1 against 0.3.
            if (p?.DetachedWheels is { Length: 4 } detached && detached[i])
                parts[alz.asu.PF() + wheels[i]] = 1f;
            else if (p?.FlatTyres is { Length: 4 } flats && flats[i])
                parts[alz.asu.Pf() + wheels[i]] = 0.3f;
        }

        if (game == alz.asu.NE() && carDamage != null && carDamage.Length >= 4)
        {
            string[] areas = { alz.asu.PG(), alz.asu.Pg(), alz.asu.PH(), alz.asu.Ph() };
            for (int i = 0; i < 4; i++)
            {
                // Negative values are skipped; the rest are inverted, e.g. 0.2 gives 0.8.
                if (carDamage[i] >= 0f)
                    parts[areas[i]] = Math.Clamp(1f - carDamage[i], 0f, 1f);
            }
            // Returns here, so this game never gets the generic body and suspension entries.
            return parts;
        }

        parts[alz.asu.PI()] = _damage.Body;
        parts[alz.asu.Ph()] = _damage.Suspension;
        return parts;
    }
}
