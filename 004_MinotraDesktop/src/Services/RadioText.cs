// Table of named radio texts and kind lists of the call speaker.
namespace Minotra.Desktop.Services;

/// <summary>
/// The call speaker's vocabulary: session phases, engine and source names for the log, the
/// markers it reads lines by, and which kinds of call it speaks and how.
/// </summary>
public static class RadioText
{
    public const string Practice = SessionPhases.Practice;
    public const string Qualifying = SessionPhases.Qualifying;
    public const string Race = SessionPhases.Race;
    public const string UnknownPhase = "session";
    public const string NoSituation = ", nothing else to note.";
    public const string BriefSeparator = ". ";
    public const string SentenceBreak = ". ";
    public const string SectionMark = "§";

    /// <summary>The engineer-lines setting under which the AI engineer writes the calls.</summary>
    public const string AiEngineerLines = VoiceKeys.LinesBalanced;
    public const string DefaultKokoroVoice = VoiceKeys.DefaultKokoroVoice;
    public const string RoleKeySeparator = ":";
    public const string MinimalChattiness = "minimal";
    public const string ChattyChattiness = "chatty";

    public const string SapiPlayed = VoiceEngines.Sapi;
    public const string KokoroPlayed = VoiceEngines.Kokoro;
    public const string PocketPlayed = VoiceEngines.Pocket;
    public const string AfterPocketNote = " (last call spoken by Pocket)";
    public const string AfterKokoroNote = " (last call fell back to Kokoro)";
    public const string AfterSapiNote = " (last call fell back to the Windows voice)";
    public const string CannedSource = "canned";
    public const string WrittenSource = "written";
    public const string FallbackSource = "fallback";
    public const string CannedAfterRepeatSource = "canned after repeat";

    /// <summary>The kind the live engine gives the spotter's calls.</summary>
    public const string SpotterKind = "spotter";
    public const string SpotterMood = "Spotter";
    public const string StrategistMood = "Strategist";
    /// <summary>The recorded clip a role speaks with; the file is the clip name plus ".wav".</summary>
    public const string SpotterClip = "spotter";
    public const string StrategistClip = "strategist";
    /// <summary>The start every spotter "clear" line shares.</summary>
    public const string ClearCall = "Clear";

    public const string BoxKind = InGameRaceRadio.EngineerBox;
    public const string BoxMarker = "Box";
    public const string BoxMarkerAlt = "box";
    public const string BoxTail = " Box this lap.";

    /// <summary>A word of a line, once lowercased.</summary>
    public const string WordPattern = @"[a-z0-9']+";

    /// <summary>Words too common to tell two lines apart.</summary>
    public static readonly string[] StopWords =
    [
        "a", "an", "and", "the", "to", "of", "in", "on", "at", "for", "is", "it", "it's", "that",
        "this", "you", "you're", "your", "we", "we're", "be", "are", "with", "just", "now", "so", "but",
    ];

    /// <summary>Written marks turned into words before a line is spoken, in this order.</summary>
    public static readonly (string From, string To)[] PhraseSubstitutions =
    [
        (" — ", ", "),
        ("—", ", "),
        (" & ", " and "),
        ("°C", " degrees"),
        ("  ", " "),
    ];

    /// <summary>Calls spoken as written, with no flavour or rewriting.</summary>
    public static readonly HashSet<string> FixedLineKinds =
    [
        SpotterKind, InGameRaceRadio.Blue, InGameRaceRadio.Danger, InGameRaceRadio.FullCourseYellow,
        InGameRaceRadio.SafetyCarIn, InGameRaceRadio.SafetyCarGreen, InGameRaceRadio.CautionEnd,
    ];

    /// <summary>Calls the AI engineer never rewrites.</summary>
    public static readonly HashSet<string> CannedOnlyKinds =
    [
        InGameLapFeed.DamagePuncture, InGameLapFeed.DamageAero, InGameLapFeed.DamageEngine,
        InGameLapFeed.DamageGearbox, InGameLapFeed.DamageGeneric, InGameLapFeed.DriveLineFailed,
        InGameLapFeed.PitMistake, InGameLapFeed.BrakeEmergency, RadioKinds.Penalty, RadioKinds.Steward,
        RadioKinds.Countdown, RadioKinds.Start,
    ];

