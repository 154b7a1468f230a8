namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// <para xml:lang="en">A penalty the driver is carrying this session, together with the track-limit and
/// incident counters. <paramref name="TimeSeconds"/> is <c>0</c> when no time penalty has been handed down,
/// <paramref name="GapBehindSeconds"/> is <c>-1</c> with nobody behind, and each counter is <c>-1</c> when it
/// is not known.</para>
/// </summary>
/// <param name="Kind">Kind of penalty, empty when there is none.</param>
/// <param name="TimeSeconds">Seconds of time penalty.</param>
/// <param name="GapBehindSeconds">Gap to the car behind in seconds.</param>
/// <param name="TrackLimitWarnings">Track-limit warnings received so far.</param>
/// <param name="TrackLimitAllowed">Track-limit warnings allowed.</param>
/// <param name="IncidentPoints">Incident points collected so far.</param>
/// <param name="IncidentLimit">Incident points allowed.</param>
public sealed record PenaltyState(
    string Kind = "",
    float TimeSeconds = 0f,
    float GapBehindSeconds = -1f,
    int TrackLimitWarnings = -1,
    int TrackLimitAllowed = -1,
    int IncidentPoints = -1,
    int IncidentLimit = -1)
{
    /// <summary>
    /// <para xml:lang="en">Margin left before another warning, <c>null</c> when the counters are not known.</para>
    /// </summary>
    public int? TrackLimitsLeft =>
        TrackLimitAllowed <= 0 || TrackLimitWarnings < 0 ? null : System.Math.Max(0, TrackLimitAllowed - TrackLimitWarnings);

    /// <summary>
    /// <para xml:lang="en">Incident-point headroom when both counters are available.</para>
    /// </summary>
    public int? IncidentsLeft =>
        IncidentLimit <= 0 || IncidentPoints < 0 ? null : System.Math.Max(0, IncidentLimit - IncidentPoints);

    /// <summary>
    /// <para xml:lang="en">True when a seconds penalty has been handed down AND there is a car directly behind
    /// within the amount of it.</para>
    /// </summary>
    public bool TimePenaltyCostsThePlace =>
        TimeSeconds > 0f && GapBehindSeconds >= 0f && GapBehindSeconds < TimeSeconds;

    /// <summary>
    /// <para xml:lang="en">Nothing on the car.</para>
    /// </summary>
    public static readonly PenaltyState None = new(Kind: "");
};
