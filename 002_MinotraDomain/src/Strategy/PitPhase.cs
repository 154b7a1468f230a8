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

    /// <summary>Not in the pit lane; the same as <see cref="OnTrack"/>.</summary>
    Off = OnTrack,
    /// <summary>In the pit lane, not yet stopped; the same as <see cref="PitLane"/>.</summary>
    Entering = PitLane,
    /// <summary>Stopped in the box; the same as <see cref="Stopped"/>.</summary>
    InPit = Stopped,
    /// <summary>The same as <see cref="Stopped"/>.</summary>
    Stationary = Stopped,
}
