namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Track conditions past the starting tyres: the current phase wording and the
/// race-wide red/blue flag, leader-finished and last-lap states.
/// </summary>
public sealed record TrackState(
    string Phase = "",   // phase wording, e.g. "Start Lights On", or ""
    bool RedFlag = false, // the whole race
    bool BlueFlag = false,
    bool LeaderFinished = false,
    bool LastLap = false
)
{
    /// <summary>
    /// Phase is empty here, so BeforeGreen is false. Phase matching is exact and case-sensitive.
    /// </summary>
    public static readonly TrackState None = new();

    /// <summary>At or before the lights.</summary>
    public bool BeforeGreen => Phase is "Start Lights On" or "Red for Start" or "Formation" or "pre-grid";
}
