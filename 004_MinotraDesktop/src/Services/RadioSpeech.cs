using System.Text.RegularExpressions;

namespace Minotra.Desktop.Services;

/// <summary>
/// What being on the radio sounds like.
///
/// The wrist vocabulary is numbers on purpose: "25,6 fast" on a 72 character screen.
/// Nobody talks like that, and every voice on this computer read it out as
/// "twenty five comma six fast", which is not a sentence anyone would say.
///
/// Only speech changes. Every number a line carries is still on the wire and still
/// dimmed correctly in the log, so a cold note is as inspectable as it was.
/// </summary>
public static class RadioSpeech
{
    /// <summary>
    /// The rules run in this order, each on the previous one's output. "25,6 fast" becomes "25
    /// point 6 fast" before any unit rule runs. The lookarounds stop a longer number such as
    /// "1,234,5" from being split.
    /// </summary>
    private static readonly (Regex Pattern, string Format)[] Readings =
    {
        (new Regex(@"(?<![.,\d])(\d{1,2}),(\d+)(?![.,\d])", RegexOptions.IgnoreCase), "{0} point {1}"),   // 25,6
        (new Regex(@"P(\d{1,2})", RegexOptions.IgnoreCase), "position {0}"),
        (new Regex(@"Blo (\d)", RegexOptions.IgnoreCase), "bloc {0}"),
        (new Regex(@"S(\d)", RegexOptions.IgnoreCase), "sector {0}"),
        (new Regex(@"#(\d+)", RegexOptions.IgnoreCase), "number {0}"),
        (new Regex(@"(?<![\d.,])(\d{1,3}) s\b", RegexOptions.IgnoreCase), "{0} seconds"),
        (new Regex(@"(?<![\d.,])(\d{1,3}) m\b", RegexOptions.IgnoreCase), "{0} metres"),
        (new Regex(@"(?<![\d.,])(\d{1,3}) kg\b", RegexOptions.IgnoreCase), "{0} kilos"),
        (new Regex(@"(?<![\d.,])(\d{1,3}) km/h", RegexOptions.IgnoreCase), "{0} kilometres per hour"),
        (new Regex(@"(?<![\d.,])(\d{1,2}) deg\b", RegexOptions.IgnoreCase), "{0} degrees"),
        (new Regex(@"(?<![\d.,])(\d{1,2})%", RegexOptions.IgnoreCase), "{0} percent"),
        (new Regex(@"(?<![\d.,])(\d{2,3}) kPa\b", RegexOptions.IgnoreCase), "{0} kilopascal"),
        (new Regex(@"(?<![\d.,])(\d{2,3}) C\b(?=\s)", RegexOptions.IgnoreCase), "{0} degrees"),
        (new Regex(@"(?<![\d.,])(\d{2,3}) V\b", RegexOptions.IgnoreCase), "{0} volts"),
        (new Regex(@"(?<![\d.,])(\d) gears\b", RegexOptions.IgnoreCase), "{0} gears"),
        (new Regex(@"(?<![\d.,])(\d{1,3}) laps\b", RegexOptions.IgnoreCase), "{0} laps"),
        (new Regex(@"(?<![\d.,])(\d{1,2}) hours\b", RegexOptions.IgnoreCase), "{0} hours"),
        (new Regex(@"(?<![\d.,])(\d{1,2}) min\b", RegexOptions.IgnoreCase), "{0} minutes"),
        (new Regex(@"(?<![\d.,])(\d) left\b", RegexOptions.IgnoreCase), "{0} left"),
    };

    /// <summary>"pit in 2" is not a sentence: it needs the word the backtick hides.</summary>
    private static readonly Regex Backtick = new(@"`(\d)");
    /// <summary>
    /// Each filler already ends in its own space, so it is prepended directly, and Lower then drops
    /// the line's capital: "Box now" becomes "look, box now".
    /// </summary>
    private static readonly string[] Fillers = { "honestly ", "mate, ", "look, ", "right, " };

