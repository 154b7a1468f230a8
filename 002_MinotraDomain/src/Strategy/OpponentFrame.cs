/*
 * Immutable per-car race snapshot, where best lap, race number and car id are optional.
 */
namespace Minotra.Domain.Strategy;

public sealed record OpponentFrame(
    int Index,
    string Name,
    int Position,
    int Laps,
    string PitStatus,
    bool IsPlayer,
    float BestLapSeconds = 0f,
    int RaceNumber = 0,
    int CarId = -1);
