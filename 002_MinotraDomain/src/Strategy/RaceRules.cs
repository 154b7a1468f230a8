using System.Collections.Generic;

namespace Minotra.Domain.Strategy;

/// <summary>The race's fuel/tyre obligations, decided once at the gate.</summary>
public sealed record RaceRules(
    int MandatoryStops = 0,
    bool RefuelAllowed = true,
    bool TyreChangeRequired = false,
    string Preset = "Open",
    int? MinStintLaps = null,
    int? MaxStintLaps = null,
    float? MaxStintMinutes = null,
    int? PitWindowOpenLap = null,
    int? PitWindowCloseLap = null,
    bool PitsClosedUnderCaution = false,
    int? NewTyreSets = null
)
{
    /// <summary>A race length in laps set for a test run (<c>--set</c>); null when not set.</summary>
    public int? RaceLaps { get; init; }

    /// <summary>A race length in minutes set for a test run (<c>--set</c>); null when not set.</summary>
    public int? RaceMin { get; init; }

    /// <summary>The game's fuel-use multiplier for the race; 1 is normal use.</summary>
    public float FuelMultiplier { get; init; } = 1f;

    /// <summary>
    /// Every parameter at its default: no mandatory stop, refuelling allowed, no tyre change, the
    /// "Open" preset and no stint, window or tyre-set limit. It equals the first preset by value.
    /// </summary>
    public static readonly RaceRules Default = new();

    /// <summary>Driver picker: the presets that set all the fields.</summary>
    public static readonly IReadOnlyList<RaceRules> Presets =
    [
        new RaceRules(),
        new RaceRules(1, true, true, "High degradation"),
        new RaceRules(1, true, false, "Single stop offline"),
        new RaceRules(0, false, false, "No refuelling"),
        new RaceRules(MandatoryStops: 2, TyreChangeRequired: true, Preset: "Two stops"),
    ];
}
