namespace Minotra.Domain.Strategy;

/// <summary>Player response captured by the measurement harness.</summary>
public enum CallOutcome
{
    /// <summary>Informational call. Missed later is not a miss.</summary>
    Info,

    /// <summary>Player acted inside the matching resolution window.</summary>
    Followed,

    /// <summary>Player did not act inside the matching resolution window.</summary>
    Ignored,

    /// <summary>Player acted after the matching resolution window closed.</summary>
    TooLate,

    /// <summary>The stop came inside the call's window.</summary>
    Confirmed = Followed,

    /// <summary>The stop came after the call's window: the call was early.</summary>
    Early = TooLate,

    /// <summary>The stop came before the call, or never.</summary>
    Miscalled = Ignored,

    /// <summary>The debrief's word for a call borne out by the race: it paid off.</summary>
    Improved = Followed,

    /// <summary>The debrief's word for an early call: it gave up time.</summary>
    Slower = TooLate,

    /// <summary>The debrief's word for a miscalled stop: it gave up time.</summary>
    Worse = Ignored,

    /// <summary>The debrief's word for a call with no resolvable outcome.</summary>
    Unknown = Info,
}
