namespace Minotra.Domain.Strategy;

/// <summary>How little fuel is too little: the margin, in laps, at which a stop becomes urgent.</summary>
public static class FuelCritical
{
    /// <summary>Running time the driver needs to react to a box call, in seconds.</summary>
    public const float ReactSeconds = 60f;

    /// <summary>
    /// Laps of fuel that count as critical at this lap time: at least one lap, and enough laps to
    /// cover <see cref="ReactSeconds"/>. A 90 s lap gives 1, a 45 s lap 2; an unknown lap time gives 1.
    /// </summary>
    public static int Laps(float lapSeconds) =>
        lapSeconds > 0f ? Math.Max(1, (int)Math.Ceiling(ReactSeconds / lapSeconds)) : 1;
}
