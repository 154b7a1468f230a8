namespace Minotra.Domain.Strategy;

/// <summary>
/// One lap of a trace — the debrief's raw material. <see cref="TyreLife"/>
/// is null where not known.
/// </summary>
public sealed record DebriefLap(
    int Lap,
    double Seconds,
    int Position,
    double GapAhead,
    double GapBehind,
    double Fuel,
    double? TyreLife,
    bool Pit
);
