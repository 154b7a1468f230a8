/*
 * Feeds one fuel reading per lap into FuelRateTracker: the first sets a baseline, the 6.9 jump is
 * rejected and the refuel adds no burn, which leaves four burns.
 */
using Minotra.Domain.Strategy;
using Xunit;

namespace Minotra.Tests.Domain;

public class FuelRateTrackerTests
{
    [Fact]
    public void Median_burn_of_clean_laps_ignores_refuel_and_outlier()
    {
        var fuel = new FuelRateTracker();
        fuel.LapCompleted(100f, clean: true);   // baseline only
        fuel.LapCompleted(97f, clean: true);    // 3.0
        fuel.LapCompleted(93.9f, clean: true);  // 3.1
        fuel.LapCompleted(90f, clean: true);    // 3.9
        fuel.LapCompleted(86.9f, clean: true);  // 3.1
        fuel.LapCompleted(80f, clean: true);    // 6.9: outlier
        fuel.LapCompleted(100f, clean: true);   // refuelled: no burn

        Assert.Equal(4, fuel.Count);
        Assert.Equal(1, fuel.Rejected);
        // The median of 3.0, 3.1, 3.1 and 3.9 is 3.1.
        Assert.Equal(3.1f, fuel.PerLap!.Value, 2);
    }
}
