namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Counts how many tyre sets a driver has left: the allocation less the
/// tyre changes detected from the wear reported around each stop.
/// </summary>
public sealed class TyreSetTracker
{
    /// <summary>
    /// Wear difference between two consecutive stop snapshots that marks a
    /// tyre change.
    /// </summary>
    public const float ChangeWearDrop = 0.15f;

    /// <summary>
    /// Kept until Reset. For example, an allocation of 4 with 1 change leaves 2 sets besides the
    /// one fitted.
    /// </summary>
    public int Changes { get; private set; }

    /// <summary>
    /// Records a stop and whether a tyre change happened between the
    /// two wear snapshots. Returns true when a change was detected.
    /// </summary>
    public bool OnStop(float? wornBefore, float? wornAfter)
    {
        // Because the comparison is negated, a drop of exactly ChangeWearDrop or a NaN difference
        // counts as a change, and a missing snapshot never does.
        if (wornBefore is { } before && wornAfter is { } after && !(before - after < ChangeWearDrop))
        {
            Changes++;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sets left besides the one fitted; null when the allocation is unknown.
    /// </summary>
    public int? SetsLeft(int? allocation) =>
        allocation is { } n ? Math.Max(0, n - 1 - Changes) : null;

    public void Reset() => Changes = 0;
}
