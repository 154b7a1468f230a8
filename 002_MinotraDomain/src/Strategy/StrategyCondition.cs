namespace Minotra.Domain.Strategy;

/// <summary>
/// The track conditions the race setup offers, and the game its catalogue falls back to. The
/// neutral conditions carry the names <see cref="StrategyCalculator"/> scales fuel use by; the BoP ones
/// are the game catalogue's condition names.
/// </summary>
public static class StrategyCondition
{
    public const string DryNeutral = "Dry";
    public const string DryBop = "Dry BoP";
    public const string WetNeutral = "Wet";
    public const string WetBop = "Wet BoP";

    /// <summary>The game the setup starts on.</summary>
    public const string Game = "acc";

    /// <summary>The replay pseudo-game's id; it replays ACC sessions, so it maps to <see cref="Game"/>.</summary>
    public const string LookupKey = "replay";
}
