/*
 * Gives every coach line a mood-dependent voice and strips swear words from finished phrases. A
 * mood string is first matched case-insensitively against Moods by Normalize, and Effective turns
 * Pissed into Sweary unless Profanity is on. Flavour maps the kind of a live line to a flavour
 * kind, and Wrap adds that mood's lead or tail to the line. Tails come from Pick, which steps one
 * shared counter, and from Chance. CleanLanguage is a separate final pass over the finished text.
 * The Profanity flag and the Pick counter are static, so every caller shares them.
 */
using System.Text.RegularExpressions;

namespace Minotra.Desktop.Services;

/// <summary>Mood-aware voice for every coach line. Live coaching gets SHORT
/// flavour (speed, never a lecture); silence stays silent.</summary>
public static class CoachStyle
{
    /// <summary>
    /// One rotation counter shared by every Pick call and advanced with Interlocked.Increment, so
    /// concurrent calls each get their own value. Because all lists share it, consecutive picks
    /// from the same list are not guaranteed to step through it in order.
    /// </summary>
    private static int idx;

    /// <summary>Opt-in, default OFF. When on, the Pissed mood is kept and the
    /// Sweary/Mad lines sometimes pick their profane options.</summary>
    public static bool Profanity { get; set; }

    /// <summary>
    /// Normalize returns the entry from this array, so callers get this exact casing back whatever
    /// casing they passed in.
    /// </summary>
    public static readonly string[] Moods = ["Normal", "Bored", "Sweary", "Angry", "Mad", "Pissed"];

    /// <summary>
    /// The AI engineer's names for the moods (<see cref="EngineerWriter"/>), each the mood of
    /// <see cref="Moods"/> it speaks for, so the writer's switches match what Effective returns.
    /// </summary>
    public const string Normal = "Normal";
    /// <summary>
    /// Each constant equals a Moods entry, so a writer switching on Zen matches Effective("bored"),
    /// which returns "Bored".
    /// </summary>
    public const string Zen = "Bored";
    public const string Roast = "Sweary";
    public const string Savage = "Angry";
    public const string Hype = "Mad";
    /// <summary>
    /// Effective only returns "Pissed" while Profanity is on, so a switch arm on Unhinged is
    /// reachable only in that case.
    /// </summary>
    public const string Unhinged = "Pissed";

    /// <summary>How each mood comments on the lap's overall pace.</summary>
    public const string NormalGuidance = "Say plainly whether the lap was good, and what to keep or fix.";
    public const string ZenGuidance = "Take the lap calmly, whatever it was; put it in perspective and move on.";
    public const string RoastGuidance = "Tease the lap with one witty jab, then say what to fix.";
    public const string SavageGuidance = "Be blunt about the lap: no praise it has not earned, no padding.";
    public const string HypeGuidance = "Get excited about anything good in the lap and fire the driver up for the next one.";
    public const string UnhingedGuidance = "React to the lap over the top, with wild exaggeration, but keep the facts exact.";

    /// <summary>The voice direction of each mood: its first line is the short form for rewording.</summary>
    public const string NormalTone = "Tone: calm, clear and professional.\nThink of a steady engineer on a busy race weekend.";
    /// <summary>
    /// Text before the \n is the short form; text after it expands on that voice.
    /// </summary>
    public const string ZenTone = "Tone: unhurried and at peace, a few quiet words.\nNothing rattles you, and nothing needs to be proven.";
    public const string RoastTone = "Tone: dry, witty and cheeky, one zinger at most.\nThe joke never hides the call.";
    public const string SavageTone = "Tone: terse and hard-edged, no jokes.\nSay what is really going on, straight.";
    public const string HypeTone = "Tone: loud, fast and buzzing with energy.\nEvery bit of good news is the best thing that ever happened.";
    public const string UnhingedTone = "Tone: losing it on the radio, big and over the top.\nHyperbole and mischief, never to be taken literally.";

    /// <summary>
    /// Resolves the mood a line is actually spoken in. With Profanity off, "PISSED" normalises to
    /// "Pissed" and comes back as "Sweary"; an unknown name such as "foo" comes back as "Normal".
    /// </summary>
    public static string Effective(string mood)
    {
        var m = Normalize(mood);
        return m is "Pissed" && !Profanity ? "Sweary" : m;
    }

    /// <summary>Swear words never reach live speech — a context-aware
    /// replacement slots into the sentence instead.</summary>
    private static readonly (Regex Re, string Fill)[] Profane =
    [
        (new(@"\b(fuck(ing|ed|er|s)?|shit(ty)?|knobhead|wanker|prick|prat|arse(hole)?|pissed|cock)\b",
             RegexOptions.IgnoreCase), ""),
        (new(@"\bcuntiest\b", RegexOptions.IgnoreCase), "worst"),
        (new(@"\bcunts?\b",   RegexOptions.IgnoreCase), "bloke"),
        (new(@"\bcocked\b",   RegexOptions.IgnoreCase), "early"),
        (new(@"\bbastard(s)?\b", RegexOptions.IgnoreCase), "slow"),
        (new(@"\bjesus\b",    RegexOptions.IgnoreCase), "yeah"),
        (new(L.SwearPatternOath, RegexOptions.IgnoreCase), "yeah"),
        (new(@"\bhell\b",     RegexOptions.IgnoreCase), "bad"),
        (new(L.SwearPatternSoft, RegexOptions.IgnoreCase), L.SwearFillSoft),
        (new(@"\bcocking\b",  RegexOptions.IgnoreCase), ""),
        (new(@"£k|#!\*",      RegexOptions.IgnoreCase), "£££"),
    ];

