namespace Minotra.Desktop.Services;

/// <summary>Multi-driver stint plan — persisted because the user only
/// configures it once, then the desk counts fed stints against it.</summary>
public sealed class StintPlanSettings
{
    /// <summary>
    /// With these defaults a 360-minute race in 60-minute stints is 6 stints, and the two drivers'
    /// 90-minute minimums commit 180 of those minutes.
    /// </summary>
    public double RaceMinutes { get; set; } = 360;
    public double StintMinutes { get; set; } = 60;
    public int MaxConsecutive { get; set; } = 2;
    public List<StintPlanDriver> Drivers { get; set; } = new()
    {
        new StintPlanDriver { Name = alz.asu.Ep(), MinMinutes = 90 },
        new StintPlanDriver { Name = alz.asu.EQ(), MinMinutes = 90 },
    };
}

public sealed class StintPlanDriver
{
    public string Name { get; set; } = alz.asu.I();
    /// <summary>
    /// Both limits default to 0 unless set.
    /// </summary>
    public double MinMinutes { get; set; }
    public double MaxMinutes { get; set; }
}
