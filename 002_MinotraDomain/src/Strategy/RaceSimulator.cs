namespace Minotra.Domain.Strategy;

/// <summary>Outcome of a strategy simulation: the fastest candidate and all candidates ranked by total time.</summary>
public sealed record SimulationResult(
    StrategyCandidate Best,
    IReadOnlyList<StrategyCandidate> Candidates,
    bool FuelLimited,
    bool TimeBased);

/// <summary>
/// Stint-level pit-strategy simulator — one deterministic pass over the
/// fuel/time-feasible stop counts. Every dependency is injected, so the same
/// conditions yield the same result on every call.
/// </summary>
public static class RaceSimulator
{
    public const float DefaultPitDeltaSeconds = 25f;

    /// <summary>Fallback fuel effect when no calibration exists: 30 ms per 10 kg per lap.</summary>
    public const float DefaultFuelEffectPer10Kg = 0.03f;

    private const int MaxPreferredStints = 3; // more as a last resort
    private const float MaxStintStretch = 0.5f;
    private const float EnergyReserveShare = 0.02f; // ~2% of the battery kept back

    public static SimulationResult Simulate(SimulationInput input)
    {
        // Time-limited race: without a lap count the laps come from the remaining time.
        var timeBased = input.LapsRemaining < 0 && input.TimeRemainingSeconds > 0;
        // A partial lap counts as a whole one: 3600 s left at a 92 s reference lap gives 39.1, so
        // 40 laps. The 0.1 s floor keeps a zero or negative reference lap from dividing by zero.
        int lapsToRun = (int)Math.Round(timeBased
            ? Math.Ceiling((double)(input.TimeRemainingSeconds / Math.Max(0.1f, input.ReferenceLapSeconds)))
            : Math.Max(0, input.LapsRemaining));
        // Nothing left to run still returns a one-stint, zero-time candidate, so callers always
        // get a Best.
        if (lapsToRun <= 0)
        {
            var zero = new StrategyCandidate(0, new[] { new SimStint(0, 0, 0) }, 0, 0);
            return new SimulationResult(zero, new[] { zero }, false, timeBased);
        }

        bool fuelTank = HasFuelTank(input);
        float tankLaps = EnergyTankLaps(input, input.TankCapacity, input.EnergyCapacity);
        // A stint lasts until tyre loss reaches 5 s per lap, with at least 1 lap: a falloff of 0.4
        // s per 10 laps gives floor(12.5) = 12 laps. Zero or negative falloff means tyres never
        // cap.
        float tyreLaps = input.TyreFalloffPer10Laps > 0
            ? Math.Max(1, (float)Math.Floor(5f / input.TyreFalloffPer10Laps))
            : float.MaxValue;
        // Tyre life only caps a stint when neither tank nor battery limits it.
        float stintCapLaps = fuelTank || tankLaps < float.MaxValue
            ? tankLaps
            : Math.Min(tyreLaps, tankLaps);
        if (input.MaxStintLaps > 0)
            stintCapLaps = Math.Min(stintCapLaps, input.MaxStintLaps);

        // With a live fuel or energy reading, the opening stint's reach comes from
        // what is on board; otherwise it is a full tank / battery.
        bool stateAware = input.FuelOnBoard > 0 || input.EnergyOnBoard > 0;
        // The opening stint is never longer than the stint cap. A missing fuel or energy reading
        // falls back to a full tank or battery.
        float reachStint = stateAware
            ? Math.Min(stintCapLaps, EnergyTankLaps(input,
                input.FuelOnBoard > 0 ? input.FuelOnBoard : input.TankCapacity,
                input.EnergyOnBoard > 0 ? input.EnergyOnBoard : input.EnergyCapacity))
            : stintCapLaps;

        int minStops;
        bool truncated;
        if (!input.RefuelAllowed)
        {
            // No refuelling: stops add nothing to reach, stints are uncapped.
            minStops = 0;
            // Reported as FuelLimited: the car cannot reach the end without refuelling.
            truncated = reachStint < lapsToRun;
            // Unlimited values make SplitStints cap nothing and put the whole race in one stint.
            reachStint = stintCapLaps = float.MaxValue;
        }
        else
        {
            // Stops needed after the opening reach. With 50 laps, a reach of 20 and a cap of 25,
            // that is ceil(30 / 25) = 2. An unlimited cap with a short opening reach needs exactly
            // 1.
            minStops = reachStint >= lapsToRun ? 0
                : stintCapLaps >= float.MaxValue ? 1
                : (int)Math.Ceiling((lapsToRun - Math.Max(0f, reachStint))
                                    / Math.Max(1f, stintCapLaps));
            // Needing more than MaxPreferredStints stops is reported as FuelLimited.
            truncated = minStops > MaxPreferredStints;
        }
        int planned = Math.Max(minStops, Math.Max(0, input.MinStops));
        // Never more than lapsToRun - 1 stops, so every stint keeps a lap. The outer Max keeps at
        // least one stop count to try. When truncated, a plan of 5 stops tries 5 to 7.
        int max = Math.Max(planned, truncated
            // Many stops needed → sample a couple more beyond the minimum.
            ? Math.Min(lapsToRun - 1, planned + 2)
            : Math.Min(lapsToRun - 1, Math.Max(MaxPreferredStints, planned)));

        var candidates = new List<StrategyCandidate>();
        for (int stops = planned; stops <= max; stops++)
        {
            // Each stop count is tried as an even split and, when the on-board state
            // is known, as a split whose first stint runs to its full reach; the
            // faster of the two is kept.
            var even = MakeCandidate(lapsToRun, stops, stintCapLaps, reachStint, input, false);
            // A full-reach first stint only differs from the even split when the on-board state is
            // known and there is a stop to split at.
            var balanced = stateAware && stops > 0
                ? MakeCandidate(lapsToRun, stops, stintCapLaps, reachStint, input, true)
                : null;
            candidates.Add(balanced != null && balanced.TotalTimeSeconds < even.TotalTimeSeconds
                ? balanced : even);
        }

        // OrderBy is stable and candidates were added by rising stop count, so on a tie the
        // fewer-stop plan ranks first.
        var ranked = candidates.OrderBy(c => c.TotalTimeSeconds).ToList();
        if (ranked.Count == 0)
        {
            // No candidate: fall back to a single stint over the whole race.
            var single = new StrategyCandidate(planned,
                new[] { new SimStint(lapsToRun, 0, 0) }, 0, 0);
            return new SimulationResult(single, new[] { single }, truncated, timeBased);
        }
        return new SimulationResult(ranked[0], ranked, truncated, timeBased);
    }

