using System;
using System.Collections.Generic;
using System.Linq;
using Minotra.Domain;
using Minotra.Domain.Catalog;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

public sealed partial class LiveStrategyEngine : IDisposable
{
    private int _lastSnapLap = -1;

    /// <summary>
    /// Handles one telemetry frame. Pit, damage, lap and opponent bookkeeping run on every frame.
    /// The display recompute further down runs at most every 100 ms unless the completed-lap count
    /// changed. State is then rebuilt in full and published.
    /// </summary>
    private void Update(TelemetrySnapshot snapshot)
    {
        LiveStrategyEngine.FrameScope ctx = new LiveStrategyEngine.FrameScope();
        ctx.Player = snapshot.Player;
        // A spectated car is not the driver's, so all tracking is skipped. The call is reset only
        // once, so Changed fires only on the change, while StateUpdated fires on every spectated frame.
        if (snapshot.Session.Spectating)
        {
            if (this.State.CallKind != alz.asu.ND())
            {
                this.State = this.State with
                {
                    CallKind = alz.asu.ND(),
                    CallMessage = alz.asu.Nd(),
                    CallColor = alz.asu.mj()
                };
                this.Changed?.Invoke();
            }
            this.StateUpdated?.Invoke();
            return;
        }

        // Read before Update so a phase change can be seen. On a change _lastRecompute is reset, which lets
        // this frame through the recompute throttle.
        PitPhase phaseBefore = this._pit.Phase;
        // Time is in seconds from TickCount64, so wall-clock changes do not affect it. The last
        // argument comes from the call published on the previous recompute.
        PitVisit visit = this._pit.Update(ctx.Player.InPitLane, ctx.Player.SpeedKmh, ctx.Player.Fuel, ctx.Player.CompletedLaps,
            Environment.TickCount64 / 1000d,
            this.State.CallKind.StartsWith(alz.asu.fQ(), StringComparison.Ordinal)
            || this.State.CallKind == alz.asu.x());
        if (visit != null)
        {
            this._lastPitVisit = visit;
        }

        if (this._pit.Phase != phaseBefore)
        {
            this._lastRecompute = DateTime.MinValue;
        }

        this.SelectRules(snapshot.GameId);
        // The delegate is read into a local once so it is invoked exactly as checked. It gets last
        // frame's Rules as input, so an override that is not idempotent compounds every frame.
        var rulesOverride = this._testRaceRules; if (rulesOverride != null) { this.Rules = rulesOverride(this.Rules); }

        if (this._speaker != null && snapshot.Status == GameStatus.Live && !snapshot.IsStale)
        {
            bool isRace = snapshot.Session.SessionType.Contains(alz.asu.gQ(), StringComparison.OrdinalIgnoreCase);
            // A position outside 0 to 1 becomes 0, which fails the > 0.1 test. The last flag needs
            // a race session, on track, not _firstDamageRead, and past the first 10 % of the lap.
            float radioPosition = ctx.Player.TrackPosition; float radioFraction = radioPosition >= 0f && radioPosition <= 1f ? ctx.Player.TrackPosition : 0f;
            this._speaker.Window.Update(ctx.Player.Gas, ctx.Player.Brake, ctx.Player.SteerAngle, ctx.Player.SpeedKmh,
                ctx.Player.InPitLane,
                isRace && !ctx.Player.InPitLane && !this._firstDamageRead && radioFraction > 0.1f);
        }

        // Stale or non-live frames produce no damage events, so frozen data cannot trigger calls.
        if (snapshot.Status == GameStatus.Live && !snapshot.IsStale)
        {
            LiveStrategyEngine.WheelScope damageScope = new LiveStrategyEngine.WheelScope();
            float[]? carDamage = snapshot.GameId == alz.asu.NE() ? this._raceRoomDamage.Filter(ctx.Player.CarDamage) : ctx.Player.CarDamage;
            // For this game, element 3 of the filtered damage is copied to all four corners. At
            // least 4 elements are needed; otherwise the raw suspension array is used.
            float[]? suspensionDamage = (snapshot.GameId == alz.asu.NE() && carDamage is { Length: >= 4 })
                ? new float[] { carDamage[3], carDamage[3], carDamage[3], carDamage[3] }
                : ctx.Player.SuspensionDamage;
            this._damage = GameDamage.Read(snapshot.GameId, carDamage, suspensionDamage);
            // -1 marks engine damage as not available for other games.
            float engineDamage = snapshot.GameId == alz.asu.NE() ? this.SecondsSinceHardCornering(snapshot, ctx.Player) : -1f;
            if (snapshot.GameId == alz.asu.NE())
            {
                this.LogDamageChange(ctx.Player);
            }
            damageScope.LoadLost = this._wheelOffs.Update(ctx.Player.Tyres.WheelLoad, ctx.Player.SpeedKmh, this._damage.SuspensionArray,
                ctx.Player.InPitLane, Environment.TickCount64 / 1000d);
            bool[]? detached = ctx.Player.DetachedWheels;
            // Game flags are used only with exactly four entries. Otherwise _wheelOffs's per-wheel result
            // from wheel load is used.
            bool[] wheelsLost = (detached != null && detached.Length == 4)
                ? detached.Select(new Func<bool, int, bool>(damageScope.IsWheelLost)).ToArray()
                : damageScope.LoadLost;
            List<CarEvent> events = this._carCondition.Update(new CarConditionFrame(this._damage.CarArray, this._damage.SuspensionArray, engineDamage,
                ctx.Player.Overheating, ctx.Player.PartDetached, ctx.Player.FlatTyres, ctx.Player.WheelsOffTrack,
                ctx.Player.Flag, ctx.Player.InPitLane, this._damage.Area, this._damage.Undrivable, wheelsLost),
                Environment.TickCount64 / 1000d);
            bool hasVelocity = ctx.Player.LocalVelocity != null && ctx.Player.LocalVelocity.Length == 3;
            if (hasVelocity)
            {
                this.ObserveIncident(snapshot, ctx.Player, carDamage);
            }

            foreach (CarEvent carEvent in events)
            {
                // Every event forces the next frame through the recompute throttle.
                this._lastRecompute = DateTime.MinValue;
                if (carEvent.Kind == CarEventKind.Aero || carEvent.Kind == CarEventKind.Suspension
                    || carEvent.Kind == CarEventKind.Impact || carEvent.Kind == CarEventKind.Puncture)
                {
                    // Each event pushes _incidentHoldUntil 20 s past itself, so a run of events
                    // keeps extending it.
                    this._incidentHoldUntil = DateTime.Now.AddSeconds(20.0);
                }
                // Impacts are always queued. Aero events are queued only when the frame has no
                // three-component velocity.
                if (carEvent.Kind == CarEventKind.Impact || (carEvent.Kind == CarEventKind.Aero && !hasVelocity))
                {
                    this._damageCalls.Add(carEvent, carEvent.Kind == CarEventKind.Aero ? NearbyCarRelation(snapshot, ctx.Player) : null,
                        DateTime.Now);
                }
                if (carEvent.Kind == CarEventKind.OffTrack)
                {
                    this._offTrackWarningUntil = DateTime.Now.AddSeconds(6.0);
                    this._incidentHoldUntil = DateTime.Now.AddSeconds(20.0);
                    this._offTrackThisLap = true;
                    float offPosition = ctx.Player.TrackPosition;
                    // An excursion in the last 15 % of the lap (0.85 to 1.0) sets _offTrackCarriesOver. At
                    // lap completion _offTrackCarriesOver becomes _offTrackThisLap, so the lap that starts
                    // next is also treated as an off-track lap.
                    if (offPosition >= 0.85f && offPosition <= 1f) this._offTrackCarriesOver = true;
                    // Spoken only on track, above 20 km/h, and while _incidentDetector is not collecting.
                    if (!ctx.Player.InPitLane && ctx.Player.SpeedKmh > 20f && !this._incidentDetector.Collecting)
                    {
                        this.Announce(alz.asu.Fm(), VoiceLines.OffTrackCall(this._carCondition.OffTracks, this._isRace, Classify(snapshot) == alz.asu.Ne()));
                    }
                }
            }

            // At most one queued call is spoken per frame.
            var dueCall = this._damageCalls.Due(DateTime.Now);
            if (dueCall.HasValue)
            {
                this.Announce(dueCall.Value.Item1, dueCall.Value.Item2);
            }
        }

        // _inPitLaneLastFrame still holds the previous frame's pit-lane flag here. It is overwritten after the
        // pit-exit block, so the entry and exit edges below compare against wasInPitLane.
        bool wasInPitLane = this._inPitLaneLastFrame;
        if (wasInPitLane && !ctx.Player.InPitLane)
        {
            this._cleanLaps = 0;
            BrainPlan.WithdrawReplan();
            this._tyreSets.OnStop(this._wearAtPitEntry, this.ObserveWear(ctx.Player));
            // _damageAtPitEntry holds _worstDamageFrac from pit entry. A rise of 0.1 or more across
            // the stop excludes it from the stop-loss measurement.
            this._repairedAtStop = this._damageAtPitEntry - this._worstDamageFrac >= 0.1f;
            this._wearAtPitEntry = null;
            this._stintStartFuel = ctx.Player.Fuel;
            this._stintNumber++;
            this._tyreModel.Reset();
        }
        this._inPitLaneLastFrame = ctx.Player.InPitLane;
        // Seeds _stintStartFuel from the first on-track frame with fuel while it is still NaN.
        if (!this._inPitLaneLastFrame && float.IsNaN(this._stintStartFuel) && ctx.Player.Fuel > 0f)
        {
            this._stintStartFuel = ctx.Player.Fuel;
        }

        // ── Pit / lap strategy ───────────────────────────────────────────────
        bool lapCompleted = ctx.Player.CompletedLaps != this._lapCount.Laps;
        // Any pit-lane frame during a lap marks it as a pit lap. At lap completion _pitLap restarts
        // from the current pit flag, so a lap that begins in the pit lane is marked too.
        if (!lapCompleted && ctx.Player.InPitLane)
        {
            this._pitLap = true;
        }

        if (lapCompleted)
        {
            this._lapCount.Laps = ctx.Player.CompletedLaps;
            bool pitLap = this._pitLap;
            this._pitLap = ctx.Player.InPitLane;
            bool offTrackLap = this._offTrackThisLap;
            this._lastLapOffTrack = offTrackLap;
            // A fuel sample counts only for a clean lap: not a pit lap, not in the pit lane, not
            // off track, and caution not one of the three listed values.
            this._fuelRate.LapCompleted(ctx.Player.Fuel,
                !ctx.Player.InPitLane && !pitLap && !offTrackLap
                && snapshot.Session.Caution != alz.asu.lR() && snapshot.Session.Caution != alz.asu.lr()
                && snapshot.Session.Caution != alz.asu.lS());
            this._trackTempTrend.LapCompleted(ctx.Player.RoadTemp);
            // _offTrackThisLap restarts from the carry-over flag. The lap just closed was already read into
            // offTrackLap above.
            this._offTrackThisLap = this._offTrackCarriesOver;
            this._offTrackCarriesOver = false;
            // Laps without a positive lap time do not advance _cleanLaps.
            if (!ctx.Player.InPitLane && ctx.Player.LastLapTimeMs > 0)
            {
                this._cleanLaps++;
                if (offTrackLap)
                {
                    this.OffLapsExcluded++;
                }
                else if (!pitLap)
                {
                    this._lapTimes.Add(ctx.Player.LastLapTimeMs / 1000f);
                    // _lapTimes keeps only the last three clean laps. After 90.1, 90.4, 90.2 and 90.6 it
                    // holds 90.4, 90.2 and 90.6.
                    if (this._lapTimes.Count > 3)
                    {
                        this._lapTimes.RemoveAt(0);
                    }

                    // _cleanLaps, reset to 0 at pit exit, is the lap index within the stint for the
                    // degradation fit.
                    this._tyreModel.AddLap(this._cleanLaps, ctx.Player.LastLapTimeMs / 1000f);
                }
                // Pit lap time: the first full lap after the out-lap closes the stop measurement.
                if (this._pitExitLap is int pitExitLap && ctx.Player.CompletedLaps > pitExitLap)
                {
                    // Cleared before the checks, so each stop is measured at most once even when
                    // the sample is rejected below.
                    this._pitExitLap = null;
                    float fuelledPace = this.PtPaceRef(ctx.Player) ?? this.LapTimeEstimateS(ctx.Player);
                    // Skipped when _repairedAtStop is set, that is, when _worstDamageFrac rose by
                    // 0.1 or more during the stop. It is also skipped without an entry lap time, a
                    // positive pace, or on an off-track lap.
                    if (this._inLapMs > 0 && ctx.Player.LastLapTimeMs > 0 && fuelledPace > 0f && !offTrackLap && !this._repairedAtStop)
                    {
                        // _inLapMs is the lap time captured at pit entry, converted from ms to
                        // seconds.
                        float? stopLoss = this._pitDeltaMeter.AddStop(this._inLapMs / 1000f,
                                                   ctx.Player.LastLapTimeMs / 1000f, fuelledPace);
                        if (stopLoss.HasValue)
                        {
                            PitVisit? lastVisit = this._pit.LastVisit;
                            if (lastVisit != null && lastVisit.IsStop)
                            {
                                this._pitLoss.AddStop(stopLoss.Value, lastVisit.StationarySeconds, lastVisit.FuelAdded);
                            }
                        }
                    }
                    // Reset whether or not a sample was taken.
                    this._inLapMs = 0;
                }
            }
        }
        if (!wasInPitLane && ctx.Player.InPitLane)
        {
            this._fuelRate.Invalidate();
            this.RecordFuelCalibration(snapshot);
            this._wearAtPitEntry = this.ObserveWear(ctx.Player);
            this._damageAtPitEntry = this._worstDamageFrac;
            if (ctx.Player.LastLapTimeMs > 0)
            {
                this._inLapMs = ctx.Player.LastLapTimeMs;
            }
        }
        // Set after the lap block, so a lap completion on the exit frame cannot close the stop
        // measurement at once. The earlier exit block tests the same edge, but it runs before the lap
        // block.
        if (wasInPitLane && !ctx.Player.InPitLane)
        {
            this._pitExitLap = ctx.Player.CompletedLaps;
        }

        OpponentSection? opponents = snapshot.Opponents;
        if (opponents != null && opponents.Entries.Count > 0)
        {
            // Opponent predictions refresh at most every 100 ms.
            if ((DateTime.Now - this._lastOpponentUpdate).TotalMilliseconds >= 100.0)
            {
                LiveStrategyEngine.ClassScope classScope = new LiveStrategyEngine.ClassScope();
                this._lastOpponentUpdate = DateTime.Now;
                classScope.PlayerEntry = opponents.Entries.FirstOrDefault(new Func<OpponentEntry, bool>(LiveStrategyEngine.Filters.Instance.IsPlayer));
                // Filtering by class happens only when PlayerEntry was found with a non-empty class name
                // and the field is multi-class. Otherwise every entry is used.
                classScope.ByClass = classScope.PlayerEntry != null && classScope.PlayerEntry.ClassName.Length > 0
                    && ClassTraffic.IsMultiClass(opponents.Entries);
                List<OpponentEntry> classEntries = classScope.ByClass
                    ? opponents.Entries.Where(new Func<OpponentEntry, bool>(classScope.InPlayerClass)).ToList()
                    : opponents.Entries.ToList();
                this._byClass = classScope.ByClass;

                List<OpponentFrame> frames = classEntries.Select(new Func<OpponentEntry, OpponentFrame>(classScope.ToFrame)).ToList();
                float bestLap = ctx.Player.BestLapTimeMs > 0 ? ctx.Player.BestLapTimeMs / 1000f : 0f;
                int stintLaps = 0;
                // _fuelPerLap and _fuelReserve are written on the previous recompute, so this uses last
                // cycle's rate and reserve. Example: tank 12, reserve 2, 3 per lap gives floor(10
                // / 3) = 3 stint laps.
                if (this._fuelPerLap > 0f)
                {
                    float tankSize = this.TankCapacity(ctx.Player, this._fuelPerLap);
                    if (tankSize > this._fuelReserve)
                    {
                        stintLaps = (int)Math.Floor((tankSize - this._fuelReserve) / this._fuelPerLap);
                    }
                }
                this._opponentTracker.Update(frames, snapshot.Session.TotalLaps, bestLap, stintLaps);
            }
        }

        // Stored before the throttle return so _lastSnap always holds the newest frame, even when the
        // recompute is skipped.
        this._lastSnap = snapshot;

        // ── Recompute display values, throttled to lap completions + 100 ms ──
        if (ctx.Player.CompletedLaps == this._lastPublishedLap)
        {
            // Throttle: within the same lap, frames less than 100 ms after the last recompute stop
            // here. A new completed-lap count always recomputes. Setting _lastRecompute to DateTime.MinValue
            // anywhere forces the next frame through.
            if ((DateTime.Now - this._lastRecompute).TotalMilliseconds < 100.0)
            {
                return;
            }
        }
        this._lastRecompute = DateTime.Now;
        this._lastPublishedLap = ctx.Player.CompletedLaps;

        float lapTrackPosition = ctx.Player.TrackPosition;
        // Out-of-range track position counts as the start of the lap.
        float lapFraction = lapTrackPosition >= 0f && lapTrackPosition <= 1f ? ctx.Player.TrackPosition : 0f;

        int lapsLeft = -1;
        // The session value is used when positive; the player's value is the fallback.
        float timeLeft = snapshot.Session.SessionTimeLeft > 0f ? snapshot.Session.SessionTimeLeft : ctx.Player.SessionTimeLeft;

        // Laps left: lap-capped races know laps remaining exactly; timed
        // sessions project the finish from the current lap pace.
        int totalLaps = snapshot.Session.TotalLaps;
        // A lap total of 10000 or more is treated as no lap cap.
        if (totalLaps > 0 && totalLaps < 10000)
        {
            lapsLeft = Math.Max(0, snapshot.Session.TotalLaps - ctx.Player.CompletedLaps);
        }
        else if (timeLeft > 0f && this.PtPaceRef(ctx.Player) is float lapPace)
        {
            (float? referencePace, float referenceOffset) = LeaderPace(snapshot);
            lapsLeft = TimedRace.LapsRemaining(timeLeft, lapPace, lapFraction, referencePace, referenceOffset, 0f);

            // Stops still to come cost time in a timed race, so they shorten the lap count.
            if (this._isRace && lapsLeft > 0 && ctx.Player.FuelPerLap > 0f)
            {
                // Fuel used so far this lap is added back to get a start-of-lap figure. For
                // example, 20 L at half a lap and 3 L per lap gives 21.5 L.
                TankWindow projected = TankWindow.Compute(lapsLeft, ctx.Player.Fuel + lapFraction * ctx.Player.FuelPerLap,
                    ctx.Player.FuelPerLap, this.TankCapacity(ctx.Player, ctx.Player.FuelPerLap), 2f);
                int refuelStops = this.Rules.RefuelAllowed ? projected.StopsNeeded : 0;
                // Refuel stops count toward mandatory ones. Mandatory 2, none made and 1 refuel
                // stop gives 1 + max(0, 2 - 0 - 1) = 2.
                int stopsLeft = refuelStops + Math.Max(0, this.Rules.MandatoryStops - this._pit.StopsMade - refuelStops);
                if (stopsLeft > 0)
                {
                    // Laps are recounted with stopsLeft times this.PitLossSeconds() as extra time,
                    // so each stop shortens the lap count.
                    lapsLeft = TimedRace.LapsRemaining(timeLeft, lapPace, lapFraction, referencePace, referenceOffset,
                        stopsLeft * this.PitLossSeconds());
                }
            }
        }
        this._energy.Update(ctx.Player.CompletedLaps, ctx.Player.EnergyLeft, ctx.Player.InPitLane);
        if (wasInPitLane && !ctx.Player.InPitLane)
        {
            this._tyreWear.NewStint();
        }

        DegradationFit degFit = this._tyreModel.Fit();

        DegradationFactors factors = new DegradationFactors(
            ctx.Player.RoadTemp > 0f ? ctx.Player.RoadTemp : ctx.Player.AirTemp, null,
            ctx.Player.Fuel,
            ctx.Player.MaxFuel > 0f ? ctx.Player.MaxFuel : 0f, 0.15f, 2f);
        IReadOnlyList<RemoteCandidateRow> candidateRows = this.ScoreCandidates(snapshot, ctx.Player, degFit, lapsLeft);
        this.RecordMemory(snapshot, ctx.Player);
        this.AnnounceCalibration(snapshot, ctx.Player);

        float fuelPerLap = FuelLapEstimate.Resolve(ctx.Player.FuelPerLap, this._cleanLaps, this.FuelPerLapEstimate(ctx.Player), this._calibrationProfile, ctx.Player.Fuel,
                                             ctx.Player.FuelEstimatedLaps, this._fuelRate.PerLap);
        // lapsLeft is -1 when unknown, so only an exact 0 (or _crossedUnderChequered) means finished.
        bool finished = lapsLeft == 0 || this._crossedUnderChequered;
        // Kept for the opponent block, which runs before the throttle on later frames.
        this._fuelPerLap = fuelPerLap;
        this._lapsRemaining = lapsLeft;
        bool stopNeeded = false;
        int lapsOfFuel = 0;
        int? windowOpen = null;
        int? windowClose = null;
        string lapsLeftText = lapsLeft < 0 ? alz.asu.Cv() : $"{lapsLeft}{alz.asu.my()}";
        string energyKind = alz.asu.cW();
        float fuelAvailable = ctx.Player.Fuel + lapFraction * fuelPerLap;
        float perLap = fuelPerLap, tankCapacity = this.TankCapacity(ctx.Player, fuelPerLap);
        // Reserve comes from _fuelRate only when rate and laps are known, with laps capped at whole laps
        // in the tank. Example: 30 left, 20 L at 3 L per lap gives min(30, 6) = 6. Otherwise it is
        // 2.
        float reserve = (fuelPerLap > 0f && lapsLeft > 0)
            ? this._fuelRate.Reserve(2f, Math.Min(lapsLeft, (int)(ctx.Player.Fuel / fuelPerLap))) : 2f;
        this._fuelReserve = reserve;

        // Electric: the energy store runs out before the fuel does, so it drives the window.
        if (ctx.Player.EnergyCapacity > 0f && this._energy.PerLap is float energyPerLap && energyPerLap > 0f
            && this._energy.LapsLeft(ctx.Player.EnergyLeft, ctx.Player.EnergyCapacity) is int energyLaps
            && (fuelPerLap <= 0f || energyLaps < (int)Math.Floor(Math.Max(0f, ctx.Player.Fuel - reserve) / fuelPerLap)))
        {
            // Energy takes over when there is no fuel rate, or it lasts fewer laps than the fuel
            // beyond reserve. Example: 30 L, reserve 2, 3 L per lap gives 9 laps, so 7 energy laps
            // wins. The reserve becomes 2 % of capacity.
            energyKind = alz.asu.NF();
            fuelAvailable = ctx.Player.EnergyLeft + lapFraction * energyPerLap;
            perLap = energyPerLap; tankCapacity = ctx.Player.EnergyCapacity;
            reserve = ctx.Player.EnergyCapacity * 0.02f;
        }
        this._standingCall = energyKind;

        TankWindow tankWindow = default;
        float? mustSave = null, saveTarget = null;
        int mandatoryStops = 0;
        int? mandatoryOpen = null, mandatoryClose = null;
        // No window without a positive rate and a known lap count, or once finished.
        if (!finished && perLap > 0f && lapsLeft >= 0)
        {
            tankWindow = TankWindow.Compute(lapsLeft, fuelAvailable, perLap, tankCapacity, reserve);
            lapsOfFuel = tankWindow.LapsOfFuel;
            if (this.Rules.RefuelAllowed)
            {
                stopNeeded = tankWindow.StopsNeeded > 0;
                if (stopNeeded)
                {
                    // A positive value from this.SelectedStopsLive() can only move the close earlier, never later.
                    int closeLap = this.SelectedStopsLive() is int lockedClose && lockedClose > 0 ? Math.Min(tankWindow.CloseLap, lockedClose) : tankWindow.CloseLap;
                    // Last boxable lap: a critical fuel margin pulls the close forward.
                    closeLap = Math.Max(1, closeLap - (FuelCritical.Laps(this.LapTimeEstimateS(ctx.Player)) - 1));
                    // Open is never after close. Both are laps from now made absolute: close 8 at
                    // 20 completed laps is lap 28. Close is at least 1.
                    windowOpen = Math.Min(tankWindow.OpenLap, closeLap) + ctx.Player.CompletedLaps;
                    windowClose = closeLap + ctx.Player.CompletedLaps;
                }

                var skip = FuelSave.ToSkipAStop(lapsLeft, fuelAvailable, perLap, tankCapacity, reserve, tankWindow.StopsNeeded);
                if (skip.HasValue)
                {
                    var (must, target) = skip.Value;
                    saveTarget = target;
                    mustSave = must;
                }
            }
            else if (tankWindow.StopsNeeded > 0)
            {
                // No refuelling: finish within the current tank.
                float allowed = Math.Max(0f, fuelAvailable - reserve) / lapsLeft;
                // lapsLeft is at least 1 here, because 0 means finished. Example: 30 available,
                // reserve 2, 10 laps gives 2.8 allowed per lap; at 3.2 per lap, save 0.4.
                mustSave = perLap - allowed;
                saveTarget = allowed;
                // The tank cannot be topped up, so no laps-of-fuel figure is shown.
                lapsOfFuel = 0;
            }
        }

        if (this._isRace && !finished && this.Rules.MandatoryStops > 0 && lapsLeft > 2)
        {
            int mandatoryLeft = Math.Max(0, this.Rules.MandatoryStops - this._pit.StopsMade);
            int refuelMapped = this.Rules.RefuelAllowed ? tankWindow.StopsNeeded : 0;
            // Stops already forced by fuel satisfy the mandatory count first.
            mandatoryStops = Math.Max(0, mandatoryLeft - refuelMapped);
            if (mandatoryStops > 0)
            {
                // Example: 10 laps done and 30 left gives a window from lap 20 to lap 38. A third
                // of laps left is at least 1.
                mandatoryOpen = ctx.Player.CompletedLaps + Math.Max(1, lapsLeft / 3);
                mandatoryClose = ctx.Player.CompletedLaps + lapsLeft - 2;
            }
        }
        this._stopsNeeded = (this.Rules.RefuelAllowed ? tankWindow.StopsNeeded : 0) + mandatoryStops;

        // ── Rival pit predictions ────────────────────────────────────────────
        List<OpponentPrediction> pitting = this._opponentTracker.Predictions.Where(new Func<OpponentPrediction, bool>(ctx.PitsThisLapOrLater)).ToList();
        // Laps from now to the earliest predicted rival stop, or null if none.
        int? nextRivalStop = pitting.Count > 0
            ? pitting.Min(new Func<OpponentPrediction, int>(LiveStrategyEngine.Filters.Instance.PitLapOf)) - ctx.Player.CompletedLaps
            : null;

        PitRushWindow? rush = this._opponentTracker.PitRushWindows.FirstOrDefault(new Func<PitRushWindow, bool>(ctx.IsStillOpen));
        string rushText;
        if (rush != null)
        {
            rushText = $"{rush.RivalCount}{alz.asu.Nf()}{rush.OpenLap}{alz.asu.fm()}{rush.CloseLap}{alz.asu.NG()}";
        }
        else if (nextRivalStop is int soonStop && soonStop <= 3)
        {
            rushText = $"{pitting.Count(new Func<OpponentPrediction, bool>(ctx.PitsWithinThreeLaps))}{alz.asu.Ng()}";
        }
        else if (nextRivalStop is int laterStop)
        {
            rushText = $"{alz.asu.HR()}{laterStop}{alz.asu.my()}";
        }
        else
        {
            rushText = alz.asu.NH();
        }

        bool onWets = ctx.Player.Tyres.Compound.Contains(alz.asu.Nh(), StringComparison.OrdinalIgnoreCase) || ctx.Player.Tyres.RainTyres > 0;
        WeatherAdvice weather = WeatherAdvisor.Evaluate(snapshot.Session.Weather, onWets);

        // Remember the worst intensity reached and the lap the rain was last seen.
        bool raining = snapshot.Session.Weather == alz.asu.fT() || snapshot.Session.Weather == alz.asu.NI() || ctx.Player.RainIntensity > 0;
        if (raining)
        {
            this._lastRainLap = ctx.Player.CompletedLaps;
            // Keeps the worst intensity seen, capped at 1. Rain reported by weather with no
            // positive intensity counts as 1.
            this._peakWetness = Math.Max(this._peakWetness, ctx.Player.RainIntensity <= 0 ? 1f : Math.Min(1f, ctx.Player.RainIntensity));
        }

        // Wet-to-dry switch: advised once the track has dried, never by a fixed lap count.
        string trackText = alz.asu.Cv();
        bool switchToDry = false;
        string? recommended = null;
        if (this._lastRainLap is int rainLap && rainLap >= 0)
        {
            // While it rains, wetness is at least 0.1.
            float wetness = raining ? Math.Max(0.1f, this._peakWetness) : this._peakWetness;
            float surfaceTemp = ctx.Player.RoadTemp > 0f ? ctx.Player.RoadTemp : ctx.Player.AirTemp;
            int lapsSinceRain = raining ? 0 : Math.Max(0, ctx.Player.CompletedLaps - rainLap);
            DryingAdvice drying = WeatherAdvisor.AssessDrying(wetness, surfaceTemp, lapsSinceRain);
            // _lastRainLap is refreshed on every raining frame, so a dry switch needs at least one
            // completed lap after the rain was last seen.
            switchToDry = onWets && !raining && drying.RecommendedCompound == alz.asu.Ni()
                && ctx.Player.CompletedLaps - rainLap >= 1;
            recommended = drying.RecommendedCompound;
            trackText = drying.RecommendedCompound == alz.asu.Ni() ? alz.asu.NL()
                : drying.RecommendedCompound == alz.asu.NJ() ? $"{alz.asu.Nk()}{drying.LapsUntilDry}{alz.asu.NK()}"
                : $"{alz.asu.Nj()}{drying.LapsUntilInter}{alz.asu.NK()}";
        }

        TyreKind? tyreSwitch = null;
        if (recommended != null && ctx.Player.Tyres.Compound.Length > 0)
        {
            bool hasInters = CarTypeClassifier.ProfileFor(this._planCar).Compounds.Contains(alz.asu.NJ());
            tyreSwitch = TyreChoice.SwitchTo(TyreChoice.Fitted(ctx.Player.Tyres.Compound, ctx.Player.Tyres.RainTyres),
                TyreChoice.Wanted(recommended, hasInters), raining);
        }

        // Temperature trend is shown only when there is no drying text and the trend is at least
        // 0.1 per lap.
        if (trackText == alz.asu.Cv() && this._trackTempTrend.PerLap is float tempTrend && Math.Abs(tempTrend) >= 0.1f)
        {
            trackText = $"{alz.asu.Nl()}{(tempTrend > 0f ? alz.asu.Nm() : alz.asu.NM())}{alz.asu.bc()}{Math.Abs(tempTrend).ToString(alz.asu.Ho())}{alz.asu.NN()}";
        }

        // Unserved penalty: remember the lap it was first seen.
        PenaltyInfo? penalty = PenaltyModel.Classify(ctx.Player.PenaltyTime);
        if (penalty != null && penalty.Type == alz.asu.fv())
        {
            // First-seen lap stays fixed until the penalty is no longer of that type.
            if (this._penaltyLap == null) { this._penaltyLap = ctx.Player.CompletedLaps; }
        }
        else { this._penaltyLap = null; }
        this._cautionPace.Update(snapshot.Session.Caution ?? alz.asu.I(), ctx.Player.SpeedKmh, ctx.Player.InPitLane,
                        Environment.TickCount64 / 1000d);
        string penaltyText = penalty?.Message ?? alz.asu.I();
        string penaltyColor = penalty != null && penalty.Type == alz.asu.fv() ? alz.asu.No()
            : penalty != null && penalty.Type == alz.asu.Nn() ? alz.asu.NO() : alz.asu.mj();

        bool hasFuelRate = ctx.Player.FuelPerLap > 0f || this.FuelPerLapEstimate(ctx.Player) > 0f;
        bool hasGaps = ctx.Player.GapAhead > 0f || ctx.Player.GapBehind > 0f;
        ConfidenceInfo confidence = ConfidenceMeter.Evaluate(hasFuelRate, degFit.SampleCount, this._pitDeltaMeter.StopCount > 0, hasGaps, this._plan != null);
        var missing = new List<string>();
        if (!(ctx.Player.FuelPerLap > 0f) && !(this.FuelPerLapEstimate(ctx.Player) > 0f))
        {
            missing.Add(alz.asu.NP());
        }
        // The list flags fewer than 10 samples, although the undercut and racecraft checks accept
        // 5.
        if (degFit.SampleCount < 10)
        {
            missing.Add(alz.asu.Np());
        }
        if (this._pitDeltaMeter.StopCount == 0)
        {
            missing.Add(alz.asu.NQ());
        }
        if (!(ctx.Player.GapAhead > 0f) && !(ctx.Player.GapBehind > 0f))
        {
            missing.Add(alz.asu.aE());
        }
        if (this._plan == null)
        {
            missing.Add(alz.asu.Nq());
        }
        string confidenceText = missing.Count == 0 ? confidence.Label
            : string.Concat(confidence.Label, alz.asu.NR(), string.Join(alz.asu.Ft(), missing));
        // Thresholds: 0.75 and above, then 0.45 and above, otherwise the last color.
        string confidenceColor = confidence.Score >= 0.75f ? alz.asu.Nr() : confidence.Score >= 0.45f ? alz.asu.NO() : alz.asu.mj();

        // Compound advice from the planned stint length and track temperature.
        float stintLength = this._plan != null && this._plan.LapsPerStint > 0f ? this._plan.LapsPerStint : this._cleanLaps;
        IReadOnlyList<string> compounds = CarTypeClassifier.ProfileFor(this._planCar).Compounds;
        float compoundTemp = ctx.Player.RoadTemp > 0f ? ctx.Player.RoadTemp : ctx.Player.AirTemp;
        CompoundAdvice compoundAdvice = CompoundAdvisor.Recommend(stintLength, compoundTemp, compounds);
        string compoundText = this._plan != null && this._plan.LapsPerStint > 0f
            ? string.Concat(compoundAdvice.Label, alz.asu.bg(), compoundAdvice.Reason, alz.asu.H())
            : (ctx.Player.Tyres.Compound.Length > 0 ? ctx.Player.Tyres.Compound : compoundAdvice.Label) ?? alz.asu.I();

        // Undercut on the car ahead: gap against the fresh-tyre gain before the rival stops.
        float? undercutGain = null;
        string? undercutTarget = null;
        bool undercutConfident = false;
        // Without a fit the gain is 0.5 s. Otherwise it is the slope times stint laps (at least
        // 1), floored at 0.3. Example: slope 0.08 over 6 laps gives 0.48; over 2 laps, 0.16
        // becomes 0.3.
        float freshTyreGain = !degFit.HasFit ? 0.5f
            : Math.Max(0.3f, DegradationModel.AdjustedSlopePerLap(degFit, factors) * Math.Max(1, this._cleanLaps));
        ctx.ClassPosition = this.ClassPosition(snapshot, ctx.Player);
        float gapAhead = this.GapAhead(snapshot, ctx.Player);
        if (gapAhead > 0f && ctx.ClassPosition > 1)
        {
            OpponentPrediction? undercutRival = this._opponentTracker.Predictions.FirstOrDefault(new Func<OpponentPrediction, bool>(ctx.IsCarAhead));
            // Only rivals with an observed, not estimated, pit lap after the current lap are used.
            if (undercutRival != null && !undercutRival.Estimated && undercutRival.PredictedPitLap is int rivalPit && rivalPit > ctx.Player.CompletedLaps)
            {
                int boxLap = UnderCutAdvisor.ClampBoxLap(ctx.Player.CompletedLaps, windowOpen, windowClose);
                if (boxLap < rivalPit)
                {
                    // 1 s is taken off the expected gain as a margin.
                    undercutGain = UnderCutAdvisor.Evaluate(gapAhead, rivalPit - boxLap, freshTyreGain).ExpectedGainSeconds - 1f;
                    undercutTarget = undercutRival.Name;
                    // Spoken as confident only with 5 or more samples, a fit, a measured stop, and
                    // at least one observed rival stint.
                    undercutConfident = degFit.SampleCount >= 5 && degFit.HasFit && this._pitDeltaMeter.StopCount > 0 && undercutRival.ObservedStints >= 1;
                }
            }
        }

        // ── Racecraft: battles + clean air ───────────────────────────────────
        BattleCall? battle = null;
        int? cleanAirLap = null;
        if (this._isRace && !finished && !ctx.Player.InPitLane)
        {
            LiveStrategyEngine.RivalScope rivalScope = new LiveStrategyEngine.RivalScope();
            List<RivalCar> rivals = this.Rivals(snapshot, ctx.Player);
            float pitLoss = this.PitLossSeconds();
            this._projectedPosition = FinishProjection.Position(rivals, lapsLeft, this._stopsNeeded, pitLoss,
                penalty != null && penalty.Type == alz.asu.Nn() ? penalty.TimeSeconds : 0f);
            bool evidence = degFit.HasFit && degFit.SampleCount >= 5 && this._pitDeltaMeter.StopCount > 0;
            rivalScope.Cover = this._opponentTracker.Predictions.FirstOrDefault(new Func<OpponentPrediction, bool>(ctx.IsCarBehind));
            RivalCar? coverRival = rivalScope.Cover != null ? rivals.FirstOrDefault(new Func<RivalCar, bool>(rivalScope.IsCoverCar)) : null;
            RivalCar? overcutRival = null;
            // Overcut is looked for only when there is no undercut target.
            if (undercutTarget == null && ctx.ClassPosition > 1)
            {
                rivalScope.Overcut = this._opponentTracker.Predictions.FirstOrDefault(new Func<OpponentPrediction, bool>(ctx.IsOvercutTarget));
                if (rivalScope.Overcut != null)
                {
                    overcutRival = rivals.FirstOrDefault(new Func<RivalCar, bool>(rivalScope.IsOvercutCar));
                }
            }

            if (evidence && stopNeeded && coverRival != null && coverRival.Observed && windowOpen is int openLap)
            {
                // Box lap: a locked lap first, then window close, then window open.
                int coverBox = BrainPlan.EffectiveLocks.BoxLap ?? windowClose.GetValueOrDefault(openLap);
                battle = Racecraft.Cover(ctx.Player.CompletedLaps, coverRival, coverBox, windowOpen, windowClose, freshTyreGain, 1f);
            }
            // A null undercut gain counts as not positive here.
            if (battle == null && evidence && !(undercutGain > 0f) && overcutRival != null && overcutRival.Observed)
            {
                battle = Racecraft.Overcut(ctx.Player.CompletedLaps, overcutRival, pitLoss, freshTyreGain, 1f, rivals);
            }
            if (stopNeeded && windowOpen is int cleanOpen && windowClose is int cleanClose)
            {
                cleanAirLap = Racecraft.CleanAirLap(ctx.Player.CompletedLaps, cleanOpen, cleanClose, pitLoss, rivals);
            }

            // The diagnostic record is written once per completed lap, tracked in _lastSnapLap.
            if (ctx.Player.CompletedLaps != this._lastSnapLap)
            {
                this._lastSnapLap = ctx.Player.CompletedLaps;
                WriteSnap(snapshot, ctx.Player, new
                {
                    Evidence = evidence,
                    Samples = degFit.SampleCount,
                    HasFit = degFit.HasFit,
                    HasStops = this._pitDeltaMeter.StopCount > 0,
                    PitLoss = pitLoss,
                    TyreGain = freshTyreGain,
                    StopNeeded = stopNeeded,
                    WindowOpen = windowOpen,
                    WindowClose = windowClose,
                    AheadIndex = ctx.ClassPosition,
                    Cover = coverRival != null
                        ? new { coverRival.Name, coverRival.GapToMe, coverRival.PredictedPitLap, coverRival.Observed } : null,
                    CoverPrediction = rivalScope.Cover != null
                        ? new { rivalScope.Cover.Name, rivalScope.Cover.PredictedPitLap, rivalScope.Cover.ObservedStints, rivalScope.Cover.Estimated } : null,
                    Overcut = overcutRival != null
                        ? new { overcutRival.Name, overcutRival.GapToMe, overcutRival.PredictedPitLap, overcutRival.Observed } : null,
                    UndercutGain = undercutGain,
                    Battle = battle != null
                        ? $"{battle.Kind}{alz.asu.bc()}{battle.Rival}{alz.asu.hW()}{battle.BoxLap}{alz.asu.NS()}{battle.GainSeconds.ToString(alz.asu.Ho())}"
                        : null,
                    CleanAirLap = cleanAirLap,
                });
            }
        }

        // A null from this.ObserveWear(ctx.Player) passes, because the lifted comparison is false.
        bool tyreLifeKnown = degFit.HasFit && degFit.SampleCount >= 5 && !(this.ObserveWear(ctx.Player) < 0.5f);
        // Example: end of life at stint lap 18 with _cleanLaps 16 leaves 2 laps, so tyres are near the
        // end.
        bool tyresNearEnd = tyreLifeKnown
            && DegradationModel.EndOfLifeLapInStint(degFit, factors, 0f, 0f) is int endOfLife
            && Math.Max(0, endOfLife - Math.Max(1, this._cleanLaps)) <= 2;

        if (!this._isRace && this._driverRotation?.Stints is { Count: > 1 })
        {
            this.ExplainRotation(string.Concat(alz.asu.Ns(), snapshot.Session.SessionType, alz.asu.NT()));
        }
        DriverSwap? driverSwap = this._isRace ? this.NextDriverSwap(snapshot, ctx.Player) : null;

        bool underCaution = snapshot.Session.Caution == alz.asu.lR() || snapshot.Session.Caution == alz.asu.lr()
            || snapshot.Session.Caution == alz.asu.lS();
        bool cautionStopMapped = this.WindowCovers(tankWindow, lapsLeft, perLap, tankCapacity, reserve, mandatoryStops);
        // True for the exit lap and the lap after it.
        bool justPitted = this._pitExitLap is int exitLap && exitLap >= 0 && ctx.Player.CompletedLaps - exitLap < 2;
        CallInputs callInputs = new CallInputs(ctx.Player.CompletedLaps, lapsOfFuel, stopNeeded, windowOpen, windowClose,
            undercutGain, undercutTarget, nextRivalStop, tyresNearEnd, weather.Level == alz.asu.Nt(), Classify(snapshot),
            CautionStop.Worth(underCaution, this._stopsNeeded, lapsLeft, cautionStopMapped, justPitted),
            mandatoryStops, mandatoryOpen, mandatoryClose, this.ObserveWear(ctx.Player), switchToDry, mustSave, saveTarget,
            undercutConfident, energyKind);
        StrategyCall call = UnderCutAdvisor.Compose(callInputs);

        bool onOutLap = this._pitExitLap is int exitLapNow && ctx.Player.CompletedLaps <= exitLapNow;
        int criticalLaps = FuelCritical.Laps(this.LapTimeEstimateS(ctx.Player));
        CautionDecision? cautionDecision = null;
        if (this._isRace)
        {
            string cautionNow = snapshot.Session.Caution ?? alz.asu.I();
            bool cautionMapped = this.WindowCovers(tankWindow, lapsLeft, perLap, tankCapacity, reserve, mandatoryStops);
            bool recentStop = this._pitExitLap is int recentExit && ctx.Player.CompletedLaps - recentExit < 2;
            int slowCars = snapshot.Opponents?.Entries.Count(new Func<OpponentEntry, bool>(LiveStrategyEngine.Filters.Instance.IsRivalInPits)) ?? 0;
            cautionDecision = CautionPlanner.Decide(cautionNow, this._stopsNeeded, lapsLeft, cautionMapped, recentStop,
                this.Rules.PitsClosedUnderCaution, this.PitLossSeconds(), this.CautionSpeedRatio(snapshot, ctx.Player), BrainPlan.EffectiveLocks.Caution, slowCars);
        }

        string cautionState = snapshot.Session.Caution ?? alz.asu.I();
        PenaltyPlan? penaltyPlan = this._isRace && this._penaltyLap is int penaltyLap
            ? PenaltyPlanner.Plan(penalty, penaltyLap, ctx.Player.CompletedLaps, lapsLeft) : null;
        RepairAdvice? repair = this.AdviseRepair();
        bool repairDue = repair != null && repair.Kind == alz.asu.NU();
        float? stretchTarget = !this._isRace || !this.Rules.RefuelAllowed || stopNeeded
            ? null : this.SaveToFlag(lapsLeft, fuelAvailable, perLap, reserve);
        int? tyreSetsLeft = this._tyreSets.SetsLeft(this.Rules.NewTyreSets);
        FeedHealth feedHealth = this.ReadFeedHealth(snapshot);
        CarTrouble carTrouble = this.BuildCarTrouble();
        TrackState trackState = this.BuildTrackState(snapshot, ctx.Player, lapsLeft, finished);
        PenaltyState penaltyState = this.BuildPenaltyState(ctx.Player, penalty);
        RainForecast forecast = new RainForecast(snapshot.Session.RainIn10Min, snapshot.Session.RainIn30Min,
            TyreChoice.Fitted(snapshot.Player.Tyres.Compound, snapshot.Player.Tyres.RainTyres) == TyreKind.Slick,
            ctx.Player.RainIntensity > 0);
        SessionRun? sessionRun = null;
        if (!this._isRace)
        {
            float runTimeLeft = snapshot.Session.SessionTimeLeft;
            float runFuel = this.LapTimeEstimateS(ctx.Player);
            // True only while completed laps still equal the exit lap.
            bool firstLapOut = this._pitExitLap is int runExit && runExit >= 0 && ctx.Player.CompletedLaps - runExit < 1;
            sessionRun = new SessionRun(runTimeLeft, runFuel, ctx.Player.InPitLane, firstLapOut, false, this._cleanLaps,
                this.ObserveWear(ctx.Player) ?? -1f);
        }
        // Example: 20 available, reserve 2, 6 laps at 3.1 leaves -0.6, which is short.
        bool fuelShort = this._isRace && this.Rules.RefuelAllowed && !stopNeeded && mandatoryStops == 0 && lapsLeft > 0 && perLap > 0f
            && fuelAvailable - reserve - lapsLeft * perLap < 0f;

        BrainContext brainContext = new BrainContext(this.Rules, finished, underCaution, this._cleanLaps, 0f, this._stopsNeeded, battle,
            cleanAirLap, onOutLap, cautionDecision, cautionState, penaltyPlan, repairDue, lapsLeft, stretchTarget,
            tyreSwitch, criticalLaps, driverSwap, tyreSetsLeft, feedHealth, carTrouble, trackState, penaltyState,
            forecast, sessionRun, null, fuelShort);

        PlanLocks locks = BrainPlan.EffectiveLocks;
        // A selected stop count never overrides an existing stop lock.
        if (this.SelectedStops is int selectedStops && !locks.Stops.HasValue)
        {
            locks = locks with { Stops = selectedStops };
        }

        BrainDecision decision = StrategyBrain.Decide(callInputs, brainContext, locks);

        if (!ctx.Player.InPitLane)
        {
            this._brainShadow.Observe(snapshot.GameId, snapshot.Session.TrackName, ctx.Player.CompletedLaps, call, callInputs, brainContext, locks);
        }

        // The brain's call replaces the legacy one when its kind differs or it owns its wording,
        // but never once finished.
        bool brainWords = StrategyBrain.LegacyKind(decision.Call.Kind) != call.Kind || BrainCallText.OwnsWording(decision.Call);
        if (brainWords && !finished)
        {
            call = new StrategyCall(StrategyBrain.LegacyKind(decision.Call.Kind),
                                     BrainCallText.Message(decision.Call));
        }

        string why = decision.Events.FirstOrDefault(new Func<BrainEvent, bool>(LiveStrategyEngine.Filters.Instance.IsLockOverride))?.Reason ?? alz.asu.I();
        // Logged only when the reason changes and is not empty. _lastOverrideReason also records empty, so a
        // reason that returns later is logged again.
        if (why != this._lastOverrideReason && why != alz.asu.I())
        {
            this._log?.LogCall(alz.asu.Nu(), ctx.Player.CompletedLaps, alz.asu.NV(), why, alz.asu.I());
        }
        this._lastOverrideReason = why;

        string paceText = PaceAdvisor.Text(decision.Pace, decision.PaceReason);
        string paceKey = $"{decision.Pace}{alz.asu.Bs()}{decision.PaceReason}";
        // The key updates even when nothing is spoken, so a change seen in the pit lane is not
        // spoken later.
        if (paceKey != this._lastPaceKey)
        {
            this._lastPaceKey = paceKey;
            if (this._isRace && !ctx.Player.InPitLane && !finished && paceText.Length > 0
                && decision.PaceReason != alz.asu.Nv() && decision.PaceReason != alz.asu.NW() && decision.PaceReason != alz.asu.Nw())
            {
                this.Announce(alz.asu.Fi(), paceText);
            }
        }

        string advisoryText = alz.asu.I();
        BrainCall? advisory = decision.Advisory;
        if (advisory != null && !finished && !ctx.Player.InPitLane)
        {
            advisoryText = BrainCallText.Advisory(advisory);
            string advisoryKey = $"{advisory.Kind}{alz.asu.Bs()}{advisory.Reason}{alz.asu.Bs()}{advisory.TargetLap}";
            // Repeats when the key changes, or after 5 laps on the same one.
            if (BrainSettings.SpeakAdvisories && this._isRace && (advisoryKey != this._lastAdvisoryKey || ctx.Player.CompletedLaps - this._lastAdvisoryLap >= 5))
            {
                this._lastAdvisoryKey = advisoryKey;
                this._lastAdvisoryLap = ctx.Player.CompletedLaps;
                this.Announce(alz.asu.Ez(), advisoryText);
            }
        }

        if (finished)
        {
            call = new StrategyCall(alz.asu.fr(), alz.asu.NX());
        }
        else if (!brainWords)
        {
            call = Reconcile(call, windowOpen, windowClose, pitting);
        }

        // In the pit lane this replaces both the brain and legacy calls.
        if (ctx.Player.InPitLane && !finished && this._isRace)
        {
            call = this.BuildFuelCall(ctx.Player, fuelPerLap, lapsLeft);
        }
        else if (!finished)
        {
            call = this.ApplyCarCondition(call, decision.Call.Reason);
        }

        // Same window as last time: hold the earlier wording.
        if (call.Kind == alz.asu.w() && windowOpen is int heldOpen && windowClose is int heldClose)
        {
            // A shift of up to one lap at either end keeps the old message. Held 24–28 and new
            // 25–29 keeps it; any larger move stores the new one.
            if (this._pendingCall is { } held && Math.Abs(heldOpen - held.Item1) <= 1 && Math.Abs(heldClose - held.Item2) <= 1)
            {
                call = call with { Message = held.Item3 };
            }
            else
            {
                this._pendingCall = (heldOpen, heldClose, call.Message);
            }
        }

        // After-stop amnesty: ends when it expires or when a fuel call breaks through.
        bool amnesty = this._remoteCallUntil.HasValue && DateTime.Now < this._remoteCallUntil.Value;
        bool amnestyExpired = this._remoteCallUntil.HasValue && DateTime.Now >= this._remoteCallUntil.Value;
        // Only calls of kind v() whose message contains either text break the amnesty.
        bool amnestyBroken = amnesty && call.Kind == alz.asu.v()
            && (call.Message.Contains(alz.asu.cW(), StringComparison.OrdinalIgnoreCase)
                || call.Message.Contains(alz.asu.Nx(), StringComparison.OrdinalIgnoreCase));
        // All three amnesty fields clear together, so _remoteCallMessage never outlives the deadline.
        if (amnestyBroken || amnestyExpired)
        {
            this._remoteCallUntil = null;
            this._remoteCallKind = null;
            this._remoteCallMessage = null;
            amnesty = false;
        }
        if (amnesty)
        {
            call = new StrategyCall(alz.asu.dw(), string.Concat(alz.asu.NC(), this._remoteCallMessage));
        }

        string callKind = call.Kind;
        string callMessage = call.Message;
        // The first match wins, so order matters where kinds share a color.
        string callColor = callKind == alz.asu.v() ? alz.asu.No()
            : callKind == alz.asu.dw() ? alz.asu.Nc()
            : callKind == alz.asu.x() || callKind == alz.asu.W() || callKind == alz.asu.EV() || callKind == alz.asu.ej() ? alz.asu.NO()
            : callKind == alz.asu.Ew() ? alz.asu.Nr()
            : callKind == alz.asu.eD() ? alz.asu.Br()
            : alz.asu.mj();

        string statusText;
        if (finished)
        {
            statusText = alz.asu.NX();
        }
        else if (fuelPerLap <= 0f)
        {
            statusText = alz.asu.NY();
        }
        else if (amnesty)
        {
            statusText = alz.asu.Ny();
        }
        else if (callKind == alz.asu.v())
        {
            statusText = alz.asu.fP();
        }
        else if (callKind == alz.asu.w())
        {
            statusText = windowOpen is int boxOpen && windowClose is int boxClose
                ? $"{alz.asu.NZ()}{boxOpen}{alz.asu.HK()}{boxClose}" : alz.asu.nc();
        }
        else if (callKind == alz.asu.x())
        {
            statusText = alz.asu.Nz();
        }
        else if (callKind == alz.asu.W())
        {
            statusText = alz.asu.nA();
        }
        else if (callKind == alz.asu.Ew())
        {
            statusText = alz.asu.na();
        }
        else if (callKind == alz.asu.fr())
        {
            statusText = stopNeeded && windowOpen is int firstBox
                ? $"{alz.asu.nB()}{firstBox}{alz.asu.nb()}" : alz.asu.nC();
        }
        else
        {
            statusText = alz.asu.nc();
        }

        float slope = DegradationModel.AdjustedSlopePerLap(degFit, factors);
        string degradationText = !degFit.HasFit ? alz.asu.Cv()
            : $"{degFit.FalloffPer10Laps.ToString(alz.asu.nD())}{alz.asu.nd()}{degFit.SampleCount}{alz.asu.nE()}{(slope * 10f).ToString(alz.asu.nD())}{alz.asu.ne()}";

        string endOfLifeText = tyreLifeKnown && DegradationModel.EndOfLifeLapInStint(degFit, factors, 0f, 0f) is int endOfLifeLap
            ? $"{alz.asu.nF()}{ctx.Player.CompletedLaps + Math.Max(0, endOfLifeLap - Math.Max(1, this._cleanLaps))}"
            : alz.asu.Cv();

        string planText = alz.asu.Cv();
        string planColor = alz.asu.mj();
        if (this._plan != null && this._plan.EstimatedRaceTimeSeconds > 0f && lapsLeft >= 0
            && ctx.Player.LastLapTimeMs > 0)
        {
            // The projection is total laps times the last lap. Example: 20 done and 30 left at 92
            // s gives 4600 s against the plan.
            PlanHealth health = PlanHealthMeter.Evaluate((lapsLeft + ctx.Player.CompletedLaps) * (ctx.Player.LastLapTimeMs / 1000f), this._plan.EstimatedRaceTimeSeconds);
            planText = health.Level == alz.asu.nf() ? $"{(-health.DeltaSeconds).ToString(alz.asu.Dj())}{alz.asu.ng()}"
                : health.Level == alz.asu.KU() ? $"{alz.asu.nH()}{health.DeltaSeconds.ToString(alz.asu.nh())}{alz.asu.nI()}"
                : health.Level == alz.asu.nG() ? $"{health.DeltaSeconds.ToString(alz.asu.Dj())}{alz.asu.ni()}"
                : $"{health.DeltaSeconds.ToString(alz.asu.Dj())}{alz.asu.nJ()}";
            planColor = health.Level == alz.asu.Ku() ? alz.asu.No() : health.Level == alz.asu.nG() ? alz.asu.NO() : alz.asu.Nr();
        }

        string replanText = alz.asu.I();
        string selectionText = alz.asu.I();
        string replanDetail = alz.asu.I();

        // Replan offer: the simulation found a better stop count than the one being run.
        if (BrainPlan.Mode == BrainMode.Brain && !finished && this._plan != null
            && this._plan.Stops >= 0 && this._lastSimulation is { } simulation && simulation.Candidates.Count > 0)
        {
            // With nothing selected, this is the plan's stop count minus stops already made.
            int plannedStops = this.SelectedStops ?? Math.Max(0, this._plan.Stops - this._pit.StopsMade);
            ReplanAdvice? advice = StrategyReplanner.Recommend(simulation, plannedStops, 2f);
            int bestStops = simulation.Best.Stops;
            float? winShare = this._raceOdds?.For(bestStops)?.WinShare;
            // A missing win share counts as 1, so it never blocks the offer. The same best count
            // as _declinedReplanStops is not offered again.
            if (advice != null && bestStops != this._declinedReplanStops && winShare.GetValueOrDefault(1f) >= ReplanMinWinShare)
            {
                BrainCall replanCall = new BrainCall(BrainCallKind.ReplanOffered, BrainPriority.Strategic,
                    $"{alz.asu.NB()}{bestStops}", null,
                    new BrainFacts(null, alz.asu.cW(), null, null, null, null, null, null, null, null, null,
                        advice.ExpectedGainSeconds, null, null, null, null, null, null, null, null, null, null, null, null, null),
                    false, false);
                bool proposed = BrainPlan.ProposeReplan(replanCall, BrainSettings.Replan);
                if (proposed)
                {
                    // _pitStopsRequired is the total for the race, including stops already made.
                    this._pitStopsRequired = bestStops + this._pit.StopsMade;
                }
                string replanSpoken = BrainCallText.Replan(bestStops, advice.ExpectedGainSeconds, proposed, winShare);
                replanText = proposed ? replanSpoken
                    : $"{alz.asu.nj()}{advice.ToStrategy}{alz.asu.nK()}{advice.ExpectedGainSeconds.ToString(alz.asu.bx())}{alz.asu.FQ()}";
                if (!proposed) replanDetail = replanSpoken;
                string replanKey = $"{bestStops}{alz.asu.Bs()}{proposed}";
                // Spoken once per combination of best count and whether it was proposed.
                if (this._isRace && !ctx.Player.InPitLane && replanKey != this._lastReplanKey)
                {
                    this._lastReplanKey = replanKey;
                    this.Announce(alz.asu.EW(), replanSpoken);
                }
            }
            else if (advice == null && BrainPlan.PendingReplan != null) { BrainPlan.WithdrawReplan(); }
        }

        if (this.SelectedStops is int chosenStops)
        {
            selectionText = BrainPlan.Mode != BrainMode.Brain
                ? $"{alz.asu.nk()}{chosenStops}{alz.asu.nL()}{this._lastSimulation?.Best.Stops}{alz.asu.nl()}"
                : $"{alz.asu.nM()}{chosenStops}{alz.asu.nm()}";
        }

        string stopsText = BrainPlan.Mode != BrainMode.Brain
                   ? (this.SelectedStops is int modeStops ? $"{modeStops}{alz.asu.nn()}" : alz.asu.nN())
                   : (this.SelectedStops is int brainStops ? $"{alz.asu.nO()}{brainStops}{alz.asu.nn()}" : alz.asu.Ed());
        // -1 stands for a missing window or clean-air lap.
        this._lastPitWindow = (windowOpen ?? -1, windowClose ?? -1, cleanAirLap ?? -1);

        // Fuel to finish uses a fixed 2 reserve here, not the computed one.
        string fuelToFinishText = finished || !(fuelPerLap > 0f) || lapsLeft < 0 ? alz.asu.Cv()
            : $"{LiveStrategyMath.FuelToFinish(lapsLeft, fuelPerLap, 2f).ToString(alz.asu.bx())}{alz.asu.no()}";
        string surplusText;
        if (finished || !(fuelPerLap > 0f) || lapsLeft < 0)
        {
            surplusText = alz.asu.Cv();
        }
        else
        {
            float surplus = LiveStrategyMath.FuelSurplus(ctx.Player.Fuel, LiveStrategyMath.FuelToFinish(lapsLeft, fuelPerLap, 2f));
            surplusText = surplus >= 0f
                ? $"{alz.asu.CU()}{surplus.ToString(alz.asu.bx())}{alz.asu.no()}"
                : $"{surplus.ToString(alz.asu.bx())}{alz.asu.no()}";
        }
        string weatherColor = weather.Level == alz.asu.Nt() ? alz.asu.No()
            : weather.Level == alz.asu.nP() || weather.Level == alz.asu.np() ? alz.asu.NO() : alz.asu.Nr();
        string finishText = !this._isRace || this._projectedPosition <= 0 || finished ? alz.asu.I() : $"{alz.asu.nQ()}{this._projectedPosition}";
        string fuelConfidence = energyKind == alz.asu.cW()
            ? FuelConfidence.Text(this._fuelRate.Count, this._fuelRate.PerLap, this._fuelRate.Sigma, alz.asu.nq())
            : alz.asu.I();

        this.State = new StrategyEngineState(true, snapshot.GameId, ctx.Player.Position, ctx.Player.TotalDrivers,
            ctx.Player.CompletedLaps, lapsLeft, callKind, callMessage, callColor, amnesty, this._remoteCallMessage ?? alz.asu.I(),
            statusText, lapsLeftText, fuelToFinishText, surplusText, lapsOfFuel, rushText, weather.Message, weatherColor,
            trackText, compoundText, confidenceText, confidenceColor, penaltyText, penaltyColor, degradationText,
            endOfLifeText, planText, planColor, replanText, selectionText, stopsText,
            this._opponentTracker.Predictions.ToList(), candidateRows, this._pit.StopsMade, this.PitPhaseLine(ctx.Player), this.PitHistoryLine(),
            this.BuildCarConditionText(ctx.Player), this.CurrentWarning(), this.StrategistTextAndLap().Item1, this.StrategistTextAndLap().Item2, BrainPlan.Mode.ToString(), advisoryText,
            BrainPlan.PendingReplan != null ? replanDetail : alz.asu.I(), SaveDetail(BrainPlan.EffectiveLocks), paceText,
            finishText, this.OddsLine(), fuelConfidence, driverSwap);

        // 2,500,000 ticks of 100 ns is 0.25 s, so StateUpdated fires at most four times a second however
        // often State is rebuilt.
        if (DateTime.UtcNow.Ticks - this._lastStateTicks >= 2500000L)
        {
            this._lastStateTicks = DateTime.UtcNow.Ticks;
            this.StateUpdated?.Invoke();
        }

        this.AnnounceCall(false);

        this.SpeakPosition(snapshot, ctx.Player, degFit, undercutGain, lapsLeft, penalty);
        this.RequestStrategistAdvice(snapshot, callKind, windowOpen, windowClose, undercutConfident ? undercutGain : null, undercutTarget,
               nextRivalStop, endOfLifeText, weather.Message, confidenceText, candidateRows, lapsLeft, lapsOfFuel, mandatoryStops);
    }