    /// <summary>Calls whose canned line is only a draft for the writer.</summary>
    public static readonly HashSet<string> RephrasedKinds =
    [
        "lap_report", "pit_talk", "traffic", RadioKinds.TrackInfo, RadioKinds.Weather, RadioKinds.Service,
    ];

    /// <summary>Calls from race control, read plainly.</summary>
    public static readonly HashSet<string> FormalKinds =
    [
        RadioKinds.Penalty, RadioKinds.Steward, RadioKinds.Flag, RadioKinds.Unsafe, RadioKinds.Service,
        "overly_aggressive_causing_contact",
    ];

    /// <summary>Calls that may speak before the driver is out on track.</summary>
    public static readonly HashSet<string> PreDrivingKinds =
    [
        RadioKinds.TrackInfo, RadioKinds.Weather, RadioKinds.Countdown, RadioKinds.Start, RadioKinds.Service,
        "pit_talk", "say",
    ];

    /// <summary>Calls that cut off whatever is being said.</summary>
    public static readonly HashSet<string> InterruptKinds =
    [
        InGameRaceRadio.Danger, InGameLapFeed.DamagePuncture, InGameLapFeed.DriveLineFailed,
        InGameLapFeed.BrakeEmergency, InGameRaceRadio.FullCourseYellow, InGameRaceRadio.SafetyCarIn,
    ];

    /// <summary>Every kind of call the radio speaks.</summary>
    public static readonly HashSet<string> ActionableKinds =
    [
        .. FixedLineKinds, .. CannedOnlyKinds, .. RephrasedKinds, .. FormalKinds, .. PreDrivingKinds, .. InterruptKinds,
        RadioKinds.Accident, RadioKinds.Overtake, RadioKinds.Traffic, RadioKinds.Defend, RadioKinds.Attack,
        RadioKinds.Rejoin, RadioKinds.GapAhead, RadioKinds.GapBehind, RadioKinds.GapLeader, RadioKinds.Pits,
        RadioKinds.Damage,
        InGameLapFeed.DamageMinorAero, InGameLapFeed.DamageClear, InGameLapFeed.DamageClearUnderline,
        InGameLapFeed.PitNotInWindow, InGameLapFeed.PitTyreChange, InGameLapFeed.YMinus,
        InGameLapFeed.OvertakeOpportunity, InGameLapFeed.DefendPosition, InGameLapFeed.NextVsMe,
        InGameLapFeed.BehindVsMe, InGameLapFeed.GapToAheadUp, InGameLapFeed.GapToBehindDown,
        InGameLapFeed.BestSector, InGameLapFeed.SectorOwn, InGameLapFeed.FastestLapCall, InGameLapFeed.TyreBubble,
        InGameLapFeed.ReDeposit, InGameLapFeed.CarUnfolding, InGameLapFeed.SlowDownTheTurns,
        InGameLapFeed.KeepingIt2Gether, InGameLapFeed.OlderRpm,
        InGameRaceRadio.EngineerPitNow, InGameRaceRadio.EngineerPitConfirm, InGameRaceRadio.EngineerBox,
        InGameRaceRadio.EngineerPlenty, InGameRaceRadio.EngineerConserve,
        L.KindCurve, L.KindBriefing, L.KindPlanning, L.KindGuidance, L.KindRunning, L.KindLesson, L.KindSector,
        L.KindLapNotes, L.KindTyreNotes, L.KindDebrief, L.KindAdvice, L.KindSummary, L.KindEngineer, L.KindWarmupLap,
        "CornerTrap", "EnduranceOnboard", "incident", "incident_damage", "car_contact",
        VoiceLines.EventKeys.RepairOffer, VoiceLines.EventKeys.StintStopComplete,
        "coast_early", "fuel_ticket", "position_loss", "combo_break", "track_down", "block", "wrong_way",
        "safety_off", "wall_hit", "driver_off", "course_complete", "lost_no", "double_ticket", "false_ticket",
        "spun", "carry_on",
    ];
}
