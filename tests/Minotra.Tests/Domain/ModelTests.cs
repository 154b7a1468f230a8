/*
 * Checks the race models one small scenario at a time: fuel and tyre tracking, pit visits and
 * rejoin prediction, pit loss, opponent stints, damage and repair advice, incident detection, the
 * calibration store, the race debrief, stints, history buffers and the track outline. Trackers are
 * fed frames in order and their state is read back after the last one, while static calculators
 * are called directly with fixed numbers. Only CalibrationStore touches disk, inside a temporary
 * directory that is deleted afterwards.
 */
using Minotra.Domain;
using Minotra.Domain.History;
using Minotra.Domain.Stints;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Xunit;

namespace Minotra.Tests.Domain;

public class ModelTests
{
    [Fact]
    public void Fuel_laps_window_and_save_follow_the_tank()
    {
        var laps = new FuelLapTracker();
        foreach (var (lap, fuel, pit) in new[] { (0, 60f, false), (1, 57f, false), (2, 54.2f, false), (3, 50f, true), (4, 47f, false) })
            laps.Update(lap, fuel, pit);
        // Only lap 2 counts as clean, since lap 1 follows the first reading, lap 3 is a pit lap
        // and lap 4 comes after it, so the average is that lap's 57 − 54.2 = 2.8.
        Assert.Equal([false, true, false, false], laps.Laps.Select(l => l.Clean));
        Assert.Equal(2.8f, laps.Average()!.Value, 3);

        Assert.Equal(new TankWindow(2, 10, 12, 12), TankWindow.Compute(30, 25f, 2f, 21f, 1f));
        // Thirty laps need two stops with these numbers, and ten laps need none.
        Assert.Equal(0, TankWindow.Compute(10, 25f, 2f, 21f, 1f).StopsNeeded);

        var save = RaceAnalytics.ComputeFuelSave(23, 25f, 2f, 21f, 1f)!;
        Assert.Equal(2, save.StopsNeeded);
        Assert.Equal(2f - 44f / 23f, save.SavePerLap!.Value, 3);
        // A burn of zero gives no save plan.
        Assert.Null(RaceAnalytics.ComputeFuelSave(23, 25f, 0f, 21f));
        var window = RaceAnalytics.ComputePitWindow(10, 80, 40f, 3f, 100f)!;
        Assert.Equal((10, 22), (window.EarliestLap, window.LatestLap));
    }

    [Fact]
    public void Tyre_fit_and_set_count()
    {
        var model = new TyreDegradationModel();
        // Lap times rise by 0.1 s each lap, which is 1.0 s per ten laps, and the later lap 3
        // arrives out of order, so six samples remain.
        for (var lap = 1; lap <= 6; lap++) model.AddLap(lap, 100f + 0.1f * lap);
        model.AddLap(3, 150f); // out of order: ignored
        var fit = model.Fit();
        Assert.Equal(1.0f, fit.FalloffPer10Laps, 3);
        Assert.Equal(6, fit.SampleCount);
        Assert.False(new TyreDegradationModel().Fit().HasFit);

        var sets = new TyreSetTracker();
        // Only the first stop returns true, and a null first argument returns false.
        Assert.True(sets.OnStop(0.6f, 0.05f));
        Assert.False(sets.OnStop(0.3f, 0.25f));
        Assert.False(sets.OnStop(null, 0.05f));
        Assert.Equal(2, sets.SetsLeft(4));
        Assert.Null(sets.SetsLeft(null));
    }

    [Fact]
    public void Pit_visit_counts_a_stop_and_rejoin_places_the_car()
    {
        var pits = new PitStopTracker();
        PitVisit? visit = null;
        foreach (var (t, lane, speed, fuel) in new[] { (0.0, true, 60f, 20f), (5.0, true, 0f, 19.8f), (14.0, true, 30f, 60f), (20.0, false, 80f, 60f) })
            visit = pits.Update(lane, speed, fuel, 12, t, true) ?? visit;
        Assert.Equal(PitPhase.OnTrack, pits.Phase);
        // Stationary time is 14 − 5 = 9 s, from stopping to moving again, lane time is 20 − 0 = 20
        // s, and fuel added is 60 − 19.8 = 40.2.
        Assert.Equal((1, 9.0, 20.0), (visit!.Number, visit.StationarySeconds, visit.LaneSeconds));
        Assert.Equal(40.2f, visit.FuelAdded, 3);

        CarTiming Car(int i, int pos, float gap, bool me = false) => new(i, $"c{i}", i, pos, pos, "", 10, gap, 90, 90, false, me, 0.5f);
        // The player's 10 s gap plus a 20 s loss gives 30 s, which drops the car behind car 2 at
        // 15 s and ahead of car 3 at 40 s, so it rejoins third, one place lost.
        var rejoin = RaceAnalytics.PredictRejoin([Car(0, 1, 0f), Car(1, 2, 10f, true), Car(2, 3, 15f), Car(3, 4, 40f)], 20f)!;
        Assert.Equal((3, 1), (rejoin.Position, rejoin.PositionsLost));
        Assert.Equal((2, 15f), (rejoin.Ahead!.Car.Index, rejoin.Ahead.GapSeconds));
        Assert.Equal(3, rejoin.Behind!.Car.Index);
    }