    /// <summary>Last-resort filter over the finished phrase.</summary>
    public static string CleanLanguage(string text)
    {
        // Null and empty input are returned as they are, so a null passes straight through.
        if (string.IsNullOrEmpty(text)) return text;
        var s = text;
        // Patterns run in array order, each over the previous result. A match starting with an
        // uppercase letter gets a capitalised fill, so "Bastard" becomes "Slow" and "bastard"
        // becomes "slow". An empty fill simply deletes the word, and the capital test is skipped
        // for it.
        foreach (var (re, fill) in Profane)
            s = re.Replace(s, m => fill.Length > 0 && char.IsUpper(
                m.Value.TrimStart(' ', ',')[0]) ? char.ToUpperInvariant(fill[0]) + fill[1..] : fill);
        // Deleting a word mid-sentence leaves two spaces, such as "that  car", and this collapses
        // them to one.
        s = Regex.Replace(s, @"[ ]{2,}", " ");
        // A deleted word just before a mark leaves "go !", which becomes "go!".
        s = Regex.Replace(s, @"[ ]+([,.?!;:])", "$1");
        s = Regex.Replace(s, @"^[,;:\s]+", ""); // a stripped leading word strands the marks/space after it
        // Trim removes any space left where a first or last word was deleted.
        return s.Trim();
    }

    /// <summary>Live-coaching flavour for a kind of line. Empty for kinds
    /// without one. <paramref name="afterModel"/> picks the follow-up variant
    /// of the corner-trap cue.</summary>
    public static string Flavour(string mood, string kind, string line, bool afterModel = false)
    {
        if (line.Length == 0) return line; // silence stays silent
        // Maps the kind of a live line to a flavour kind. Corner and CornerTrap lines get the
        // trap-turn flavour only on the follow-up call with afterModel set. Any kind not listed
        // gets L.NoFlavour.
        var core = kind switch
        {
            L.KindCurve or "CornerTrap" => afterModel ? L.FlavTrapTurn : L.NoFlavour,
            L.KindBriefing or L.KindPlanning or L.KindGuidance => L.FlavOwnCall,
            L.KindRunning or L.KindLesson => L.RunBenchmark,
            L.KindSector or L.KindLapNotes or L.KindTyreNotes or L.KindDebrief or L.KindAdvice
                or "Damage" or "EnduranceOnboard" or L.KindSummary or L.KindEngineer or L.KindWarmupLap
                => L.FlavKeeper,
            _ => L.NoFlavour,
        };
        // An empty flavour kind means the line is returned untouched.
        if (core.Length == 0) return line;
        // Wrap takes (mood, flavour kind, text), so core goes in as the kind and line as the text.
        // Normalize falls back to Normal for any mood not in Moods, including null. TrimEnd drops
        // the trailing space that core + " " leaves when the picked tail is empty.
        return Wrap(mood ?? L.NoFlavour, core, line).TrimEnd();
    }

    /// <summary>
    /// Case-insensitive lookup: "mad" gives "Mad", and null, "" or any unknown name gives "Normal".
    /// </summary>
    public static string Normalize(string mood) =>
        Moods.FirstOrDefault(m => string.Equals(m, mood, StringComparison.OrdinalIgnoreCase)) ?? "Normal";

