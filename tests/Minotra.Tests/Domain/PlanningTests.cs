/*
 * Exercises the strategy layer: catalogue lookups feed StrategyCalculator, and RaceSimulator
 * scores stop counts for a SimulationInput. RaceOdds and StrategyReplanner work on the candidates
 * the simulator returns. StintPlanner and DriverSwapPlanner turn a race length and per-driver
 * limits into a driver rotation. Each test builds its own inputs, so no state is shared between
 * tests.
 */
using Minotra.Domain.Cars;
using Minotra.Domain.Data;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Xunit;

namespace Minotra.Tests.Domain;

public class PlanningTests
{
    /// <summary>
    /// Builds the simulator input. Only the lap count and tank size vary between tests, and the
    /// simulator tests read the 3f as litres per lap.
    /// </summary>
    static SimulationInput Race(float laps = 40f, float tank = 60f) =>
        new(laps, 0f, 100f, 3f, tank, 25f, 0.03f, 0.4f);

    [Fact]
    public void Catalogue_plan_for_a_gt3_at_barcelona_takes_the_conditions_multiplier()
    {
        var car = GameDataCatalog.FindCar("acc", "Mercedes-AMG GT3")!;
        var track = GameDataCatalog.FindTrack("acc", "barcelona")!;
        // The strings are a game key, a catalogue car key, a track name and a condition name. The
        // 60f is the race length the plan must cover, since TotalLaps comes out as 60.
        var input = new StrategyInput("acc", car.Key, track.Name, "Wet neutral", TyreSetCondition.New, 60f, 0f, 104f);

        var plan = StrategyCalculator.Calculate(input, track, car);

        // The car's catalogue consumption of 3.0 L per lap is scaled by the condition's 1.02
        // multiplier, giving 3.06.
        Assert.Equal(3.0f * 1.02f, plan.FuelPerLap, 3);
        Assert.Equal(60, plan.TotalLaps);
        // Each stop adds one stint, and the laps across all stints must add back up to the race.
        // No stint may ask for more fuel than the car holds.
        Assert.Equal(plan.Stops + 1, plan.Stints.Count);
        Assert.Equal(60, plan.Stints.Sum(s => s.Laps));
        Assert.All(plan.Stints, s => Assert.True(s.FuelLiters <= car.Capacity));
        // A condition the catalogue does not name leaves consumption unscaled.
        Assert.Equal(3.0f, StrategyCalculator.Calculate(input with { ConditionName = "Sunny" }, track, car).FuelPerLap, 3);
    }

    [Fact]
    public void Telemetry_plan_needs_a_known_tank_to_advise_stops()
    {
        // The third argument is the tank size, and null means the tank size is unknown.
        var withTank = StrategyCalculator.CalculateTelemetryDriven(new TelemetryStrategyInput(3f, 50f, 60f, 40f, 0f, 100f, 2f));
        var noTank = StrategyCalculator.CalculateTelemetryDriven(new TelemetryStrategyInput(3f, 50f, null, 40f, 0f, 100f, 2f));

        // 40 laps at 3 L each is 120 L, and the other 2 L matches the final argument.
        Assert.Equal(122f, withTank.TotalFuel);
        Assert.True(withTank.Stops >= 1);
        Assert.Equal(40, withTank.Stints.Sum(s => s.Laps));
        // Without a tank size, no stop is advised and the whole race stays in one stint.
        Assert.Equal(0, noTank.Stops);
        Assert.Single(noTank.Stints);
    }

    [Fact]
    public void Game_data_is_embedded_for_every_catalogue_game_and_a_game_without_it_gets_an_empty_catalogue()
    {
        // Each bundled game key returns a catalogue tagged with that same key.
        foreach (var id in new[] { "acc", "ac1", "acevo", "raccoroom", "lemansultimate", "rfactor2" })
            Assert.Equal(id, GameDataCatalog.Get(id).Game);
        // A key without bundled data still gets a catalogue object, just an empty one. Car lookup
        // and name normalising through it both return null.
        var none = GameDataCatalog.Get("replay");
        Assert.Empty(none.Cars);
        Assert.Null(GameDataCatalog.FindCar("replay", "x"));
        Assert.Null(CarNameNormalizer.Normalize("replay", "BMW M4 GT3"));
        // A game can have bundled data and still list no cars.
        Assert.Empty(GameDataCatalog.Get("rfactor2").Cars);
    }

