using System;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// A replay-library entry: one sim session (a practice/race/qualifying log, for one game), with
/// its span and lap count.
/// </summary>
public sealed record SessionGroup(
    string File,
    int Session,
    string Game,
    DateTime Started,
    DateTime Ended,
    int LapCount,
    string Label,
    string SessionType = "",
    string Track = "")
{
    /// <summary>"Race · Fuji Speedway" when the log names its type & track, else "Session".
    /// The separator joins the two only when there is a track, so the line never ends in a stray
    /// separator.</summary>
    public string Title =>
        (SessionType.Length > 0 ? Sentence(SessionType) : "Session") +
        (Track.Length > 0 ? $" · {Track}" : string.Empty);

    /// <summary>"3 Jul, 15:15 · Assetto Corsa · 12 laps" — the row's second line.</summary>
    public string Detail => $"{Started:d MMM, HH:mm} · {Game} · {LapCount} " +
                            (LapCount == 1 ? "lap" : "laps");

    /// <summary>The tag in its display form: first letter upper case, the rest lower case.</summary>
    private static string Sentence(string s) =>
        char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();
}
