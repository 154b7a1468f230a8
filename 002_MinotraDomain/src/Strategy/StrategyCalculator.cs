/*
 * Turns race length, car, track and tyre inputs into a pit strategy plan. Calculate scales the
 * car's fuel use by track and weather, derives fuel and tyre stint limits, and hands them to
 * RaceSimulator. It then rebuilds the best simulated stints through BuildStints and
 * DegradationPerLap, adding fuel, projected lap time and tyre penalty. CalculateTelemetryDriven
 * works from measured fuel per lap alone: with a known tank it runs the simulator for stint
 * splits, and otherwise it reports one stint. Both return a StrategyPlan whose note summarises the
 * stops.
 */
using Minotra.Domain.Data;

namespace Minotra.Domain.Strategy;

public static class StrategyCalculator
{
    /// <summary>
    /// Tyre life scales from these two constants: a track whose TyreWear equals the index gets this
    /// many laps before the set's LifeModifier applies.
    /// </summary>
    public const float BaseTyreLifeLaps = 40f;
    public const float BaseTyreWearIndex = 25f;

    public static StrategyPlan Calculate(StrategyInput input, TrackInfo track, CarModelInfo car)
    {
        // Matching ignores case; any other condition name takes the game catalogue's multiplier
        // for it, and a name the catalogue lacks leaves consumption unscaled.
        var weatherMultiplier = input.ConditionName.ToLowerInvariant() switch
        {
            "dry" => 0.98f,
            "wet" => 1.02f,
            "mixed" => 1.05f,
            _ => GameDataCatalog.Get(input.GameId).Conditions.FirstOrDefault(c => c.Name == input.ConditionName)?.Multiplier ?? 1f
        };
        var adjustedConsumption = car.Consumption * track.Multiplier * weatherMultiplier;
        // Laps one full tank covers above the safety reserve, never below 1. For example, capacity
        // 100, reserve 2 and 3 per lap give floor(98 / 3) = 32.
        var maxLapsByFuel = Math.Max(1, MathF.Floor((car.Capacity - input.SafetyFuelLiters) / adjustedConsumption));
        // Higher track wear shortens life proportionally; the wear is clamped to at least 1 so the
        // division stays finite. For example, wear 50 and modifier 1 give 40 × 0.5 = 20 laps.
        var tyreLife = BaseTyreLifeLaps * (BaseTyreWearIndex / Math.Max(1, track.TyreWear)) * input.TyreSet.LifeModifier;
        // Despite its name, this is the tighter of the fuel and tyre limits, so 32 fuel laps and
        // 20 tyre laps give 20.
        var maxLapsByTyre = Math.Max(1, MathF.Floor(Math.Min(maxLapsByFuel, tyreLife)));

        float raceLaps;

        if (input.RaceTimeSeconds > 0f)
        {
            // The clamp keeps the division finite when no reference lap time is set. For example,
            // 3600 s at 90 s per lap gives 40 laps, rounded up so the race is covered.
            var referenceLap = Math.Max(1f, input.ReferenceLapTimeSeconds);
            raceLaps = MathF.Ceiling(input.RaceTimeSeconds / referenceLap);
        }
        else
        {
            raceLaps = input.RaceLaps;
        }

        // Used below as a divisor, so it is kept at 1 or more.
        var maxStintLapsForSimulation = Math.Max(1f, tyreLife);

        // This call passes the adjusted consumption, the track's pit delta and fuel-weight penalty
        // (divided by 10), and a tyre penalty spread over the tyre life and scaled by the set's
        // PenaltyModifier. It also passes the stint cap from above as an int.
        var simInput = new SimulationInput(
            raceLaps,
            0f,
            input.ReferenceLapTimeSeconds,
            adjustedConsumption,
            car.Capacity,
            track.PitLaneDelta,
            track.FuelWeightPenalty / 10f,
            10f * track.TyreTimePenalty / maxStintLapsForSimulation * input.TyreSet.PenaltyModifier,
            input.SafetyFuelLiters,
            0f,
            0f,
            true,
            0,
            0f,
            0f,
            0f,
            0f,
            2f,
            0,
            (int)maxLapsByTyre,
            0f,
            0f,
            0f
        );
        var sim = RaceSimulator.Simulate(simInput);

        var pitStops = sim.Best.Stops;

        // Only the simulator's stint lengths are kept; fuel, lap time and tyre penalty are
        // recomputed per stint.
        var stints = BuildStints(sim.Best.Stints.Select(c => c.Laps).ToList(), adjustedConsumption, car, track, input);

        var totalFuel = stints.Sum(c => c.FuelLiters);
        var totalTyre = stints.Sum(c => c.TyrePenaltySeconds);
        // Pit time is the stop count times the track delta, while the race time comes from the
        // simulation.
        var pitTime = pitStops * track.PitLaneDelta;
        var totalRaceTime = sim.Best.TotalTimeSeconds;

        var note = pitStops == 0
            ? "One stint is sufficient on this track."
            : $"{pitStops} stop(s): {string.Join(" -> ", stints.Select(c => $"{c.Laps} laps"))}";

        return new StrategyPlan(
            FuelPerLap: adjustedConsumption,
            LapsPerStint: maxLapsByTyre,
            Stops: pitStops,
            TotalLaps: (int)raceLaps,
            TotalFuel: totalFuel,
            TotalTyrePenaltySeconds: totalTyre,
            TotalPitDeltaSeconds: pitTime,
            EstimatedRaceTimeSeconds: totalRaceTime,
            Stints: stints,
            Note: note);
    }