    [Fact]
    public void Car_names_from_the_game_resolve_to_catalogue_keys()
    {
        // Lookup accepts the game's internal car id as well as the display key it returns.
        var bmw = GameDataCatalog.FindCar("acc", "bmw_m4_gt3")!;
        Assert.Equal("BMW M4 GT3", bmw.Key);
        Assert.True(bmw.Capacity > 100f && bmw.Consumption is > 2f and < 4f);
        Assert.Equal("Mercedes-AMG GT3", CarNameNormalizer.Normalize("acc", "mercedes_amg_gt3_evo"));
        Assert.Equal("Mercedes-AMG GT3", CarNameNormalizer.Normalize("acc", "Mercedes GT3"));
        // A whitespace-only name normalises to null instead of matching any car.
        Assert.Null(CarNameNormalizer.Normalize("acc", "  "));
        Assert.Equal("Spa-Francorchamps", GameDataCatalog.FindTrack("acc", "spa")!.Name);
    }

    [Fact]
    public void Tyre_set_choices_parse_to_their_own_sets()
    {
        // Assert.Same checks identity: each choice maps to one shared instance, and null falls
        // back to KeepExisting.
        Assert.Same(TyreSetCondition.New, TyreSetCondition.Parse(TyreSetCondition.NewSet));
        Assert.Same(TyreSetCondition.Scrubbed, TyreSetCondition.Parse(TyreSetCondition.ThreeQuarter));
        Assert.Same(TyreSetCondition.Used, TyreSetCondition.Parse(TyreSetCondition.HalfUsed));
        Assert.Same(TyreSetCondition.KeepExisting, TyreSetCondition.Parse(TyreSetCondition.AgedSet));
        Assert.Same(TyreSetCondition.KeepExisting, TyreSetCondition.Parse(null!));
    }

    [Fact]
    public void Simulator_picks_the_fastest_feasible_stop_count()
    {
        var result = RaceSimulator.Simulate(Race());

        // Best must be the candidate with the lowest total time.
        Assert.Equal(result.Candidates.Min(c => c.TotalTimeSeconds), result.Best.TotalTimeSeconds);
        Assert.Equal(40, result.Best.Stints.Sum(s => s.Laps));
        Assert.True(result.Best.Stops >= 2); // 40 laps at 3 L/lap cannot run on a 60 L tank with one stop
        // A zero-lap race still returns a Best plan, but none of its stints carries any laps.
        Assert.DoesNotContain(RaceSimulator.Simulate(Race(laps: 0)).Best.Stints, s => s.Laps > 0);
    }

    [Fact]
    public void Caution_stop_pays_its_own_delta_and_splits_the_rest_evenly()
    {
        var input = Race(laps: 30f, tank: 100f);
        // This asks for 2 stops with a caution at lap 5. The first stint ends at the caution, and
        // the remaining 25 laps split 13 and 12.
        var caution = RaceSimulator.WithCautionStop(2, 5, 10f, input);
        var even = RaceSimulator.Evaluate([5, 13, 12], input);

        Assert.Equal([5, 13, 12], caution.Stints.Select(s => s.Laps));
        // The two plans differ only in the stop at lap 5, which pays the 10 s passed in rather
        // than the 25 s the input charges, so the total is 15 s less.
        Assert.Equal(even.TotalTimeSeconds - 15f, caution.TotalTimeSeconds, 2);
        // A caution at lap 29 of 30 leaves a single lap for two more stints, so no plan exists.
        Assert.Null(RaceSimulator.WithCautionStop(2, 29, 10f, input));
        // 40 laps at 3 L needs 120 L, against a 100 L tank.
        Assert.Null(RaceSimulator.Evaluate([40], input)); // longer than a tank
    }

