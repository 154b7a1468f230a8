namespace Minotra.Desktop.Services;

/// <summary>
/// Trend of the car ahead/behind on the line.
/// </summary>
public readonly record struct GapTrend(float AheadRate, float BehindRate)
{
    /// <summary>Gap closure rate: above this a trend is worth calling.</summary>
    public const float MinRate = 0.15f;

    /// <summary>
    /// True when either rate is worth calling, so the view keys off a single flag.
    /// </summary>
    public bool Notable => Math.Abs(AheadRate) >= MinRate || Math.Abs(BehindRate) >= MinRate;

    /// <param name="carsChanged">
    /// When true, call-site guard for an overtake or session change that has already bumped the grid, so an overtake can't be mistaken for a closing gap.
    /// </param>
    public static GapTrend Next(float prevAhead, float prevBehind, float ahead, float behind, bool carsChanged) =>
        carsChanged ? default : new GapTrend(Rate(prevAhead, ahead), Rate(prevBehind, behind));

    /// <summary>
    /// Closure rate (s/s) between two readings; 0 unless both are live and the change is a closed/opened gap rather than someone switching grids.
    /// </summary>
    internal static float Rate(float prev, float current) =>
        prev > 0f && current > 0f && Math.Abs(prev - current) < 5f ? prev - current : 0f;
}