    /// <summary>
    /// Builds one candidate: the lap time of every stint plus the pit cost of
    /// every stop. The opening stint (every stint without refuelling) runs on the
    /// fuel actually on board; later stints carry what they need.
    /// </summary>
    private static StrategyCandidate MakeCandidate(int laps, int stops,
        float stintCapLaps, float reachStintLaps, SimulationInput input, bool balanced)
    {
        var lengths = SplitStints(laps, stops + 1, stintCapLaps, reachStintLaps, balanced);
        var stints = new List<SimStint>(lengths.Count);
        float total = 0, maxFuel = 0, inPits = 0;
        int lapsSoFar = 0;
        for (int i = 0; i < lengths.Count; i++)
        {
            int len = lengths[i];
            float planned = input.FuelPerLap * len;
            // Race opens on the actual session fuel (0 = unknown); later stints carry what they need.
            float fuel = (input.FuelOnBoard > 0 && (i == 0 || !input.RefuelAllowed))
                ? Math.Max(0, input.FuelOnBoard - input.FuelPerLap * lapsSoFar)
                : planned;
            // Only the opening stint carries the tyres' current age. Later stints start on tyres
            // of age 0.
            total += LapsTimeForFuel(len, fuel, input,
                i == 0 ? input.TyreAgeLaps : 0);
            if (i > 0 || input.FuelOnBoard <= 0) // opening fuel serves stint 1 only
                maxFuel = Math.Max(maxFuel, fuel);
            // The fuel added is this stint's load minus what the previous stint had left over.
            if (i > 0)                           // every stop: pit loss + refuel/tyre jobs
            {
                float pit = PitSeconds(input, Math.Max(0, fuel - stints[^1].FuelEnd));
                total += pit;
                inPits += pit;
            }
            // FuelEnd is the fuel beyond this stint's planned burn. It is 0 when the stint carries
            // exactly what it needs.
            stints.Add(new SimStint(len, fuel, Math.Max(0, fuel - planned)));
            lapsSoFar += len;
        }
        // With a tank, the heaviest single load plus the safety fuel. Without one, the whole
        // race's fuel plus the safety fuel. Zero consumption needs nothing.
        float fuelRequired = input.FuelPerLap <= 0 ? 0
            : (HasFuelTank(input) ? maxFuel : input.FuelPerLap * laps)
                + input.SafetyFuelLiters;
        return new StrategyCandidate(stops, stints, fuelRequired, total) { InPitsSeconds = inPits };
    }

