namespace Minotra.Domain.Strategy.Brain;

public sealed record PenaltyPlan(int DeadlineLap, bool ServeNow);

/// <summary>
/// Drive-through serving window: the deadline lap, capped by the race end,
/// and whether the serve is due on the next lap.
/// </summary>
public static class PenaltyPlanner
{
    /// <summary>Laps after issue within which a drive-through must be served.</summary>
    public const int DriveThroughLaps = 3;

    public static PenaltyPlan? Plan(PenaltyInfo? penalty, int issuedLap,
        int currentLap, int lapsRemaining)
    {
        if (penalty is null || penalty.Type != Sc.Data.RawNames.PenaltyDriveThrough)
            return null;
        // Capped to the final lap when the race length is known, and never earlier than next lap.
        // Example: issued lap 10, now lap 12, 5 left: min(13, 17) = 13, so ServeNow.
        var deadline = issuedLap + DriveThroughLaps;
        if (lapsRemaining > 0)
            deadline = Math.Min(deadline, currentLap + lapsRemaining);
        deadline = Math.Max(currentLap + 1, deadline);
        return new(deadline, currentLap + 1 >= deadline);
    }
}
