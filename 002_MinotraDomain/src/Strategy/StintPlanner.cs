namespace Minotra.Domain.Strategy;

/// <summary>A driver with their teamwork-box rotation-time bounds, in minutes.</summary>
/// <param name="Name">Driver name.</param>
/// <param name="MinMinutes">Minimum total rotation time the box requires.</param>
/// <param name="MaxMinutes">Maximum total rotation time; 0 (or negative) means "no maximum".</param>
public sealed record PlanDriver(string Name, double MinMinutes, double MaxMinutes)
{
    /// <summary>A driver with a minimum and no maximum.</summary>
    public PlanDriver(string name, double minMinutes) : this(name, minMinutes, 0) { }
}

/// <summary>One planned stint in a rotation.</summary>
/// <param name="Index">1-based stint number.</param>
/// <param name="Driver">The driver assigned to this stint.</param>
/// <param name="StartSeconds">Race-clock second at which the stint starts.</param>
/// <param name="EndSeconds">Race-clock second at which the stint ends.</param>
public sealed record PlannedStint(int Index, string Driver, double StartSeconds, double EndSeconds)
{
    /// <summary>Stint length in seconds.</summary>
    public double Seconds => EndSeconds - StartSeconds;

    /// <summary>Stint length in the unit of its bounds: a rotation given in laps (the test one of <c>--set</c>) counts laps here.</summary>
    public double StintLaps => EndSeconds - StartSeconds;
}

/// <summary>One driver's planned total against their teamwork-box bounds.</summary>
/// <param name="Name">Driver name.</param>
/// <param name="PlannedSeconds">Total planned time, in seconds.</param>
/// <param name="MinSeconds">Teamwork-box minimum, in seconds.</param>
/// <param name="MaxSeconds">Teamwork-box maximum, in seconds (0 = no maximum).</param>
/// <param name="MeetsMin">True when <see cref="PlannedSeconds"/> reaches <see cref="MinSeconds"/>.</param>
/// <param name="OverMax">True when <see cref="PlannedSeconds"/> exceeds a positive <see cref="MaxSeconds"/>.</param>
public sealed record DriverTotal(
    string Name,
    double PlannedSeconds,
    double MinSeconds,
    double MaxSeconds,
    bool MeetsMin,
    bool OverMax)
{
    /// <summary>A total with no teamwork-box bounds: no minimum to meet and no maximum.</summary>
    public DriverTotal(string name, double plannedSeconds) : this(name, plannedSeconds, 0, 0, true, false) { }
}

