// Table of named radio phrases: the coach's flavour lines, plus the voice clip verdicts looked up by key.
using System.Globalization;

namespace Minotra.Desktop.Services;

/// <summary>
/// The coach's vocabulary. Kinds name the lines <c>CoachStyle.Flavour</c> flavours; flavour
/// kinds name what <c>CoachStyle.Wrap</c> adds; the mood lines are whole sentences set after the
/// core line with a space (leads end in a space, tails start with one).
/// </summary>
public static class L
{
    /// <summary>No flavour: the line goes out untouched.</summary>
    public const string NoFlavour = "";

    // Kinds of coach line.
    public const string KindCurve = "Curve";
    /// <summary>
    /// Coach line kinds are PascalCase; flavour kinds below are lowercase and hyphenated. The two
    /// sets share no value.
    /// </summary>
    public const string KindBriefing = "Briefing";
    public const string KindPlanning = "Planning";
    public const string KindGuidance = "Guidance";
    public const string KindRunning = "Running";
    public const string KindLesson = "Lesson";
    public const string KindSector = "Sector";
    public const string KindLapNotes = "LapNotes";
    public const string KindTyreNotes = "TyreNotes";
    public const string KindDebrief = "Debrief";
    public const string KindAdvice = "Advice";
    public const string KindSummary = "Summary";
    public const string KindEngineer = "Engineer";
    public const string KindWarmupLap = "WarmupLap";

    // Flavour kinds.
    public const string FlavTrapTurn = "trap-turn";
    public const string FlavOwnCall = "own-call";
    /// <summary>
    /// A flavour kind like the Flav constants, despite its name.
    /// </summary>
    public const string RunBenchmark = "run";
    public const string FlavKeeper = "keeper";
    public const string FlavFast = "fast";
    public const string FlavStint = "stint";
    public const string FlavPlan = "plan";
    public const string FlavInfo = "info";
    public const string FlavReview = "review";
    public const string FlavLate = "late";

    // Words the language filter softens.
    public const string SwearPatternOath = @"\b(god|christ|crikey)\b";
    /// <summary>
    /// Lowercase with \b, so whole words only. "Bloody" at the start of PissedFast3 matches only
    /// when the regex runs case-insensitively.
    /// </summary>
    public const string SwearPatternSoft = @"\b(bloody|flaming|bleeding)\b";
    /// <summary>
    /// Replacing a match with this turns "bloody slow" into "really slow".
    /// </summary>
    public const string SwearFillSoft = "really";

    /// <summary>
    /// Whole sentences without outer spaces; the wrapper adds the space before them.
    /// </summary>
    public const string PissedFast1 = "Finally, a proper lap.";
    public const string PissedFast2 = "Took you long enough.";
    public const string PissedFast3 = "Bloody good, finally.";
    public const string PissedStint1 = "Don't cook the tyres this time.";
    public const string PissedStint2 = "Try not to bin it.";
    public const string PissedStint3 = "Let's see if you can hold it together.";
    public const string PissedPlan1 = "Stick to it for once.";
    public const string PissedPlan2 = "Don't make me say it twice.";
    /// <summary>
    /// Tails start with a space and are appended directly: "Box now." + " Got it?" gives "Box now.
    /// Got it?".
    /// </summary>
    public const string PissedInfoTail = " Got it?";
    public const string PissedReview1 = "We've been over this.";
    public const string PissedReview2 = "Same mistakes again.";
    public const string PissedLate1 = "Late, I know.";
    public const string PissedLate2 = "Should have said it sooner.";
    public const string PissedOwnCall1 = "Your call, your problem.";
    public const string PissedOwnCall2 = "Fine, do it your way.";
    public const string PissedRun1 = "Not good enough.";
    public const string PissedRun2 = "Wake up.";
    public const string PissedRun3 = "Is that all you've got?";
    public const string PissedKeeper1 = "Whatever.";
    public const string PissedKeeper2 = "Noted, unfortunately.";
    public const string PissedTrap1 = "Same corner, same mess.";
    public const string PissedTrap2 = "That corner again, seriously?";

    /// <summary>
    /// Profane lines contain words SwearPatternSoft matches, so the filter changes them. Clean
    /// lines pass unchanged.
    /// </summary>
    public const string SwearyRunProfane1 = "Push, it's bloody important.";
    public const string SwearyRunProfane2 = "That was bloody slow, push.";
    public const string SwearyRun1 = "Come on, push.";
    public const string SwearyRun2 = "Pick it up a bit.";
    public const string SwearyFastProfane = "Bloody brilliant.";
    public const string SwearyFast1 = "Now we're talking.";
    public const string SwearyFast2 = "That's more like it.";
    public const string SwearyFast3 = "Lovely stuff.";
    public const string SwearyPlan1 = "That's the plan, stick to it.";
    public const string SwearyPlan2 = "No messing about.";
    public const string SwearyLateTail = " Sorry, should have said sooner.";
    public const string SwearyInfoTail = " Just so you know.";
    public const string SwearyTrap1 = "Watch that corner.";
    public const string SwearyTrap2 = "Sort that corner out.";
    public const string SwearyStint1 = "Long way to go, keep it tidy.";
    public const string SwearyStint2 = "Look after the rubber.";
    public const string SwearyReviewTail = " Learn from it.";
    public const string SwearyOwnCall1 = "Your call, mate.";
    public const string SwearyOwnCall2 = "Up to you.";
    public const string SwearyKeeper1 = "Cheers.";
    public const string SwearyKeeper2 = "Right you are.";