    /// <summary>
    /// Half the track's tyre time penalty, scaled by the fraction of tyre life the stint uses. For
    /// example, penalty 2, 10 laps and a 20-lap life give 2 × 0.5 × 0.5 = 0.5.
    /// </summary>
    public static float DegradationPerLap(TrackInfo track, TyreSetCondition tyreSet, int stintLaps) =>
        track.TyreTimePenalty * (stintLaps / Math.Max(1f, BaseTyreLifeLaps * (BaseTyreWearIndex / Math.Max(1, track.TyreWear)) * tyreSet.LifeModifier)) * 0.5f;

    private static List<StintPlan> BuildStints(IReadOnlyList<int> stintLaps, float fuelPerLap, CarModelInfo car, TrackInfo track, StrategyInput input)
    {
        var stints = new List<StintPlan>(stintLaps.Count);
        for (var i = 0; i < stintLaps.Count; i++)
        {
            var laps = Math.Max(1, stintLaps[i]);
            // Each stint is fuelled for its laps plus the reserve, but never beyond the tank.
            var rawFuel = laps * fuelPerLap + input.SafetyFuelLiters;
            var fuel = Math.Min(rawFuel, car.Capacity);
            var degradation = DegradationPerLap(track, input.TyreSet, laps);
            var penalty = degradation * laps * input.TyreSet.PenaltyModifier;
            // Average load over the stint is the mean of starting and ending fuel, with the end
            // floored at 0. For example, 62 litres, 20 laps and 3 per lap give (62 + 2) / 2 = 32.
            var averageFuel = (fuel + Math.Max(0f, fuel - laps * fuelPerLap)) / 2f;
            var fuelWeightPenaltySeconds = track.FuelWeightPenalty * averageFuel / 100f;
            var projectedLapTime = input.ReferenceLapTimeSeconds + fuelWeightPenaltySeconds + degradation;
            // Stints are numbered from 1; fuel and penalty are rounded to one decimal and lap time
            // to three.
            stints.Add(new StintPlan(i + 1, laps, MathF.Round(fuel, 1), MathF.Round(projectedLapTime, 3), MathF.Round(penalty, 1)));
        }

        return stints;
    }