/// <summary>A driver rotation produced by <see cref="StintPlanner"/>.</summary>
/// <param name="Stints">The planned stints, ordered by race time.</param>
/// <param name="Totals">Per-driver totals against their teamwork-box bounds.</param>
/// <param name="Warnings">Human-readable warnings (teamwork-box breach, minimums over race length, etc.).</param>
public sealed record DriverRotation(
    IReadOnlyList<PlannedStint> Stints,
    IReadOnlyList<DriverTotal> Totals,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Plans a driver rotation: how many stints there are, and which driver covers each one.
/// Stints are assigned to the driver currently furthest under
/// their teamwork-box minimum, subject to no driver running more than <c>maxConsecutive</c> stints in
/// a row (hard limit; waived only when there is exactly one driver), without ever being assigned a stint
/// that would exceed their maximum (when that is still avoidable).
/// </summary>
/// <remarks>Pure math: stint count is <c>ceil(raceSeconds / stintSeconds)</c>; minimum and maximum checks
/// allow one second of tolerance.</remarks>
public static class StintPlanner
{
    /// <summary>Plan a rotation of <paramref name="stintSeconds"/>-long stints covering <paramref name="raceSeconds"/>.</summary>
    /// <param name="raceSeconds">Total race length, in seconds (positive).</param>
    /// <param name="stintSeconds">Length of a single stint, in seconds (positive).</param>
    /// <param name="drivers">The driver pool; blank names are ignored, order is preserved for tiebreaks.</param>
    /// <param name="maxConsecutive">Maximum consecutive stints a single driver may run (hard limit; default 2).</param>
    /// <param name="startOffsetSeconds">Offset added to every stint's race-clock times (default 0, race start).</param>
    /// <returns>The planned stints, per-driver totals, and any warnings.</returns>
    public static DriverRotation Plan(
        double raceSeconds,
        double stintSeconds,
        IReadOnlyList<PlanDriver> drivers,
        int maxConsecutive = 2,
        double startOffsetSeconds = 0)
    {
        // Any value below 1 is treated as 1 by the candidate filter, so the same driver may always
        // run at least one stint in a row.
        var maxConsec = maxConsecutive;

        var warnings = new List<string>();
        // Blank names are dropped and a repeated name plans with its first driver only, so the
        // planned-time dictionary keys stay unique.
        var pool = drivers.Where(d => !string.IsNullOrWhiteSpace(d.Name)).DistinctBy(d => d.Name).ToList();

        // No stints or totals are produced here, only this warning.
        if (raceSeconds <= 0 || stintSeconds <= 0 || pool.Count == 0)
        {
            return new DriverRotation([], [], ["No race length, stint length, or drivers to plan with."]);
        }

        // Subtracting 1e-9 keeps an exact multiple from rounding up on floating-point noise: 3600
        // s in 1200 s stints gives 3 stints, while 3700 s gives 4.
        var stintCount = (int)Math.Ceiling(raceSeconds / stintSeconds - 1e-9);

        // Planned seconds so far, per driver (counts from zero regardless of configured min/max).
        var planned = pool.ToDictionary(d => d.Name, _ => 0d);

        var stints = new List<PlannedStint>(stintCount);
        string? previousDriver = null;
        var consecutive = 0;

        for (var i = 0; i < stintCount; i++)
        {
            // Times are computed from zero and the offset is applied only when the stint is
            // recorded, so clipping always compares against the bare race length.
            var stintStart = i * stintSeconds;
            // Only the last stint can be short. With 3700 s and 1200 s stints it runs 3600 to
            // 3700, so 100 s.
            var stintEnd = Math.Min(raceSeconds, stintStart + stintSeconds);
            var thisStintLength = stintEnd - stintStart;

            // Try, in priority order: keep starting by the most under-minimum driver, but drop any
            // candidate who would push themselves over their own maximum unless there's no other way
            // to cover the stint; likewise drop a candidate who would exceed maxConsecutive in a row.
            // On a tie, the driver already in the car is preferred.
            var next = pool
                .Where(d => d.Name != previousDriver || consecutive < Math.Max(1, maxConsec))
                .Where(d => d.MaxMinutes <= 0
                            || planned[d.Name] + thisStintLength <= d.MaxMinutes * 60 + 1 /* second tolerance */)
                .OrderByDescending(d => d.MinMinutes * 60 - planned[d.Name])
                .ThenBy(d => planned[d.Name])
                .ThenBy(d => d.Name != previousDriver ? 1 : 0)
                .FirstOrDefault();

            // The fallback skips the driver already in the car unless they are the only driver,
            // then takes whoever has the least planned time. The pool is non-empty here, so First
            // always finds a driver.
            if (next is null)
            {
                // Every driver is either pinned by the consecutive cap or at their maximum.
                next = pool.Where(d => d.Name != previousDriver || pool.Count == 1)
                           .OrderBy(d => planned[d.Name])
                           .First();
                warnings.Add($"Stint {i + 1}: forced {next.Name} to overrun their max rotation or the usual driver rotation (crew chief's call).");
            }

            // A driver change resets the run to 1. Without this, the consecutive cap would count
            // stints across separate spells.
            consecutive = next.Name == previousDriver ? consecutive + 1 : 1;
            previousDriver = next.Name;
            // Totals add the clipped length, not the nominal stint length, so a short final stint
            // counts only its real seconds.
            planned[next.Name] += thisStintLength;

            stints.Add(new PlannedStint(i + 1, next.Name, startOffsetSeconds + stintStart, startOffsetSeconds + stintEnd));
        }

        // MeetsMin and OverMax both allow one second of slack, matching the maximum check used
        // during assignment.
        var totals = pool.Select(d => new DriverTotal(
                d.Name,
                planned[d.Name],
                d.MinMinutes * 60,
                d.MaxMinutes * 60,
                MeetsMin: planned[d.Name] + 1 /* second tolerance */ >= d.MinMinutes * 60,
                OverMax: d.MaxMinutes > 0 && planned[d.Name] > d.MaxMinutes * 60 + 1))
            .ToList();

        foreach (var t in totals.Where(t => !t.MeetsMin))
        {
            warnings.Add($"{t.Name}: rotation minimum {t.MinSeconds / 60:0.#} min, but only {t.PlannedSeconds / 60:0.#} min planned.");
        }

        // This check is separate from the per-driver warnings above. It fires even when each
        // minimum alone would fit.
        var totalMinimum = pool.Sum(d => d.MinMinutes * 60);
        if (totalMinimum > raceSeconds + 1)
        {
            warnings.Add($"Driver minimums add up to {totalMinimum / 60:0.#} min, over the {raceSeconds / 60:0.#} min race length.");
        }

        return new DriverRotation(stints, totals, warnings);
    }
}