    [Fact]
    public void Odds_favour_the_clearly_faster_plan_and_repeat_with_the_seed()
    {
        // A 200 L tank fits a 20-lap stint of 60 L, so the one-stop plan [20, 20] is feasible.
        var input = Race(tank: 200f);
        var fast = RaceSimulator.Evaluate([20, 20], input);
        // The slow plan copies the fast one but claims two stops and 60 s more, a gap the odds
        // should not overturn.
        var slow = fast with { Stops = 2, TotalTimeSeconds = fast.TotalTimeSeconds + 60f };

        var odds = RaceOdds.Run(input, [slow, fast], cautionPerLap: 0.02f);

        Assert.Equal(1, odds.Favourite!.Stops);
        // A second run with the same inputs must give the same win share, so the random draws
        // repeat.
        Assert.Equal(odds.For(1)!.WinShare, RaceOdds.Run(input, [slow, fast], 0.02f).For(1)!.WinShare);
        Assert.Empty(RaceOdds.Run(input, [], 0.02f).Odds);
    }

    [Fact]
    public void Replanner_speaks_only_past_the_threshold()
    {
        // The simulator's best is a 1-stop plan at 100 s. With adds a 2-stop candidate at the
        // given time.
        var best = new StrategyCandidate(1, [], 0, 100f);
        SimulationResult With(float planTime) =>
            new(best, [best, new StrategyCandidate(2, [], 0, planTime)], false, false);

        var advice = StrategyReplanner.Recommend(With(105f), planStops: 2);

        // Following the 2-stop plan while 1 stop is 5 s faster yields advice naming both plans and
        // the 5 s gain.
        Assert.Equal(("2", "1", 5f), (advice.FromStrategy, advice.ToStrategy, advice.ExpectedGainSeconds));
        // A 2 s gain does not reach the threshold.
        Assert.Null(StrategyReplanner.Recommend(With(102f), 2));
        // No advice is given when the current plan is already the best.
        Assert.Null(StrategyReplanner.Recommend(With(105f), 1));
        // No advice is given when the plan's stop count has no matching candidate.
        Assert.Null(StrategyReplanner.Recommend(With(105f), 3));
    }

    [Fact]
    public void Stint_rotation_meets_minimums_and_hands_over_before_a_maximum()
    {
        // A four-hour race with stints capped at an hour needs four stints, and the driver limits
        // are in minutes. The second driver's zero maximum is not reported as exceeded even though
        // that driver drives.
        var rotation = StintPlanner.Plan(4 * 3600, 3600, [new PlanDriver("Ana", 60, 150), new PlanDriver("Ben", 60, 0)]);

        Assert.Equal(4, rotation.Stints.Count);
        Assert.All(rotation.Totals, t => Assert.True(t.MeetsMin && !t.OverMax));
        Assert.Empty(rotation.Warnings);
        var first = rotation.Stints[0];
        // Asking 120 s before the first stint ends must name someone other than the current
        // driver.
        var swap = DriverSwapPlanner.Next(rotation, first.EndSeconds - 120, first.Driver, 3480, 30, 120f);
        Assert.NotNull(swap);
        Assert.NotEqual(first.Driver, swap.NextDriver);
        // A zero-length race yields exactly one warning.
        Assert.Single(StintPlanner.Plan(0, 3600, [new PlanDriver("Ana", 0, 0)]).Warnings);
    }

    [Fact]
    public void A_repeated_driver_name_plans_with_the_first_driver_of_that_name()
    {
        // The duplicate entry is dropped, so the first entry's 60-minute maximum becomes 3600 s.
        var rotation = StintPlanner.Plan(3 * 3600, 3600, [new PlanDriver("Ana", 0, 60), new PlanDriver("Ana", 0, 0), new PlanDriver("Ben", 0, 0)]);
        Assert.Equal(["Ana", "Ben"], rotation.Totals.Select(t => t.Name));
        Assert.Equal(3600, rotation.Totals[0].MaxSeconds);
    }

    [Fact]
    public void Driver_minimums_over_the_race_length_are_warned()
    {
        // Each driver needs 45 min, which is 2700 s, of a 3600 s race; together they need 5400 s.
        var rotation = StintPlanner.Plan(3600, 1800, [new PlanDriver("Ana", 45, 0), new PlanDriver("Ben", 45, 0)]);
        Assert.Equal(3, rotation.Warnings.Count); // each misses the minimum, and together they exceed the race
    }
}