    /// <summary>
    /// Predictions from learned fuel consumption, for telemetry mode, where the
    /// numbers should reflect the car on track now rather than the static lookup
    /// tables. Pure function so it is testable without a game or an update loop.
    /// </summary>
    public static StrategyPlan CalculateTelemetryDriven(TelemetryStrategyInput input)
    {
        float raceLaps;

        if (input.RaceTimeSeconds > 0f)
        {
            var referenceLap = Math.Max(1f, input.ReferenceLapTimeSeconds);
            raceLaps = MathF.Ceiling(input.RaceTimeSeconds / referenceLap);
        }
        else
        {
            raceLaps = input.RaceLaps;
        }

        // Per-lap fuel at or below 0.01 counts as not yet measured, and the total fuel is then
        // reported as 0.
        var hasFuelSignal = input.FuelPerLap > 0.01f;
        var totalFuelNeeded = hasFuelSignal
            ? raceLaps * input.FuelPerLap + input.SafetyFuelLiters
            : 0f;

        // Stops are only advised when a tank capacity is known and holds more than one lap's fuel.
        var canAdviseStops = input.TankCapacity is { } advisableTank && advisableTank > input.FuelPerLap;

        // The advice uses the real tank capacity when it's known: a leg still
        // has to end at the real tank's worth of fuel.
        var maxLapsByFuel = canAdviseStops
            ? Math.Max(1f, MathF.Floor((input.TankCapacity!.Value - input.SafetyFuelLiters) / input.FuelPerLap))
            : hasFuelSignal && input.CurrentFuel > 0f ? MathF.Floor(input.CurrentFuel / input.FuelPerLap) : raceLaps;

        var pitStops = canAdviseStops
            ? Math.Max(0, (int)MathF.Ceiling(raceLaps / maxLapsByFuel) - 1)
            : 0;

        var stints = new List<StintPlan>();
        var finalPitStops = pitStops;

        if (canAdviseStops)
        {
            // Run the simulated race and report its stints: the laps are the
            // sim's stint laps and the fuel is that stint's consumption plus
            // the safety reserve, capped at the full tank.
            var mandatoryTank = input.TankCapacity!.Value;
            // Same argument layout as the call in Calculate, but with zero track penalties, 25 in
            // place of the track pit delta and no lap cap.
            var sim = RaceSimulator.Simulate(new SimulationInput(
                raceLaps,
                0f,
                input.ReferenceLapTimeSeconds,
                input.FuelPerLap,
                mandatoryTank,
                25f,
                0f,
                0f,
                input.SafetyFuelLiters,
                0f,
                0f,
                true,
                0,
                0f,
                0f,
                0f,
                0f,
                2f,
                0,
                0,
                0f,
                0f,
                0f));

            finalPitStops = sim.Best.Stops;

            var index = 1;
            foreach (var stint in sim.Best.Stints)
            {
                var stintFuel = stint.Laps * input.FuelPerLap + input.SafetyFuelLiters;
                var fuel = Math.Min(stintFuel, mandatoryTank);
                // Every stint reports the reference lap time unchanged and no tyre penalty.
                stints.Add(new StintPlan(index++, stint.Laps, MathF.Round(fuel, 1),
                    MathF.Round(input.ReferenceLapTimeSeconds, 3), 0f));
            }
        }
        else
        {
            // One stint covering the whole race, carrying the total fuel needed, which is 0
            // without a fuel signal.
            stints.Add(new StintPlan(1, (int)raceLaps, MathF.Round(totalFuelNeeded, 1),
                MathF.Round(input.ReferenceLapTimeSeconds, 3), 0f));
        }

        pitStops = finalPitStops;

        // The note covers three cases: the stop summary when stops are advised, a warning about
        // inferred capacity when no tank is known, and a request for a measured lap when no fuel
        // signal exists.
        var note = hasFuelSignal
            ? canAdviseStops
                ? pitStops != 0
                    ? $"{pitStops} stop(s): {string.Join(" -> ", stints.Select(c => $"{c.Laps} laps"))}"
                    : "One stint is sufficient on this track."
                : "Capacity INFERRED from this filling, not measured."
            : "No fuel signal — sit through a lap or take a free practice stint and rerun.";

        note += " No pace claim: the captured laps carry no tyre state or traffic, so any figure would be guessed. Only the fuel numbers have measurements behind them.";

        // Tyre and pit times are reported as 0, and the race time is simply laps × reference lap.
        return new StrategyPlan(
            FuelPerLap: input.FuelPerLap,
            LapsPerStint: maxLapsByFuel,
            Stops: pitStops,
            TotalLaps: (int)raceLaps,
            TotalFuel: totalFuelNeeded,
            TotalTyrePenaltySeconds: 0f,
            TotalPitDeltaSeconds: 0f,
            EstimatedRaceTimeSeconds: raceLaps * input.ReferenceLapTimeSeconds,
            Stints: stints,
            Note: note);
    }
}
