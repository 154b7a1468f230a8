namespace Minotra.Domain.Strategy.Brain;

/// <summary>Each option's odds, plus how many runs produced them.</summary>
public sealed record RaceOddsResult(IReadOnlyList<CandidateOdds> Odds, int Runs)
{
    /// <summary>The option's odds, or null when there is no option with that stop count.</summary>
    public CandidateOdds? For(int stops) => Odds.FirstOrDefault(o => o.Stops == stops);

    /// <summary>The option with the largest share of won runs.</summary>
    public CandidateOdds? Favourite => Odds.OrderByDescending(o => o.WinShare).FirstOrDefault();
}

/// <summary>
/// Monte Carlo race to the flag. Each run assigns every option its projected time,
/// perturbed by a per-run degradation multiplier and by caution laps drawn per lap
/// (a stop close to a caution gets part of the pit delta back), and the option with
/// the lowest time takes the run.
/// </summary>
public static class RaceOdds
{
    public const int DefaultRuns = 400;
    public const int CautionReachLaps = 3; // how many laps before a stop a caution still discounts it
    public const int CautionLengthLaps = 3;

    public static RaceOddsResult Run(
        SimulationInput input,
        IReadOnlyList<StrategyCandidate> candidates,
        float cautionPerLap,
        float cautionPitRatio = 0.45f,
        float degSpread = 0.25f,
        int runs = DefaultRuns,
        int seed = 20261124)
    {
        // With no options or no runs the result is empty with zero runs. The early return also
        // keeps Max below from running on an empty list, where it would throw.
        if (candidates.Count == 0 || runs <= 0)
            return new RaceOddsResult(Array.Empty<CandidateOdds>(), 0);

        // A fixed default seed makes identical inputs give identical odds.
        var rng = new Random(seed);
        // Cautions are drawn over the longest plan's total laps, so every plan faces the same
        // caution laps in a run.
        int raceLaps = candidates.Max(c => c.Stints.Sum(s => s.Laps));
        float[] falloff = candidates.Select(c => (float)FalloffSeconds(c, input)).ToArray();
        int[][] pitLaps = candidates.Select(c => PitLapsOf(c)).ToArray();
        float[][] times = candidates.Select(_ => new float[runs]).ToArray();
        int[] wins = new int[candidates.Count];
        // Indexed by 1-based lap, so slot 0 stays false.
        bool[] caution = new bool[raceLaps + 2]; // lap -> under caution

        for (int run = 0; run < runs; run++)
        {
            // this world's degradation multiplier (box-muller normal)
            float degMult = MathF.Max(0.3f, 1f + degSpread * Normal(rng));

            Array.Clear(caution);
            if (cautionPerLap > 0f)
                for (int lap = 1; lap <= raceLaps; lap++)
                {
                    // Each lap starts a caution with probability cautionPerLap. It covers that lap
                    // and the next two, cut off at the last race lap. Overlapping cautions merge.
                    if (rng.NextDouble() >= cautionPerLap) continue;
                    for (int k = 0; k < CautionLengthLaps && lap + k <= raceLaps; k++)
                        caution[lap + k] = true;
                }

            int winner = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                // Only the multiplier's distance from 1 moves the time. For example, 30s of
                // falloff at 1.2 adds 6s, and at 0.8 it removes 6s.
                float t = candidates[i].TotalTimeSeconds + (degMult - 1f) * falloff[i];
                foreach (int pit in pitLaps[i])
                {
                    // a stop within reach of a caution lap costs only part of the racing pit delta
                    bool sits = false;
                    // A stop counts when a caution falls on the pit lap or any of the 3 laps
                    // before it. Each stop is discounted at most once.
                    for (int lap = Math.Max(1, pit - CautionReachLaps); lap <= pit && !sits; lap++) sits = caution[lap];
                    // With a 20s pit delta and a 0.45 ratio, the stop gets 11s back.
                    if (sits) t -= input.PitDeltaSeconds * (1f - cautionPitRatio);
                }
                times[i][run] = t;
                // On a tie the earlier option keeps the run.
                if (t < times[winner][run]) winner = i;
            }
            wins[winner]++;
        }

        var odds = candidates.Select((c, i) =>
        {
            var sorted = times[i];
            // This sorts in place. It is only done after every run's winner is already counted.
            Array.Sort(sorted);
            // With 400 runs the 90th percentile is sorted index 360.
            float p90 = sorted[(int)Math.Min(sorted.Length - 1, Math.Floor(sorted.Length * 0.9))];
            return new CandidateOdds(c.Stops, sorted.Average(), p90, (float)wins[i] / runs);
        }).ToList();

        return new RaceOddsResult(odds, runs);
    }

    /// <summary>Tyre falloff of a candidate's stint plan: the cliff-accelerated
    /// per-lap series, starting from the driver's tyre age.</summary>
    public static float FalloffSeconds(StrategyCandidate c, SimulationInput input)
    {
        // With no falloff, the degradation multiplier has no effect on this option.
        if (input.TyreFalloffPer10Laps <= 0f) return 0f;
        float per = input.TyreFalloffPer10Laps / 10f;
        float sum = 0f;
        for (int s = 0; s < c.Stints.Count; s++)
        {
            // Only the first stint carries the current tyre age. Later stints start on fresh
            // tyres.
            int age = s == 0 ? input.TyreAgeLaps : 0;
            for (int lap = 1; lap <= c.Stints[s].Laps; lap++)
                sum += per * RaceSimulator.TyreAgeFactor(lap + age, input.TyreCliffLap, input.TyreCliffAcceleration);
        }
        return sum;
    }

    private static int[] PitLapsOf(StrategyCandidate c)
    {
        // Each stop is on the lap that ends a stint. A one-stint plan has no stops.
        var laps = new int[Math.Max(0, c.Stints.Count - 1)];
        int acc = 0;
        for (int i = 0; i < laps.Length; i++)
        {
            acc += c.Stints[i].Laps;
            laps[i] = acc;
        }
        return laps;
    }

    private static float Normal(Random rng)
    {
        // This value lies in (0, 1], so Log never receives 0.
        double u1 = 1.0 - rng.NextDouble();
        double u2 = rng.NextDouble();
        return (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
    }
}

/// <summary>The fuel heading's confidence word from its measured spread: the spread of
/// recent clean laps has to be small against the per-lap burn.</summary>
public static class FuelConfidence
{
    /// <summary>Confident when there are at least 5 planning laps and the spread is at most
    /// 3% of the per-lap burn; otherwise a band.</summary>
    public static string Label(int laps, float? perLap, float sigma) =>
        perLap is { } p && p > 0f
            ? laps >= 5 && sigma / p <= 0.03f ? "#SF446E should hold" : "Expect a band"
            : "";

    public static string Text(int laps, float? perLap, float sigma, string unit = "L") =>
        perLap is { } p && !(p <= 0f)
            ? $"{p.ToString(Fmt.One)}{unit}/lap +/-{sigma.ToString(Fmt.One)} -> {Label(laps, perLap, sigma)} · {laps}l"
            : "";
}
