using System.Text.Json.Serialization;

namespace Minotra.Domain.Strategy;

/// <summary>Canonical local pit phase used by the strategy log replay pipeline.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PitPhase
{
    /// <summary>Player is on track and not represented by a pit-lane row.</summary>
    OnTrack,

    /// <summary>Player is in a pit-lane segment and moving/relocating.</summary>
    PitLane,

    /// <summary>Player is stopped inside a pit stall represented by a pit-lane row.</summary>
    Stopped,
}