    /// <summary>Wraps <paramref name="core"/> in the mood's line for the given
    /// flavour kind; moods and kinds without one return it unchanged.</summary>
    public static string Wrap(string mood, string kind, string core)
    {
        // Only Pissed, Sweary, Mad and Normal have lines. Bored and Angry fall through to the last
        // arm and return core unchanged. In Sweary and Mad, the profane run and fast options are
        // used only when Profanity is on and Chance passes, at 40% and 30% respectively. Normal's
        // fast line calls Pick twice, once for a lead and once for a tail, so it advances the
        // counter by two.
        return Effective(mood) switch
        {
            "Pissed" => kind switch
            {
                L.FlavFast => core + " " + Pick(L.PissedFast1, L.PissedFast2, L.PissedFast3),
                L.FlavStint => core + " " + Pick(L.PissedStint1, L.PissedStint2, L.PissedStint3),
                L.FlavPlan => core + " " + Pick(L.PissedPlan1, L.PissedPlan2),
                L.FlavInfo => core + L.PissedInfoTail,
                L.FlavReview => core + " " + Pick(L.PissedReview1, L.PissedReview2),
                L.FlavLate => core + " " + Pick(L.PissedLate1, L.PissedLate2),
                L.FlavOwnCall => core + " " + Pick(L.PissedOwnCall1, L.PissedOwnCall2),
                L.RunBenchmark => core + " " + Pick(L.PissedRun1, L.PissedRun2, L.PissedRun3),
                L.FlavKeeper => core + " " + Pick(L.PissedKeeper1, L.PissedKeeper2, L.NoFlavour),
                L.FlavTrapTurn => core + " " + Pick(L.PissedTrap1, L.PissedTrap2),
                _ => core,
            },
            "Sweary" => kind switch
            {
                L.RunBenchmark => Profanity && Chance(0.4)
                    ? core + " " + Pick(L.SwearyRunProfane1, L.SwearyRunProfane2)
                    : core + " " + Pick(L.SwearyRun1, L.SwearyRun2),
                L.FlavFast => Profanity && Chance(0.3)
                    ? core + " " + Pick(L.PissedFast3, L.SwearyFastProfane)
                    : core + " " + Pick(L.SwearyFast1, L.SwearyFast2, L.SwearyFast3),
                L.FlavPlan => core + " " + Pick(L.SwearyPlan1, L.SwearyPlan2),
                L.FlavLate => core + L.SwearyLateTail,
                L.FlavInfo => core + L.SwearyInfoTail,
                L.FlavTrapTurn => core + " " + Pick(L.SwearyFast1, L.SwearyTrap1, L.SwearyTrap2),
                L.FlavStint => core + " " + Pick(L.SwearyStint1, L.SwearyStint2),
                L.FlavReview => core + L.SwearyReviewTail,
                L.FlavOwnCall => core + " " + Pick(L.SwearyOwnCall1, L.SwearyOwnCall2),
                L.FlavKeeper => core + " " + Pick(L.SwearyKeeper1, L.SwearyKeeper2, L.NoFlavour),
                _ => core,
            },
            "Mad" => kind switch
            {
                L.RunBenchmark => Profanity && Chance(0.4)
                    ? core + " " + Pick(L.MadRunProfane1, L.MadRunProfane2)
                    : core + " " + Pick(L.MadRun1, L.MadRun2),
                L.FlavFast => Profanity && Chance(0.3)
                    ? core + " " + Pick(L.MadFastProfane1, L.MadFastProfane2)
                    : core + " " + Pick(L.MadFast1, L.MadFast2, L.MadFast3),
                L.FlavPlan => core + " " + Pick(L.MadPlan1, L.MadPlan2),
                L.FlavLate => core + L.MadLateTail,
                L.FlavInfo => core + L.MadInfoTail,
                L.FlavTrapTurn => core + " " + Pick(L.MadTrap1, L.MadTrap2, L.MadTrap3),
                L.FlavStint => core + " " + Pick(L.MadStint1, L.MadStint2),
                L.FlavReview => core + " " + Pick(L.MadReview1, L.MadReview2),
                L.FlavOwnCall => core + " " + Pick(L.MadOwnCall1, L.MadOwnCall2, L.MadOwnCall3),
                L.FlavKeeper => core + " " + Pick(L.MadKeeper1, L.MadKeeper2, L.NoFlavour),
                _ => core,
            },
            "Normal" => kind switch
            {
                L.FlavFast => Pick(L.NormalFastLead1, L.NormalFastLead2, L.NoFlavour) + core + " "
                    + Pick(L.NormalFast1, L.NormalFast2, L.NormalFast3),
                L.RunBenchmark => core + " " + Pick(L.NormalRun1, L.NormalRun2),
                L.FlavPlan => core + " " + Pick(L.NormalPlan1, L.NormalPlan2, L.NormalPlan3),
                L.FlavLate => core + L.NormalLateTail,
                L.FlavInfo => core + L.NormalInfoTail,
                L.FlavTrapTurn => core + " " + Pick(L.NormalFast1, L.NormalFast2, L.NormalTrap),
                L.FlavStint => core + " " + Pick(L.NormalStint1, L.NormalStint2, L.NormalStint3),
                L.FlavReview => core + " " + Pick(L.NormalReview1, L.NormalReview2, L.NormalReview3),
                L.FlavOwnCall => core + " " + Pick(L.NormalOwnCall1, L.NormalOwnCall2, L.NormalOwnCall3),
                L.FlavKeeper => core + " " + Pick(L.NormalKeeper1, L.NormalKeeper2, L.NoFlavour),
                _ => core,
            },
            _ => core,
        };
    }

    // ---- locked vocabularies (no adjective soup) ---------------------

    private static bool Chance(double p) => Random.Shared.NextDouble() < p;

    /// <summary>
    /// Increments the shared counter and takes it modulo the option count. For example, if idx is
    /// 4, it becomes 5, and 5 % 3 = 2 picks the third option.
    /// </summary>
    private static string Pick(params string[] options)
        => options[Interlocked.Increment(ref idx) % options.Length];
}
