namespace Minotra.Domain.Strategy.Brain;

/// <summary>Outcome for one strategy: race-time delta against the best mean.</summary>
public sealed record CandidateOdds(int Stops, float MeanSeconds,
    float P90Seconds, float WinShare);