    [Fact]
    public void Pit_loss_prices_fuel_once_measured()
    {
        var loss = new PitLossModel();
        // Before any stop is measured, the cost is the 30 passed in.
        Assert.Equal(30f, loss.StopCost(40f, true, 30f));
        loss.AddStop(28f, 9.0, 30f);
        loss.AddStop(27f, 8.0, 0f);
        // Both stops give the same lane loss: 28 − 9 = 19 and 27 − 8 = 19.
        Assert.Equal(19f, loss.LaneLossSeconds!.Value, 3);
        Assert.Equal(19f + 12f, loss.StopCost(40f, true, 30f), 3);
    }

    [Fact]
    public void Opponent_stops_count_on_entering_the_pit_lane()
    {
        var tracker = new OpponentStrategyTracker();
        void Poll(int laps, string status) =>
            tracker.Update([new OpponentFrame(0, "Rival", 2, laps, status, false, 91f), new OpponentFrame(1, "Me", 1, laps, "track", true, 90f)], 60);
        Poll(5, "track");
        Poll(18, "pitlane");
        // A second pitlane poll on the same lap must not count another stop.
        Poll(18, "pitlane");
        Poll(19, "track");

        var rival = Assert.Single(tracker.Predictions);
        // The one observed stint ended on lap 18, and the pace gap is 91 − 90 = 1 s.
        Assert.Equal((1, 36, 2), (rival.ObservedStints, rival.PredictedPitLap, rival.StopsLeft));
        Assert.Equal(1f, rival.PaceGapToPlayerSeconds);
        Assert.False(rival.Estimated);
    }

    [Fact]
    public void Damage_reads_per_game_and_repair_advice_weighs_the_loss()
    {
        var acc = GameDamage.Read("acc", [0.4f, 0f, 0f, 0f, 0f], [0f, 0.2f, 0f, 0f]);
        // For acc, the body reading comes from the first car value, 0.4, labelled Front, and
        // suspension from the 0.2 entry.
        Assert.Equal((0.4f, 0.2f, "Front"), (acc.Body, acc.Suspension, acc.Area));
        Assert.True(GameDamage.Read("raccoroom", [0.3f, 1f, 1f], [1f, 1f, 1f, 1f]).Undrivable);
        Assert.Equal(GameDamage.LmuLevel2, GameDamage.Read("lemansultimate", [0.8f], null).Body);
        // A game the reader does not know gives NotReported rather than zero damage.
        Assert.Equal(DamageReading.NotReported, GameDamage.Read("other", null, null));
        Assert.Equal(1.3f, DamageModel.PenaltyPerLap(acc.CarArray, acc.SuspensionArray), 3);

        // Each case varies one or two arguments: a planned stop turns Continue into AtPlannedStop,
        // and the last case gives no advice at all.
        Assert.Equal(RepairKind.Continue, RepairDecision.Evaluate(0.8f, 40, 25f, false, 0.3f).Kind);
        Assert.Equal(RepairKind.Box, RepairDecision.Evaluate(0.1f, 10, 25f, false, 0.8f).Kind);
        Assert.Equal(RepairKind.AtPlannedStop, RepairDecision.Evaluate(0.8f, 40, 25f, true, 0.3f).Kind);
        Assert.Equal(RepairKind.NotWorth, RepairDecision.Evaluate(0.3f, 10, 25f, false, 0.3f).Kind);
        Assert.Null(RepairDecision.Evaluate(0.1f, 10, 25f, false, 0.3f));
    }

