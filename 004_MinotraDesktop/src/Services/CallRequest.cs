namespace Minotra.Desktop.Services;

/// <summary>
/// One line for the <see cref="EngineerWriter"/> to word: the call's kind, the engine's facts or the
/// canned line to rephrase, the situation, the lines already spoken, the session phase, the mood,
/// and whether it must be short.
/// </summary>
public sealed record CallRequest(
    string Kind,
    string Facts,
    string Canned,
    string Situation,
    IReadOnlyList<string> Recent,
    string Phase,
    string Mood,
    bool Urgent);
