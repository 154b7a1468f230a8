// The numeric context behind an outcome's reason string — the deterministic
// layer of a ranked recommendation, also read by
// the "why" sheet (shape E). Copy-with-style value type so the internal
// deduction passes (LimiterResolution.Mark, PenaltyHandling.MarkPenalty,
// RaceRules) can each fill in their own facts; NOT a full schema v1 — just
// the fields this port populates.


namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Every field except Limiter defaults to null, meaning "not known". Each pass adds its own facts
/// with a `with` copy, and record equality compares every field.
/// </summary>
public sealed record BrainFacts(
    int? LapsOfFuel = null,
    string Limiter = "fuel",
    int? WindowOpenLap = null,
    int? WindowCloseLap = null,
    float? FuelToAdd = null,
    float? EnergyTargetPct = null,
    string? Compound = null,
    bool? ChangeTyres = null,
    bool? Repair = null,
    float? SavePerLap = null,
    float? SaveTargetPerLap = null,
    float? GainSeconds = null,
    int? RejoinPosition = null,
    string? RivalName = null,
    int? ClearTrackLaps = null,
    int? CleanAirLap = null,
    string? Detail = null,
    int? LapsToGo = null,
    int? TyreSetsLeft = null,
    float? TyreWorn = null,
    float? Confidence = null,
    float? MinutesLeft = null,
    int? RunsLeft = null,
    int? WarningsLeft = null,
    float? PenaltySeconds = null)
{
    /// <summary>
    /// Limiter comes from DecisionOutcome.None rather than the "fuel" default, so empty facts
    /// report the same limiter as the empty outcome.
    /// </summary>
    public static readonly BrainFacts None =
        new(Limiter: DecisionOutcome.None.LimitedBy);
}