    [Fact]
    public void Incident_detector_reports_a_hit_once_it_settles()
    {
        var detector = new IncidentDetector();
        IncidentFrame Frame(double t, float speed, float damage, bool pit = false) =>
            new(t, 7, 0.3f, speed, 2f, 0.1f, 0.5f, new Dictionary<string, float> { ["Front"] = damage }, pit, false);
        Incident? report = null;
        foreach (var f in new[] { Frame(0, 200, 0), Frame(0.1, 200, 0), Frame(0.2, 150, 0.2f), Frame(1, 140, 0.2f), Frame(4.5, 150, 0.2f) })
            report = detector.Update(f) ?? report;

        Assert.NotNull(report);
        Assert.Equal((ImpactKind.Collision, 7, 0.2f), (report.Impact, report.Lap, report.WorstDamage));
        // A pit frame yields no report and stops collecting.
        Assert.Null(detector.Update(Frame(5, 0, 0.9f, pit: true)));
        Assert.False(detector.Collecting);
    }

    [Fact]
    public void Calibration_store_keeps_averages_across_instances()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var store = new CalibrationStore(dir);
            store.Record("acc", "BMW M4 GT3", "Barcelona", "Dry", 3.0f, 1.0f);
            store.Record("acc", "BMW M4 GT3", "Barcelona", "Dry", 3.2f, 0f);

