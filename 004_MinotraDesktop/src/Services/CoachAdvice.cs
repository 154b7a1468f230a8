namespace Minotra.Desktop.Services;

/// <summary>
/// What the radio says, or, just as often, that it does not say. Pure: data in, a record out.
///
/// Cause is the corner's named dominant cause or a structured absent reason. The earlier
/// text-splitting heuristic is gone: a phase-scored corner carries its structured cause.
/// Speed kinds carry no cause; they describe what happened, not why.
/// </summary>
public sealed record CoachAdvice(string Kind, int Corner, string Cause, string Spoken, string Facts);
