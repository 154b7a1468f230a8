namespace Minotra.Domain.Strategy.Brain;

/// <summary>Outcome for one strategy: race-time delta against the best mean.</summary>
public sealed record CandidateOdds(int Stops, float MeanSeconds,
    float P90Seconds, float WinShare)
{
    /// <summary>The same as <see cref="WinShare"/>: the share of runs this option won.</summary>
    public float Probability => WinShare;

    /// <summary>The option and its share of won runs, e.g. "1-stop 62%".</summary>
    public string Label => $"{Stops}-stop {WinShare * 100f:0}%";
}