            var profile = new CalibrationStore(dir).Get("acc", "BMW M4 GT3", "Barcelona", "Dry")!;
            Assert.Equal(2, profile.Samples);
            Assert.Equal(3.1f, profile.FuelPerLap, 3);
            // Degradation averages to 1.0 rather than 0.5, and Monza fuel to 3.0, so zero values
            // are left out of the averages.
            Assert.Equal(1.0f, profile.DegPer10Laps, 3);
            store.Record("acc", "BMW M4 GT3", "Monza", "Dry", 0f, 1.0f);
            store.Record("acc", "BMW M4 GT3", "Monza", "Dry", 3.0f, 0f);
            Assert.Equal(3.0f, store.Get("acc", "BMW M4 GT3", "Monza", "Dry")!.FuelPerLap, 3);
            // An extra condition argument makes a different key, so nothing is found.
            Assert.Null(store.Get("acc", "BMW M4 GT3", "Barcelona", "Dry", "hot"));
            // Blend uses the stored 3.1 when the live value is zero, and otherwise keeps the live
            // 2.9.
            Assert.Equal(3.1f, CalibrationStore.Blend(0f, profile, 2.5f), 3);
            Assert.Equal(2.9f, CalibrationStore.Blend(2.9f, profile, 2.5f));
            File.WriteAllText(Path.Combine(dir, "calibration.json"), "{ broken");
            // A broken file gives no profile instead of throwing.
            Assert.Null(new CalibrationStore(dir).Get("acc", "BMW M4 GT3", "Barcelona", "Dry"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Debrief_finds_the_stop_and_reviews_the_window_call()
    {
        // Laps 10 and 11 take 110 s against about 90 s, and only lap 10 carries the pit flag, so
        // the one stop is lap 10.
        var laps = Enumerable.Range(1, 20).Select(l => new DebriefLap(l, l is 10 or 11 ? 110 : 90 + 0.05 * l, 3, 1, 1, 100 - 3 * l, null, l == 10)).ToList();
        var calls = new[]
        {
            new DebriefCall(8, DebriefCallKind.PitWindow, "The window is open, laps 9 to 12"),
            new DebriefCall(15, DebriefCallKind.PitReady, "Box next lap"),
            new DebriefCall(16, "call_kind_save", "Save fuel"),
        };

        var result = RaceDebrief.Analyse(laps, calls);

        var stop = Assert.Single(result.Stops);
        Assert.Equal(10, stop.Lap);
        // The window call for laps 9 to 12 matches the stop on lap 10, the box call on lap 15
        // comes after it, and the save call is information only.
        Assert.Equal([CallOutcome.Confirmed, CallOutcome.Miscalled, CallOutcome.Info], result.Calls.Select(c => c.Outcome));
        Assert.Equal(CallOutcome.Confirmed, RaceDebrief.Analyse(laps, [new DebriefCall(10, DebriefCallKind.PitReady, "Box next lap")]).Calls[0].Outcome);
        var threeStops = Enumerable.Range(1, 30).Select(l => new DebriefLap(l, l switch { 8 => 100, 16 => 102, 24 => 140, _ => 90 }, 3, 1, 1, 100 - 3 * l, null, l is 8 or 16 or 24)).ToList();
        // The losses over 90 s are 10, 12 and 50, and the expected 12.0 is their median.
        Assert.Equal(12.0, RaceDebrief.Analyse(threeStops, []).PitLoss);
        Assert.Equal(CallOutcome.Miscalled, RaceDebrief.Analyse(laps, [new DebriefCall(12, DebriefCallKind.Pitting, "Box")]).Calls[0].Outcome);
        Assert.Equal(CallOutcome.Early, RaceDebrief.Analyse(laps, [new DebriefCall(3, DebriefCallKind.Pitting, "Box")]).Calls[0].Outcome);
        // Signed flips the sign, so −1.5 shows as +1.5s.
        Assert.Equal("+1.5s", RaceDebrief.Signed(-1.5));
        // With only two laps, the debrief gives just the too-few-laps note.
        Assert.Equal(Minotra.Domain.Localization.Strings.DebriefTooFewLaps, Assert.Single(RaceDebrief.Analyse(laps.Take(2).ToList(), []).Notes));
    }

    [Fact]
    public void Stint_tracker_closes_a_stint_at_pit_entry()
    {
        var stints = new StintTracker();
        stints.OnFrame(0, 60f, false, 0);
        stints.OnFrame(1, 57f, false, 91000);
        stints.OnFrame(2, 54f, false, 90000);
        var update = stints.OnFrame(2, 53f, true, 90000);
        stints.OnFrame(2, 80f, false, 0);

        var closed = Assert.Single(update.History);
        // The stint closes on the pit-entry frame and covers laps of 91 s and 90 s, so the best is
        // 90 and the average 90.5.
        Assert.Equal((1, 2, 90f, 90.5f, true), (closed.Number, closed.Laps, closed.BestLapSeconds, closed.AvgLapSeconds, closed.HadPitStop));
        // The second stint's starting fuel is the 80 read after the stop.
        Assert.Equal((2, 80), (update.Current.Number, stints.OnFrame(2, 80f, false, 0).Current.FuelStart));

        var burn = new StintTracker();
        burn.OnFrame(0, 50f, false, 0);
        burn.OnFrame(0, 49.6f, false, 0);
        burn.OnFrame(0, 49.2f, false, 0);
        // Fuel used adds up drops within one lap: 50 − 48.8 = 1.2.
        Assert.Equal(1.2f, burn.OnFrame(0, 48.8f, false, 0).Current.FuelUsed, 3);
    }

    [Fact]
    public void History_buffers_keep_the_newest_in_order()
    {
        var laps = new LapHistoryBuffer(3);
        for (var i = 1; i <= 5; i++) laps.AddLap(90 + i, i, DateTime.UnixEpoch);
        // A capacity of 3 keeps the last three of five laps, oldest first.
        Assert.Equal([93.0, 94.0, 95.0], laps.ToArray().Select(l => l.LapSeconds));
        laps.Clear();
        Assert.Empty(laps.ToArray());
        Assert.Equal(2400, new TelemetryHistoryBuffer().Capacity);
        // A capacity of zero is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => new RingBuffer<int>(0));
    }

    [Fact]
    public void Track_outline_survives_json_and_interpolates_between_bins()
    {
        var outline = new TrackOutline("Barcelona");
        for (var bin = 0; bin < TrackOutline.Bins; bin++)
        {
            var a = 2 * Math.PI * (bin + 0.5) / TrackOutline.Bins;
            // One point per bin, at the bin's midpoint, traces a circle of radius 500, and the
            // point at 1.0 is dropped.
            outline.Add((bin + 0.5) / TrackOutline.Bins, 500 * Math.Cos(a), 500 * Math.Sin(a));
        }
        outline.Add(1.0, 9, 9); // off the lap: dropped

        var back = TrackOutline.FromJson(outline.ToJson());
        Assert.True(back.IsUsable);
        Assert.Equal("Barcelona", back.Track);
        var p = back.PointAt(0.25)!.Value;
        // A quarter of the lap is angle π/2 on the circle, which gives X 0 and Z 500.
        Assert.Equal((0, 500), (Math.Round(p.X), Math.Round(p.Z)));
        // An outline with no points gives null.
        Assert.Null(new TrackOutline("x").PointAt(0.5));
    }
}