    /// <summary>
    /// The caller owns rng, so a seeded Random gives the same fillers every time.
    /// </summary>
    public static string Humanize(string kind, string text, bool urgent, Random rng)
    {
        // A null or blank line is returned untouched, not trimmed.
        if (string.IsNullOrWhiteSpace(text)) return text;
        var s = text.Trim();

        // Same carries the original first letter's case, so "S2" becomes "Sector 2" and "s2"
        // becomes "sector 2".
        foreach (var (re, fmt) in Readings)
            s = re.Replace(s, m => Same(m.Value, string.Format(fmt, m.Groups[1].Value, m.Groups[2].Value)));
        // Only the single digit after the backtick is turned into a word; any digits after it stay
        // as digits.
        s = Backtick.Replace(s, m => Strings.SpNumberFormat + VoiceLines.NumberWords(int.Parse(m.Groups[1].Value)));

        // A hard stop. The wire reads DNF, the wrist writes DNF, and the previous
        // radio pronounced it "dee en eff"; each abbreviation is read as its own words.
        s = Regex.Replace(s, @"(?<![A-Za-z])(DNF|DNS|DQ|CLR)(?=\s|$)", m => m.Value switch
            { "DNF" => "Did Not Finish", "DNS" => "Did Not Start", "DQ" => "Disqualified", _ => "Clear" });

        // Some lines open with a beat: an engineer thinking, a fettler carrying
        // something that might matter. Never on urgent calls, and only where the
        // line does not already open with words of its own ("Honestly, ...").
        if (!urgent && IsThinking(kind) && rng.NextDouble() < 0.35)
        {
            // A line opening with a digit or punctuation gives an empty word, and then no filler
            // is added.
            var first = Regex.Match(s, @"^[A-Za-z']+").Value.ToLowerInvariant();
            if (first.Length > 0 && !SomethingToSay.Contains(first))
                s = Fillers[rng.Next(Fillers.Length)] + Lower(s);
        }
        return s;
    }

    /// <summary>
    /// Whether a line is being mulled over rather than delivered. Only these get an
    /// opening beat: a launch says what it needs to say, with no "honestly" in front
    /// of it.
    /// </summary>
    private static bool IsThinking(string kind) => kind is
        "feel" or "feel_unclear" or "remember" or "remember_think" or "restart" or "restart_think"
        or "pace_note" or "pace_note_soft" or "unstable" or "fatigue" or "no_sector" or "sector_variance"
        or "shape_largest" or "winded" or "think" or "quietly" or "kick" or "support"
        or "plan_advice" or "plan_call" or "fuel_concern" or "fuel_ticket" or "double_ticket"
        or "failure" or "wrong_way" or "safety_off" or "overcome_ref" or "ack" or "yes";

    /// <summary>
    /// How fast a line is given.
    ///
    /// Good commentators are not metronomes: in a tense moment every call comes out a
    /// beat quicker.
    /// </summary>
    public static float Pace(string kind, string mood, bool urgent)
    {
        // Urgency or a warning/alert kind both count as tense.
        var tense = urgent
            || kind is "warning" or "alert";

        var pace = tense ? 1.075f
            : kind is "support" or "yes" ? 0.98f
            : 1.0f;

        // Tone carries only at the extremes: a chatterbox and a concentrate line are
        // both bright, a cool and a buzz are the calm ends of the same scale.
        var lean = CoachStyle.Normalize(mood) switch
        {
            MoodNames.ChatterBox or MoodNames.Concentrate => 1.010f,
            MoodNames.Cool or MoodNames.Buzz => 0.990f,
            _ => 1.0f,
        };

        // The products span from 0.98 × 0.990 = 0.9702 up to 1.075 × 1.010 = 1.08575.
        return Math.Clamp(pace * lean, 0.95f, 1.12f);
    }

    /// <summary>
    /// First letter back the way the writer had it, for the handful of words that are
    /// sentences in the middle of a line: "Safety, not performance" inside "The call
    /// is safety, not performance." is not a new sentence.
    /// </summary>
    private static string Same(string original, string replacement) =>
        char.IsUpper(original[0])
            ? char.ToUpperInvariant(replacement[0]) + replacement[1..]
            : replacement;

    /// <summary>
    /// These are compared with the lowercased first word, and the regex keeps the apostrophe in
    /// "we've" and "it's".
    /// </summary>
    private static readonly string[] SomethingToSay =
        { "it's", "another", "one", "the", "nothing", "we've", "we", "it", "just", "another" };

    private static string Lower(string s) =>
        s.Length >= 2 && char.IsUpper(s[0]) && !char.IsUpper(s[1]) && s[1] != ' '
            && !s.StartsWith("I\u2019m") && !s.StartsWith("I'm")
            ? char.ToLowerInvariant(s[0]) + s[1..]
            : s;
}

/// <summary>One car as the radio hears it: where it sits now, which way it is going.</summary>
public sealed record RemoteBlip(double RightM, double AheadM, double DistanceM, string Name, bool Closing);
