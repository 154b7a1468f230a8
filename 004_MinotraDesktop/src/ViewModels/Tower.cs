namespace Minotra.Desktop.ViewModels;

/// <summary>One row of the timing tower, pre-formatted for display.</summary>
public sealed record TowerRow(
    int Position,
    string Number,
    string Name,
    string ClassColor,
    string Gap,
    string Interval,
    string Last,
    string Best,
    int Laps,
    string Pit,
    string NextPit,
    bool IsPlayer,
    bool IsBattle);

/// <summary>One line of the announcer's message history.</summary>
public sealed record TrafficRow(string Text, string When, string Color);
