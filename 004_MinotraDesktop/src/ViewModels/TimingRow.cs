namespace Minotra.Desktop.ViewModels;

/// <summary>
/// A single row of the timing board: the rF2 vehicle scoring snapshot,
/// enriched with the pace-tail derivation that rF2 itself doesn't provide.
/// </summary>
/// <param name="HasGameTiming">True when the row's Last/Best are rF2's own
/// telemetry values; false when they're derived from pit-exit pairs (plugin)
/// or from scrutineering lap times (replay). Either way the name stays.</param>
/// <param name="LastKind">Why Last is the shown value — drives the cell's
/// badge: "personal" (your own last lap), "game" (P2P feed / best-lap), or
/// "class" (your class's last lap, since non-P2P cars don't report theirs).
/// Empty = fall through to the Last ?? Best estimate.</param>
/// <param name="BestIsSession">Best is the session's best lap (the purple-best
/// court-roll mode) rather than this car's own fastest.</param>
/// <param name="ClassColor">Hex colour for the class dot; empty when the game
/// didn't supply one.</param>
/// <param name="ClassPosition">Position among cars sharing this
/// row's ClassColor. 0 when no color present.</param>
public sealed record TimingRow(
    int Position,
    int ClassPosition,
    string Number,
    string Name,
    string Car,
    string ClassColor,
    int Laps,
    string Gap,
    string Interval,
    string Last,
    string LastKind,
    string Best,
    bool BestIsSession,
    int Stops,
    string Stint,
    string Status,
    bool IsPlayer,
    bool IsBattle,
    bool HasGameTiming,
    // Per-row mini-sector heat strip. Empty string when the active adapter
    // exposes no per-sector data (LMU/RF1, or any adapter where the source
    // doesn't carry mTimeIntoLap). Format: "s0:status;s1:status;...;s9:status"
    // with status ∈ {none, session_best, car_best, personal_best, invalid}.
    string Sectors = "");
