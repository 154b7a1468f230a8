namespace Minotra.Desktop.ViewModels;

/// <summary>
/// A single row in the spotter's leaderboard.
/// </summary>
public sealed record SpotterRow(
    int Position,
    string Name,
    string Gap,
    int LapsDown,
    string Dist,
    string Pit,
    bool IsLeader,
    bool IsPlayer,
    bool HasGameTiming);

/// <summary>One entry in the rolling alert panel.</summary>
public sealed record AlertItem(string Time, string Text);