    // The closures of Update: the frame's own player section and class position, and the filters and
    // projections its LINQ calls take over the field. The names are those Update already uses.

    /// <summary>The player's section and class position for one frame, with the filters over the rival predictions.</summary>
    private sealed class FrameScope
    {
        public PlayerSection Player = null!;
        public int ClassPosition;

        /// <summary>A rival predicted to stop on this lap or later.</summary>
        public bool PitsThisLapOrLater(OpponentPrediction o) => o.PredictedPitLap is int lap && lap >= Player.CompletedLaps;

        /// <summary>A pit rush that has not closed yet.</summary>
        public bool IsStillOpen(PitRushWindow w) => w.CloseLap >= Player.CompletedLaps;

        /// <summary>A rival stop due within three laps.</summary>
        public bool PitsWithinThreeLaps(OpponentPrediction o) => o.PredictedPitLap - Player.CompletedLaps <= 3;

        /// <summary>The car directly ahead in class, the undercut target.</summary>
        public bool IsCarAhead(OpponentPrediction o) => o.Position == ClassPosition - 1;

        /// <summary>The car directly behind in class, the one to cover.</summary>
        public bool IsCarBehind(OpponentPrediction o) => o.Position == ClassPosition + 1;

        /// <summary>The car directly ahead in class, the overcut target.</summary>
        public bool IsOvercutTarget(OpponentPrediction o) => o.Position == ClassPosition - 1;
    }

