/*
 * Turns each telemetry snapshot into race-engineer output: UpdateFlags announces caution,
 * green-flag and yellow-flag voice calls, and ScoreCandidates turns pace, fuel, tyre, pit and rule
 * inputs into ranked pit-stop strategy rows. Both depend on timestamps and rounded values kept on
 * the engine between snapshots, so each call's output depends on earlier ones. Yellow calls are
 * throttled by global and per-sector cooldowns. Strategy results are cached and only recomputed
 * when a rounded input changes. Dispose flushes the session profile and detaches the hub handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Minotra.Domain.Catalog;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Telemetry.Core;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;
using YellowLine = alz.asu;

namespace Minotra.Desktop.Services;

public sealed partial class LiveStrategyEngine : IDisposable
{
    /// <summary>
    /// Checks are applied in priority order. A full-course caution wins and returns early. Next, a
    /// yellow position in metres is used when the session reports one and the player is on track.
    /// Only then does the sector-based fallback run.
    /// </summary>
    private void UpdateFlags(TelemetrySnapshot snapshot, PlayerSection player)
    {
        if (snapshot.Session.Caution == YellowLine.lR())
        {
            // The caution voice line is only announced on the transition into caution, and the
            // green flag only on the transition out, so repeated snapshots stay silent.
            if (!_fullCourseYellow)
                Announce(YellowLine.Fk(), VoiceLines.FullCourseYellow());
            _fullCourseYellow = true;
            return;
        }
        if (_fullCourseYellow)
        {
            _fullCourseYellow = false;
            Announce(YellowLine.FM(), VoiceLines.GreenFlag());
        }
        if (snapshot.Session.YellowDistanceM >= 0 && snapshot.Session.TrackLengthM > 0 && !player.InPitLane)
        {
            var trackPosition = player.TrackPosition;
            if (trackPosition >= 0 && trackPosition <= 1)
            {
                var trackLength = snapshot.Session.TrackLengthM;
                // Gets the distance to the yellow as a fraction of a lap, wrapped into 0..1. For
                // example, with a 5000 m track, a yellow at 1000 m and ClassTraffic.Fraction
                // returning 0.9: 0.2 - 0.9 = -0.7, which wraps to 0.3, so the yellow is 1500 m
                // ahead.
                var fraction = snapshot.Session.YellowDistanceM / trackLength - ClassTraffic.Fraction(player.TrackPosition);
                if (fraction < 0) fraction++;
                var distanceAhead = fraction * trackLength;
                // Groups the yellow position into 100 m buckets (1234 m gives bucket 12), so small
                // shifts in the reported spot don't count as a new yellow.
                var yellowBucket = (int)(snapshot.Session.YellowDistanceM / 100);
                var now = DateTime.Now;
                // The second test catches a yellow just behind the player. Crawling within 250 m
                // on either side is treated like the player's own incident.
                var nearAndSlow = (distanceAhead < 250 || trackLength - distanceAhead < 250) && player.SpeedKmh < 60;
                // Recording the bucket without announcing suppresses a later call about this same
                // yellow.
                if (OwnIncident || nearAndSlow)
                {
                    _lastYellowBucket = yellowBucket;
                    _lastYellowBucketCall = now;
                    return;
                }
                // Calls only yellows under 1000 m ahead that are new, or whose bucket was last
                // called 60 s ago or more, and only with at least 8 s since any yellow call.
                if (distanceAhead > 0 && distanceAhead < 1000 && (yellowBucket != _lastYellowBucket || now - _lastYellowBucketCall >= TimeSpan.FromSeconds(60)) && now - _lastYellowCallTime >= TimeSpan.FromSeconds(8))
                {
                    Announce(YellowLine.Fk(), VoiceLines.YellowAheadMetres(distanceAhead));
                    _lastYellowBucket = yellowBucket;
                    _lastYellowBucketCall = now;
                    _lastYellowCallTime = now;
                }
                return;
            }
        }
        var sector = player.CurrentSector;
        if (sector < 1 || sector > 3 || player.InPitLane)
        {
            // Without a valid sector 1–3, or in the pit lane, the remembered callout is reset, so
            // the next valid sector starts from a clean comparison.
            _lastYellowCallout = YellowLine.I();
            return;
        }
        if (OwnIncident)
        {
            // Stamps every current yellow sector as just called, so the 90 s per-sector cooldown
            // below keeps the player from being warned about their own incident.
            foreach (var yellowSector in snapshot.Session.YellowSectors)
                _yellowSectorCallTimes[yellowSector] = DateTime.Now;
            _lastYellowCallout = snapshot.Session.YellowSectors.Contains(sector) ? $"{YellowLine.Ib()}{sector}" : YellowLine.I();
            return;
        }
        // Wraps 3 back to 1, so sector 3 looks ahead to sector 1.
        var nextSector = sector % 3 + 1;
        var yellowSectors = snapshot.Session.YellowSectors;
        var result = yellowSectors.Contains(sector) ? $"{YellowLine.Ib()}{sector}" : yellowSectors.Contains(nextSector) ? $"{YellowLine.nf()}{nextSector}" : YellowLine.I();
        var callout = result;
        // The prefix tells which sector the callout is about, and that sector's cooldown is then
        // checked and stamped.
        var alertSector = callout.StartsWith(YellowLine.Ib()) ? sector : nextSector;
        var alertTime = DateTime.Now;
        // Announces only a changed callout, at least 30 s after any yellow call and at least 90 s
        // after the last call for that sector.
        if (callout.Length > 0 && callout != _lastYellowCallout && alertTime - _lastYellowCallTime >= TimeSpan.FromSeconds(30) && (!_yellowSectorCallTimes.TryGetValue(alertSector, out var lastAlert) || alertTime - lastAlert >= TimeSpan.FromSeconds(90)))
        {
            Announce(YellowLine.Fk(), callout.StartsWith(YellowLine.Ib()) ? VoiceLines.YellowHere() : VoiceLines.YellowAhead(nextSector));
            _yellowSectorCallTimes[alertSector] = alertTime;
            _lastYellowCallTime = alertTime;
        }
        _lastYellowCallout = callout;
    }

    /// <summary>
    /// Returns an empty list when no laps remain or no pace estimate is available; otherwise it
    /// returns the cached rows or newly simulated ones.
    /// </summary>
    private IReadOnlyList<RemoteCandidateRow> ScoreCandidates(
      TelemetrySnapshot snapshot,
      PlayerSection player,
      DegradationFit fit,
      int lapsLeft)
    {
        if (lapsLeft <= 0)
            return Array.Empty<RemoteCandidateRow>();
        var paceSeconds = LapTimeEstimateS(player);
        if (paceSeconds <= 0)
            return Array.Empty<RemoteCandidateRow>();
        var fuelPerLap = FuelLapEstimate.Resolve(player.FuelPerLap, _cleanLaps, FuelPerLapEstimate(player), _calibrationProfile, player.Fuel, player.FuelEstimatedLaps, _fuelRate.PerLap);
        var tankCapacity = TankCapacity(player, fuelPerLap);
        var stopLoss = PitLossSeconds();
        var fuelEffect = snapshot.GameId == YellowLine.Eq() ? 0.03f : 0f;
        var damagePenalty = DamagePenaltyPerLap(snapshot);
        float falloff;
        // Without a degradation fit, falloff per 10 laps comes from the plan's tyre penalty. For
        // example, 12 s over 40 laps gives 10 * 12 / 40 = 3.
        if (!fit.HasFit)
        {
            var strategyPlan = _plan;
            falloff = strategyPlan != null && strategyPlan.TotalTyrePenaltySeconds > 0f && strategyPlan.TotalLaps > 0 ? 10 * _plan.TotalTyrePenaltySeconds / _plan.TotalLaps : 0f;
        }
        else
            falloff = fit.FalloffPer10Laps;
        falloff *= _trackTempTrend.FalloffScale(lapsLeft);
        var fuelOnBoard = player.Fuel > 0 ? player.Fuel : 0f;
        var mandatoryLeft = Math.Max(0, Rules.MandatoryStops - _pit.StopsMade);
        // Inputs is refreshed on every call, even when the cached rows are returned below.
        Inputs = new StrategyInputs(fuelPerLap, tankCapacity, stopLoss, _pitDeltaMeter.StopCount > 0, lapsLeft, paceSeconds, falloff, fuelEffect, damagePenalty, fuelOnBoard, Rules.RefuelAllowed, mandatoryLeft, Rules.MaxStintLaps ?? 0);
        // Inputs are compared rounded (pace to 0.1 s, fuel on board to whole units), so telemetry
        // jitter reuses the previous result. While _scoredLapsLeft holds int.MinValue, no cache
        // hit is possible.
        if (lapsLeft == _scoredLapsLeft && MathF.Round(paceSeconds, 1) == _scoredPace && MathF.Round(fuelPerLap, 2) == _scoredFuelPerLap && MathF.Round(tankCapacity, 1) == _scoredTankCapacity && MathF.Round(stopLoss, 1) == _scoredStopLoss && MathF.Round(falloff, 3) == _scoredFalloff && MathF.Round(damagePenalty, 2) == _scoredDamagePenalty && MathF.Round(player.Fuel) == _scoredFuel && _pit.StopsMade == _scoredStopsMade && Rules == _scoredRules && _scoredSelectedStops == SelectedStops && _scoredLapsLeft != int.MinValue)
            return _remoteCandidates;
        _scoredLapsLeft = lapsLeft;
        _scoredPace = MathF.Round(paceSeconds, 1);
        _scoredFuelPerLap = MathF.Round(fuelPerLap, 2);
        _scoredTankCapacity = MathF.Round(tankCapacity, 1);
        _scoredStopLoss = MathF.Round(stopLoss, 1);
        _scoredFalloff = MathF.Round(falloff, 3);
        _scoredDamagePenalty = MathF.Round(damagePenalty, 2);
        _scoredFuel = MathF.Round(player.Fuel);
        _scoredStopsMade = _pit.StopsMade;
        _scoredRules = Rules;
        _scoredSelectedStops = SelectedStops;
        // When a fit exists, the modelled tyre life is reduced by 15%: 20 laps becomes 17.
        var tyreLife = fit.HasFit ? DegradationModel.TyreLifeLaps(fit, new DegradationFactors(20f, null, 0f, 0f, 0.15f, 2f), 0f) * 0.85f : 0f;
        // Energy is only simulated when both capacity and per-lap use are positive; otherwise
        // zeros are passed.
        var hasEnergy = player.EnergyCapacity > 0f && _energy.PerLap > 0f;
        var simulationInput = new SimulationInput(
            lapsLeft,
            0f,
            paceSeconds,
            fuelPerLap,
            tankCapacity,
            stopLoss,
            fuelEffect,
            falloff,
            _fuelReserve,
            damagePenalty,
            fuelOnBoard,
            Rules.RefuelAllowed,
            mandatoryLeft,
            hasEnergy ? _energy.PerLap.Value : 0f,
            hasEnergy ? player.EnergyLeft : 0f,
            hasEnergy ? player.EnergyCapacity : 0f,
            tyreLife,
            2f,
            Math.Max(0, _cleanLaps),
            Rules.MaxStintLaps ?? 0,
            _pitLoss.CanPriceFuel ? _pitLoss.LaneLossSeconds.Value : 0f,
            _pitLoss.CanPriceFuel ? _pitLoss.RefuelSecondsPerLiter.Value : 0f,
            _pitLoss.TyreChangeSeconds ?? 0f);
        var simulation = RaceSimulator.Simulate(simulationInput);
        _lastSimulation = simulation;
        // The caution chance is zero when rules close the pits under caution. A fit with 10 or
        // more samples passes 0.15 instead of 0.3.
        _raceOdds = RaceOdds.Run(simulationInput, simulation.Candidates, Rules.PitsClosedUnderCaution ? 0f : CautionChancePerLap, 0.45f, fit.HasFit && fit.SampleCount >= 10 ? 0.15f : 0.3f, 400, 20261124);
        // If the chosen stop count exists among the candidates, the result is rebuilt with it as
        // Best, so IsBest and Delta become relative to that choice. _lastSimulation keeps the
        // unmodified result.
        if (SelectedStops is int selectedStops)
        {
            var strategyCandidate = simulation.Candidates.FirstOrDefault(option => option.Stops == selectedStops);
            if (strategyCandidate != null)
                simulation = new SimulationResult(strategyCandidate, simulation.Candidates, simulation.FuelLimited, simulation.TimeBased);
        }
        _brainSimulation = simulation;
        _remoteCandidates = simulation.Candidates.Select(candidate =>
        {
            // Only stints with a non-empty driver that IsPlaceholderDriver accepts feed
            // StintBlocks and Drivers.
            var source = candidate.Stints.Where(s => s.Driver.Length > 0 && IsPlaceholderDriver(s.Driver)).ToList();

            return new RemoteCandidateRow(
                Stops: candidate.Stops,
                Stints: string.Join("-", candidate.Stints.Select(s => s.Laps)),
                Fuel: $"{candidate.FuelNeededLiters:F0} L",
                Time: Minotra.Domain.Strategy.RaceTime.Wall(candidate.TotalSeconds),
                InPitsText: candidate.InPitsSeconds > 0 ? $"{candidate.InPitsSeconds:F0}s" : "-",
                Delta: RaceTime.Delta(candidate.TotalSeconds - simulation.Best.TotalSeconds),
                IsBest: candidate.Stops == simulation.Best.Stops,
                StintBlocks: source.Count > 0 ? source.Select(x => (TimeSpan.FromSeconds(x.Seconds), x.OnIntermediate || x.OnSoftWeather, x.Driver, 0, (float[])null)).ToList() : null,
                Drivers: source.GroupBy(x => x.Driver).Select(x => new Minotra.Domain.Strategy.DriverTotal(x.Key, x.Sum(static s => s.Seconds), 0, 0, true, false)).ToList(),
                FuelEnds: [..candidate.FuelEnds.Select(x => x * FuelWin.Efficiency(Rules.FuelMultiplier))]);
        }).ToList();
        return _remoteCandidates;
    }

    /// <summary>
    /// Repeated calls do nothing. The session profile is flushed before the hub handlers are
    /// removed. Removing new delegate instances works because delegate equality compares target and
    /// method.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        FlushSessionProfile();
        _hub.SnapshotPublished -= new Action<TelemetrySnapshot>(Update);
        _hub.SessionChanged -= new Action(OnSessionChanged);
    }

    /// <summary>
    /// Maps a kind to a sort rank: nf() gives 0, Of() gives 1, pp() gives 2, and anything else
    /// gives 3.
    /// </summary>
    internal static int PitRelationOrder(string kind)
    {
        if (kind != YellowLine.nf())
        {
            if (kind == YellowLine.Of())
                return 1;
            if (kind != YellowLine.pp())
                return 3;
            else
                return 2;
        }
        else
            return 0;
    }

    /// <summary>
    /// A mutable holder whose lap count starts at -1. As a class, it is shared by reference and
    /// updated in place.
    /// </summary>
    private sealed class LapCount
    {
        public int Laps = -1;
    }
}