    /// <summary>
    /// Deterministic lap arithmetic for a fixed stint split — no caps, no stop
    /// search, no state. Pure output (stints/fuel/time) so it can be golden-tested.
    /// Uses planned fuel: ignores live FuelOnBoard.
    /// </summary>
    public static StrategyCandidate Evaluate(
        IReadOnlyList<int> stintLaps, SimulationInput input,
        IReadOnlyList<float>? stopDeltas = null)
    {
        // An empty split or a stint of 0 or fewer laps gives null.
        if (stintLaps.Count == 0 || stintLaps.Any(l => l <= 0)) return null!;
        // A stint longer than one full tank can't be driven.
        if (HasFuelTank(input))
        {
            int tankLaps = (int)Math.Floor((double)LiveStrategyMath.LapsOfFuel(
                input.TankCapacity, input.FuelPerLap, input.SafetyFuelLiters));
            if (stintLaps.Any(l => l > tankLaps)) return null!;
        }
        var stints = new List<SimStint>(stintLaps.Count);
        float total = 0, maxFuel = 0;
        foreach (var laps in stintLaps)
        {
            float fuel = input.FuelPerLap * laps;
            total += LapsTimeForFuel(laps, fuel, input, 0);
            maxFuel = Math.Max(maxFuel, fuel);
            stints.Add(new SimStint(laps, fuel, 0));
        }
        int stops = stintLaps.Count - 1;
        // Each stop uses its own delta where one is given, and PitDeltaSeconds otherwise.
        for (int i = 0; i < stops; i++)
            total += stopDeltas != null && i < stopDeltas.Count
                ? stopDeltas[i] : input.PitDeltaSeconds;
        float fuelRequired = input.FuelPerLap > 0
            ? (HasFuelTank(input) ? maxFuel
                : input.FuelPerLap * stintLaps.Sum()) + input.SafetyFuelLiters
            : 0;
        return new StrategyCandidate(stops, stints, fuelRequired, total);
    }

    /// <summary>
    /// Evaluates a plan whose first stop falls on a caution lap: the first stint
    /// ends at <paramref name="cautionLap"/> and that stop costs
    /// <paramref name="cautionPitDelta"/>; the remaining laps are split evenly
    /// over <paramref name="stops"/> stints, every later stop paying the normal
    /// delta. Null when the caution lap is out of range or too few laps remain.
    /// </summary>
    public static StrategyCandidate WithCautionStop(int stops, int cautionLap,
        float cautionPitDelta, SimulationInput input)
    {
        int laps = (int)Math.Round(input.LapsRemaining);
        // Null unless there is at least one stop, the caution lap falls inside the race, and every
        // later stint gets at least a lap.
        if (stops < 1 || cautionLap < 1 || cautionLap >= laps || laps - cautionLap < stops)
            return null!;
        var split = new List<int> { cautionLap };
        int rest = laps - cautionLap, n = stops;
        // Earlier stints take the remainder first: 25 laps over 2 stints gives 13 and 12.
        for (int i = 0; i < n; i++) split.Add(rest / n + (i < rest % n ? 1 : 0));
        var deltas = Enumerable.Repeat(input.PitDeltaSeconds, stops).ToArray();
        deltas[0] = cautionPitDelta;
        return Evaluate(split, input, deltas);
    }

    /// <summary>
    /// Per-stop pit loss. Back to the bare fixed delta when the refuel-rate
    /// sub-model is unconfigured or refuelling is disabled; otherwise pit-lane
    /// loss plus the slower of refuelling and the tyre change.
    /// </summary>
    private static float PitSeconds(SimulationInput input, float fuelAdded)
    {
        if (input.RefuelSecondsPerLiter <= 0 || input.PitLaneLossSeconds <= 0 ||
            !input.RefuelAllowed)
            return input.PitDeltaSeconds;

        // Refuelling and the tyre change overlap, so only the slower counts. With 20 s lane loss,
        // 40 L at 0.5 s/L and 15 s tyres: 20 + max(20, 15) = 40 s.
        return input.PitLaneLossSeconds + Math.Max(
            fuelAdded * input.RefuelSecondsPerLiter,
            input.TyreChangeSeconds);
    }

    private static bool HasFuelTank(SimulationInput input)
    {
        return input.FuelPerLap > 0 && input.TankCapacity > 0;
    }

