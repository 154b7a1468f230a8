namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// <para xml:lang="en">How many more runs the clock of a timed session can still afford, counting the cost of
/// a stop and its out lap against the time left.</para>
/// </summary>
public static class SessionRunPlanner
{
    /// <summary>
    /// <para xml:lang="en">What an out lap costs, as a multiple of the last lap time.</para>
    /// </summary>
    public const float OutLapFactor = 1.35f;

    /// <summary>
    /// <para xml:lang="en">Seconds kept in reserve on top of the cost of a stop.</para>
    /// </summary>
    public const float MarginSeconds = 20f;

    /// <summary>
    /// <para xml:lang="en">How many runs the remaining clock affords, or <c>null</c> when the time left or the lap
    /// time is not known.</para>
    /// </summary>
    public static RunPlan? Plan(SessionRun run)
    {
        // Rejects the -1 and 0 markers for unknown, plus NaN or infinity.
        if (run.SecondsLeft <= 0f || run.LapSeconds <= 0f ||
            !float.IsFinite(run.SecondsLeft) || !float.IsFinite(run.LapSeconds))
        {
            return null;
        }

        var outLap = run.LapSeconds * OutLapFactor;
        // The out lap is charged only when the car is already in the pit lane.
        var stopCost = (run.InPitLane ? outLap : 0f) + run.LapSeconds + MarginSeconds;
        if (run.SecondsLeft < stopCost)
        {
            return new RunPlan(RunsLeft: 0, LastChance: false, MinutesLeft: run.SecondsLeft / 60f);
        }

        // Each extra run costs a lap plus an out lap. With 600 s left, a 100 s lap and the car on
        // track: stopCost 120, afford = floor(480 / 235) = 2, so 3 runs.
        var afford = (int)System.Math.Floor((run.SecondsLeft - stopCost) / System.Math.Max(1f, run.LapSeconds + outLap));
        // The current run always counts.
        var runs = 1 + System.Math.Max(0, afford);
        return new RunPlan(RunsLeft: runs, LastChance: runs == 1, MinutesLeft: run.SecondsLeft / 60f);
    }

    /// <summary>
    /// <para xml:lang="en">The verdict: <paramref name="RunsLeft"/> counts the run being planned now;
    /// <paramref name="LastChance"/> is true when it is the only one left; <paramref name="MinutesLeft"/> is the
    /// time left on the clock in minutes.</para>
    /// </summary>
    public sealed record RunPlan(int RunsLeft, bool LastChance, float MinutesLeft);
}