    /// <summary>The wheel-load verdict of one frame, merged with the game's own lost-wheel flags.</summary>
    private sealed class WheelScope
    {
        public bool[] LoadLost = Array.Empty<bool>();

        /// <summary>A wheel counts as lost when the game flags it or the wheel-load check does.</summary>
        public bool IsWheelLost(bool flagged, int wheel) => flagged || LoadLost[wheel];
    }

    /// <summary>The player's own entry and whether the field is filtered to its class.</summary>
    private sealed class ClassScope
    {
        public OpponentEntry? PlayerEntry;
        public bool ByClass;

        /// <summary>An entry in the player's class.</summary>
        public bool InPlayerClass(OpponentEntry e) => e.ClassName == PlayerEntry!.ClassName;

        /// <summary>The tracker's frame for an entry, placed in class when the field is filtered by class.</summary>
        public OpponentFrame ToFrame(OpponentEntry e) => new(e.Index, e.DriverName,
            ByClass && e.PositionInClass > 0 ? e.PositionInClass : e.Position, e.Laps, e.PitStatus, e.IsPlayer,
            e.BestLapTime ?? 0f, e.RaceNumber, e.CarId);
    }

    /// <summary>The predictions of the car to cover and of the overcut target.</summary>
    private sealed class RivalScope
    {
        public OpponentPrediction? Cover, Overcut;

        /// <summary>The rival car of the cover prediction.</summary>
        public bool IsCoverCar(RivalCar r) => r.Name == Cover!.Name;

        /// <summary>The rival car of the overcut prediction.</summary>
        public bool IsOvercutCar(RivalCar r) => r.Name == Overcut!.Name;
    }

    /// <summary>The filters and projections of Update that read nothing of the frame.</summary>
    private sealed class Filters
    {
        public static readonly Filters Instance = new();

        /// <summary>The player's own entry.</summary>
        public bool IsPlayer(OpponentEntry e) => e.IsPlayer;

        /// <summary>The predicted stop lap of a rival that has one.</summary>
        public int PitLapOf(OpponentPrediction o) => o.PredictedPitLap.GetValueOrDefault();

        /// <summary>The brain's reason for overriding a lock.</summary>
        public bool IsLockOverride(BrainEvent e) => e.Kind == BrainEventKind.LockOverridden;

        /// <summary>A rival in the pits right now.</summary>
        public bool IsRivalInPits(OpponentEntry e) => !e.IsPlayer && (e.PitStatus == alz.asu.Pc() || e.PitStatus == alz.asu.Pp());
    }
}
