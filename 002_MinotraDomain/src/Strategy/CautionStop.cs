namespace Minotra.Domain.Strategy;

/// <summary>
/// Whether a pit stop under caution is worth it: a caution is out, a stop is
/// still owed, the car has not just pitted, and the stop fits.
/// </summary>
public static class CautionStop
{
    /// <param name="cautionActive">Whether a caution is out.</param>
    /// <param name="stopsOwed">Stops <b>still outstanding</b>.</param>
    /// <param name="lapsAfterStopFit">The stop fits before the chequered flag.</param>
    public static bool Worth(bool cautionActive, int stopsOwed, int lapsRemaining, bool lapsAfterStopFit, bool justPitted)
        => cautionActive && stopsOwed > 0 && !justPitted
            && (lapsRemaining < 0 || lapsRemaining > 1) && lapsAfterStopFit;
}
