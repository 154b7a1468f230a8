namespace Minotra.Domain.Data;

/// <summary>
/// Represents track information.
/// Contains the name of the track, a multiplier, a fuel weight penalty,
/// tyre wear, tyre time penalty, pit lane delta, and a strategic note.
/// </summary>
public sealed record TrackInfo(
    string Name,
    float Multiplier,
    float FuelWeightPenalty,
    int TyreWear,
    float TyreTimePenalty,
    float PitLaneDelta,
    string StrategicNote
);
