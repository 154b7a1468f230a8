// Table of named radio call kinds.
namespace Minotra.Desktop.Services;

/// <summary>The kinds of game radio message the voice rephrases or holds to races.</summary>
public static class RadioKinds
{
    public const string Penalty = "Penalty";
    public const string Flag = "Flag";
    public const string Unsafe = "Unsafe";
    public const string Steward = "Steward";
    public const string Accident = "Accident";
    public const string Overtake = "Overtake";
    public const string Traffic = "Traffic";
    public const string Defend = "Defend";
    public const string Attack = "Attack";
    public const string Rejoin = "Rejoin";
    public const string GapAhead = "GapAhead";
    public const string GapBehind = "GapBehind";
    public const string GapLeader = "GapLeader";
    public const string Pits = "Pits";
    public const string TrackInfo = "TrackInfo";
    public const string Damage = "Damage";
    public const string Service = "Service";
    public const string Countdown = "Countdown";
    public const string Start = "Start";
    public const string Weather = "Weather";
}

/// <summary>How an opponent's class stands to the player's.</summary>
public static class OpponentEvents
{
    public const string OwnClass = "own_class";
    public const string FasterClass = "faster_class";
    public const string SlowerClass = "slower_class";
}

/// <summary>The session phases the radio speaks by, as <c>EngineerWriter.PhaseOf</c> names them.</summary>
public static class SessionPhases
{
    public const string Practice = "practice";
    public const string Qualifying = "qualifying";
    public const string Race = "race";
}

/// <summary>The contact severities <c>CarConditionMonitor</c> writes, from the worst down.</summary>
public static class CarMotionChecks
{
    public const string Worst = Events.Crash;
    public const string Heavy = Events.Hit;
}