    /// <summary>
    /// Laps the given fuel and energy serve: the tighter of the fuel reach and
    /// the battery reach (with a small energy reserve kept back).
    /// </summary>
    private static float EnergyTankLaps(
        SimulationInput input, float fuelOnBoard, float energyOnBoard)
    {
        // Unlimited when fuel use or fuel is unknown.
        float bySets = input.FuelPerLap > 0 && fuelOnBoard > 0
            ? LiveStrategyMath.LapsOfFuel(
                fuelOnBoard, input.FuelPerLap, input.SafetyFuelLiters)
            : float.MaxValue;
        if (input.EnergyPerLap > 0 && energyOnBoard > 0)
            bySets = Math.Min(bySets, (float)Math.Floor(
                energyOnBoard * (1f - EnergyReserveShare) / input.EnergyPerLap));
        return bySets;
    }

    /// <summary>
    /// Time for a stint of <paramref name="laps"/> laps starting with
    /// <paramref name="fuel"/> litres: reference pace, tyre wear counted from
    /// <paramref name="startAge"/>, the weight of the fuel carried and the damage penalty.
    /// </summary>
    private static float LapsTimeForFuel(int laps, float fuel, SimulationInput input, int startAge)
    {
        float stint = 0;
        // Tyre age compounds lap by lap from the stint's entry age.
        if (input.TyreFalloffPer10Laps > 0)
        {
            float perLap = input.TyreFalloffPer10Laps / 10f;
            // The first lap of a stint, at age 1, adds no tyre loss.
            for (int a = 1; a <= laps; a++)
                stint += perLap * TyreAgeFactor(
                    a + startAge, input.TyreCliffLap, input.TyreCliffAcceleration);
        }
        // This sums the fuel carried over each lap, from full down by FuelPerLap. For 10 laps
        // starting on 30 at 3 per lap, that is 300 - 3 × 45 = 165. At 0.03 per 10, 165 × 0.003 =
        // 0.495 s.
        float fuelDelta = input.FuelEffectPer10Kg > 0 && input.FuelPerLap > 0
            ? input.FuelEffectPer10Kg / 10f
                * (laps * fuel - input.FuelPerLap * laps * (laps - 1) / 2f)
            : 0;  // heavier early in a stint, lighter as fuel burns off
        return laps * input.ReferenceLapSeconds + stint + fuelDelta
               + laps * input.DamagePenaltySeconds;
    }

    /// <summary>
    /// With a cliff at lap 20 and acceleration 2, age 23 counts 19 + 3 × 2 = 25.
    /// </summary>
    public static float TyreAgeFactor(int age, float cliffLap, float acceleration)
    {
        if (cliffLap <= 0 || age <= cliffLap) return age - 1; // linear wear
        // Past the cliff each further lap of age counts `acceleration` times (at least once).
        return cliffLap - 1 + (age - cliffLap) * Math.Max(1f, acceleration);
    }

    /// <summary>
    /// Splits the race into stints. The first stint runs to its reach when
    /// balanced, otherwise an even share (never past its reach, always leaving a
    /// lap for every later stint). The remaining laps are shared evenly; every
    /// stint but the last is capped at the stint limit and the last takes any
    /// remainder.
    /// </summary>
    private static List<int> SplitStints(int laps, int stints, float stintCapLaps,
                                         float reachStintLaps, bool balancedForTarget)
    {
        if (stints <= 1) return new List<int> { laps };
        // int.MaxValue stands for no cap.
        int maxStint = stintCapLaps < float.MaxValue
            ? (int)Math.Floor(stintCapLaps) : int.MaxValue;
        int reachStint = reachStintLaps < float.MaxValue
            ? (int)Math.Floor(reachStintLaps) : maxStint;
        // The first stint's upper bound leaves one lap for every later stint, and is never below
        // 1.
        int first = Math.Max(1, Math.Min(reachStint, laps - (stints - 1)));
        // The even share rounds up: 50 laps in 3 stints gives 17, and the remaining 33 split 17
        // and 16.
        int firstLen = Math.Clamp(balancedForTarget ? reachStint
                         : (laps + stints - 1) / stints, 1, first);
        var list = new List<int>(stints) { firstLen };
        int rest = laps - firstLen;
        int n = stints - 1;
        for (int i = 0; i < n; i++)
        {
            int share = rest / n + (i < rest % n ? 1 : 0);
            // The last stint is never capped, so it can run past the stint limit.
            if (maxStint < int.MaxValue && i < n - 1) share = Math.Min(share, maxStint);
            list.Add(share);
        }
        int chained = list.Sum();
        if (chained != laps) list[^1] += laps - chained; // cap ate the remainder
        return list;
    }
}
