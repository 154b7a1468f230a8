namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// <para xml:lang="en">Where this car is in a timed session. <paramref name="SecondsLeft"/> is the time left on
/// the clock, <c>-1</c> when not known; <paramref name="LapSeconds"/> the last lap time, <c>0</c> when there is
/// none yet; <paramref name="LapsOnThisSet"/> how many laps the car has done on its current tyres.</para>
/// </summary>
/// <param name="SecondsLeft">Seconds left in the session.</param>
/// <param name="LapSeconds">Last lap time in seconds.</param>
/// <param name="InPitLane">Whether the car is in the pit lane.</param>
/// <param name="OnOutLap">Whether the car is on an out lap.</param>
/// <param name="OnPushLap">Whether the car is on a push lap.</param>
/// <param name="LapsOnThisSet">Laps on the current tyre set.</param>
/// <param name="TyreWorn">Tyre wear, <c>-1</c> when not known.</param>
public sealed record SessionRun(
    float SecondsLeft = -1f,
    float LapSeconds = 0f,
    bool InPitLane = false,
    bool OnOutLap = false,
    bool OnPushLap = false,
    int LapsOnThisSet = -1,
    float TyreWorn = -1f)
{
    /// <summary>
    /// <para xml:lang="en">No timed run known.</para>
    /// </summary>
    public static readonly SessionRun None = new(SecondsLeft: -1f, LapSeconds: 0f);
}
