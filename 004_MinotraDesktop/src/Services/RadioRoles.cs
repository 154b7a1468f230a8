namespace Minotra.Desktop.Services;

/// <summary>
/// Who is allowed to speak in each phase, and who the user listens to.
///
/// Untried phases keep the old behaviour: engineer only.
/// </summary>
public static class RadioRoles
{
    /// <summary>The session phases a set of roles is chosen for, as the speaker names them.</summary>
    public const string Practice = RadioText.Practice;
    public const string Qualifying = RadioText.Qualifying;
    public const string Race = RadioText.Race;

    /// <summary>
    /// Only "alarm" gets two roles; any other phase, including an empty one, gets the engineer
    /// alone.
    /// </summary>
    public static RadioRole DefaultFor(string phase) => phase switch
    {
        "alarm" => RadioRole.Engineer | RadioRole.Coach,
        _ => RadioRole.Engineer,
    };

    /// <summary>
    /// This matches single roles only, so None or a combination of roles gives an empty name.
    /// </summary>
    public static string Name(RadioRole r) => r switch
    {
        RadioRole.Engineer => Strings.RoleEngineer,
        RadioRole.Coach => Strings.RoleCoach,
        RadioRole.Strategist => Strings.RoleStrategist,
        RadioRole.Spotter => Strings.RoleSpotter,
        _ => "",
    };

    /// <summary>All four, in the order they are offered and checked.</summary>
    public static readonly RadioRole[] All =
    {
        RadioRole.Engineer, RadioRole.Coach, RadioRole.Strategist, RadioRole.Spotter,
    };

    /// <summary>
    /// These are short aliases with the same values as the enum members, used to keep the rows in
    /// SpeakersFor short.
    /// </summary>
    private static readonly RadioRole Eng = RadioRole.Engineer;
    private static readonly RadioRole Coach = RadioRole.Coach;
    private static readonly RadioRole Strat = RadioRole.Strategist;
    private static readonly RadioRole Spot = RadioRole.Spotter;

    /// <summary>
    /// Who a given kind of line is said by, in order of preference.
    ///
    /// One kind can name several <i>candidates</i>: each has its own TTS voice, but
    /// the listener only tunes some of them (<see cref="Speaker"/>).
    /// </summary>
    public static RadioRole[] SpeakersFor(string kind) => kind switch
    {
        "coast_early" => new[] { RadioRole.Engineer, RadioRole.Strategist },
        "fuel_ticket" => new[] { RadioRole.Engineer, RadioRole.Strategist },
        // `position_loss` and `combo_break` are shared rows on a race lap: the fact is
        // the lap record's, the call that follows it is the strategist's.
        "position_loss" or "combo_break" => new[] { Strat, Eng },
        // A slot is not a disaster and must never be read like one: "click it back
        // please" is the whole advice. The strategist is the right voice because the
        // call is about the race, not the car.
        "track_down" => new[] { Strat, Eng },

        "block" => new[] { RadioRole.Engineer, RadioRole.Coach },
        "wrong_way" => new[] { RadioRole.Engineer, RadioRole.Strategist },
        // A crash is two decisions: what happened to the car, and what to do about
        // it. The spotter is the one who counted them; everyone hears the same
        // restart call.
        "safety_off" or "wall_hit" or "driver_off" => new[] { Spot, Eng },

        "course_complete" => new[] { RadioRole.Engineer, Coach, Strat },
        "lost_no" => new[] { Spot, Strat, RadioRole.Engineer },

        _ => new[] { Eng },
    };

    /// <summary>
    /// Episodes that describe the car rather than the grid.
    /// </summary>
    public static bool IsSafety(string kind) => kind is
        "wall_hit" or "driver_off" or "double_ticket" or "false_ticket" or "spun" or "carry_on";

    /// <summary>
    /// Who IS speaking this kind, given who the listener is listening to.
    ///
    /// Null when they are not listening to any of those voices: a line with nothing
    /// in the tuned booth is dropped, and every other listener's advice stays exactly
    /// where it was.
    /// </summary>
    public static RadioRole? Speaker(string kind, RadioRole on)
    {
        // The first tuned candidate in preference order wins. For example, "track_down" with
        // Engineer|Strategist tuned gives Strategist.
        foreach (var r in SpeakersFor(kind))
            if (on.HasFlag(r)) return r;

        // Safety the listener did not tune for still gets spoken: silence after a crash
        // they are looking at would be the worst of all outcomes.
        if (!IsSafety(kind)) return null;
        // Safety lines fall back to All order. For example, "spun" with Coach|Spotter tuned gives
        // Coach.
        foreach (var r in All) if (on.HasFlag(r)) return r;
        // Reached only when nothing is tuned, so a safety line always has a speaker.
        return RadioRole.Engineer;
    }

    /// <summary>A short label for the status line.</summary>
    public static string Brief(RadioRole r) => r switch
    {
        RadioRole.Coach => Strings.RoleCoachBrief,
        RadioRole.Strategist => Strings.RoleStrategistBrief,
        RadioRole.Spotter => Strings.RoleSpotterBrief,
        _ => "",
    };

    /// <summary>
    /// Read back `FormData.Many` output. A missing value falls back to the phase
    /// default; unknown entries are skipped.
    /// </summary>
    public static RadioRole Parse(string? value, string? phase)
    {
        var r = RadioRole.None;
        // Entries are trimmed, blanks are skipped and case is ignored. The All check drops
        // anything that is not exactly one of the four roles, such as None or a combined value.
        // For example, "coach, Spotter,x" gives Coach|Spotter.
        foreach (var part in (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Enum.TryParse(part, true, out RadioRole v) && All.Contains(v)) r |= v;
        // Only null means "unset". An empty string or all-unknown entries give None, which means
        // listening to no one, so only safety lines are spoken.
        return value is null ? DefaultFor(phase ?? "") : r;
    }

    /// <summary>
    /// Roles come out in All order, not in the order they were chosen. None gives an empty string.
    /// </summary>
    public static string Format(RadioRole on) =>
        string.Join(Strings.ListSeparator, All.Where(r => on.HasFlag(r)));
}