    public const string MadRunProfane1 = "Flaming send it!";
    public const string MadRunProfane2 = "Bloody flat out, now!";
    public const string MadRun1 = "Send it!";
    public const string MadRun2 = "Full beans!";
    public const string MadFastProfane1 = "Bloody rapid!";
    public const string MadFastProfane2 = "Flaming quick, that!";
    public const string MadFast1 = "Mega!";
    public const string MadFast2 = "Unreal pace!";
    public const string MadFast3 = "That's flying!";
    public const string MadPlan1 = "Let's go!";
    public const string MadPlan2 = "Plan's on, go go go!";
    public const string MadLateTail = " Whoops, late one!";
    public const string MadInfoTail = " Wild!";
    public const string MadTrap1 = "That corner's biting!";
    public const string MadTrap2 = "Tame that corner!";
    public const string MadTrap3 = "Corner of doom again!";
    public const string MadStint1 = "Big stint, let's have it!";
    public const string MadStint2 = "Tyres on fire, love it!";
    public const string MadReview1 = "What a ride!";
    public const string MadReview2 = "Chaos, pure chaos!";
    public const string MadOwnCall1 = "Bold, I like it!";
    public const string MadOwnCall2 = "Your call, go wild!";
    public const string MadOwnCall3 = "Trust the gut!";
    public const string MadKeeper1 = "Boom!";
    public const string MadKeeper2 = "Yes!";

    /// <summary>
    /// Leads end in a space and go before the core line: "Nice. " + "Box now." gives "Nice. Box
    /// now.".
    /// </summary>
    public const string NormalFastLead1 = "Great lap. ";
    public const string NormalFastLead2 = "Nice. ";
    public const string NormalFast1 = "Keep it up.";
    public const string NormalFast2 = "Good job.";
    public const string NormalFast3 = "That's the pace.";
    public const string NormalRun1 = "Keep pushing.";
    public const string NormalRun2 = "Stay with it.";
    public const string NormalPlan1 = "That's the plan.";
    public const string NormalPlan2 = "We'll stick with that.";
    public const string NormalPlan3 = "Let's make it work.";
    public const string NormalLateTail = " Sorry, that one came late.";
    public const string NormalInfoTail = " Just for your info.";
    public const string NormalTrap = "Watch that corner.";
    public const string NormalStint1 = "Manage the tyres.";
    public const string NormalStint2 = "Long stint, stay consistent.";
    public const string NormalStint3 = "Look after the car.";
    public const string NormalReview1 = "Good to know for next time.";
    public const string NormalReview2 = "Something to work on.";
    public const string NormalReview3 = "We'll look at it later.";
    public const string NormalOwnCall1 = "Your call.";
    public const string NormalOwnCall2 = "Up to you.";
    public const string NormalOwnCall3 = "We'll go with that.";
    public const string NormalKeeper1 = "Copy.";
    public const string NormalKeeper2 = "Understood.";

    /// <summary>
    /// Placeholders are {0}. Tr formats with the invariant culture, so 1.5 prints "1.5" whatever
    /// the user's locale: Tr("clip.v.short", 1.5) gives "Only 1.5 s of voice. Read a little
    /// longer.". A key with {0} called without arguments makes string.Format throw FormatException.
    /// Extra arguments are ignored, and an unknown key comes back as the key itself.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["clip.empty"] = "Nothing was recorded.",
        ["clip.v.nothing"] = "No voice heard. Check the microphone.",
        ["clip.v.clips"] = "Too loud: the recording clips. Move back from the microphone.",
        ["clip.v.quiet"] = "Too quiet. Speak up or move closer to the microphone.",
        ["clip.v.short"] = "Only {0} s of voice. Read a little longer.",
        ["clip.v.long"] = "{0} s is more than needed. A shorter take will do.",
        ["clip.v.good"] = "{0} s of voice. Good take.",
        ["clip.v.ok"] = "{0} s of voice. Usable.",
    };

    /// <summary>The text under <paramref name="key"/> with the arguments in its placeholders; the key itself when it has none.</summary>
    public static string Tr(string key, params object[] args) =>
        Texts.TryGetValue(key, out var text) ? string.Format(CultureInfo.InvariantCulture, text, args) : key;
}
