namespace Telemetry;

/// <summary>
/// Opponent pit states, as the opponent merges write <c>OpponentEntry.PitStatus</c>: every pit
/// state (lane, box, entry, exit) is written as "pitlane".
/// </summary>
public static class PitStatus
{
    public const string InLane = "pitlane";
    public const string InBox = InLane;
    public const string EnteringBox = InLane;
    public const string Rejoining = InLane;
}
