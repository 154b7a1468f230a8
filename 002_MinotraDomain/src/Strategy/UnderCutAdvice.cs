namespace Minotra.Domain.Strategy;

/// <summary>
/// Undercut window advice: whether an undercut is available and what it is expected to gain.
/// </summary>
public sealed record UnderCutAdvice(bool UndercutAvailable, float ExpectedGainSeconds, int RivalPitsInLaps, float FreshTyreDeltaPerLap);
