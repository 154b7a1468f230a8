/*
 * Immutable penalty record that PenaltyModel.Classify builds and PenaltyModel.Urgency reads to
 * rank it.
 */
namespace Minotra.Domain.Strategy;

public sealed record PenaltyInfo(string Type, float TimeSeconds, bool IsServing, string Message);
