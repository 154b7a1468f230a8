/*
 * Holds the rule-based call's vocabulary as string constants: call-kind codes, session modes and
 * limiters, the hub's weather words, advice levels, number formats and English fragments. Each
 * fragment carries its own leading or trailing spaces, so messages are built by plain
 * concatenation, with numbers and names placed between fragments and no separators added.
 */
namespace Minotra.Domain.Strategy;

/// <summary>
/// The rule-based call's kinds, modes and weather values, and the English fragments its
/// messages are built from. Kinds equal <see cref="Brain.StrategyBrain.LegacyKind"/>'s.
/// </summary>
public static class Lit
{
    // ----- call kinds
    public const string CommandBox = "call_kind_box_now";
    /// <summary>
    /// Five of these kinds share their value with DebriefCallKind: box now, box lap, undercut,
    /// window open and push. call_kind_save and call_kind_stay_out have no debrief counterpart, and
    /// the debrief's call_kind_cover has none here.
    /// </summary>
    public const string CommandBoxNext = "call_kind_box_lap";
    public const string CommandUndercut = "call_kind_undercut";
    public const string BoxBetweenCommand = "call_kind_window_open";
    public const string FuelHolds = "call_kind_save";
    public const string BoxNext = "call_kind_stay_out";
    public const string TimeInCommand = "call_kind_push";

    // ----- session modes and limiters
    public const string ModeRace = "Racing";
    public const string ModeQualifying = "Qualifying";
    /// <summary>
    /// This limiter value sits beside Connect.LimiterPace's pace and DecisionOutcome.None's default
    /// of fuel.
    /// </summary>
    public const string LimiterQualify = "qualify";

    // ----- weather as the hub reports it, and the advice levels
    public const string RainyWeather = "Rain";
    public const string DryWeather = "Dry";
    public const string SlicksInRainKind = "slicks_in_rain";
    public const string OnWetsKind = "on_wets";
    public const string DryOnSlicksKind = "dry";
    public const string UnknownWeatherKind = "unknown";

    // ----- drying advice: the compound wanted, as TyreChoice.Wanted reads it
    public const string ToIntersAdviceMessage = "wet";
    /// <summary>
    /// Note the pairing as it stands: ToIntersAdviceMessage holds wet and ToFullWetsAdviceMessage
    /// holds inter, the same texts as Connect.CompoundWet and Connect.CompoundInter.
    /// </summary>
    public const string ToFullWetsAdviceMessage = "inter";
    public const string GridDryMessage = "dry";

    // ----- number formats
    public const string UndercutGainUnit = "0.0";
    /// <summary>
    /// These are .NET custom format strings: 0.0 writes 3 as 3.0, and 0.00 writes 2.5 as 2.50.
    /// UndercutGainUnit and DecimalUnit equal Fmt.One.
    /// </summary>
    public const string FuelPerLapUnit = "0.00";
    public const string DecimalUnit = "0.0";

    // ----- message fragments
    public const string RainOnSlicksCall = "Box now for wets, it is raining on slicks";
    public const string BoxForSlicksCall = "Box now for slicks, the track is dry";
    public const string BoxNowForFuelCall = "Box now, the ";
    public const string QualifyStopBoxSuffix = " runs out this lap";
    public const string TyreEndOfLifeCall = "Box now, the tyres are at the end of their life";
    public const string FuelCliffSuffix = " is at the cliff";
    public const string LapsLeftFuelVerb = " laps left on the ";
    public const string QualifyBalanceCall = "Qualifying, ";
    public const string PracticeQuietCall = "Practice, ";
    public const string LimiterOneLeft = "One lap left on the ";
    public const string BeforeTyreCliffSuffix = " before the cliff";
    public const string BeyondTyreCliffSuffix = " is past the cliff";
    public const string TyreCliffCommand = "Box now, ";
    public const string TyreWornOutCall = "Box now, the tyres are worn out";
    public const string CautionBoxCall = "Box under the caution, the stop is cheap";
    public const string BoxForTyreCliffCall = "Box next lap, the tyres are near the cliff";
    public const string TheRival = "the car ahead";
    /// <summary>
    /// Joined in order with lap 14, TheRival and a gain of 1.5 formatted by UndercutGainUnit, these
    /// give: Box in lap 14 to undercut the car ahead, gain 1.5s.
    /// </summary>
    public const string UndercutBoxPrefix = "Box in lap ";
    public const string UndercutRivalPrefix = " to undercut ";
    public const string UndercutGainPrefix = ", gain ";
    public const string UndercutGainSuffix = "s";
    /// <summary>
    /// With LapRangeSeparator and laps 12 and 18, this reads The window is open, laps 12 to 18.
    /// Strings.DebriefPositionPitWindowPattern matches that text and captures 12 and 18;
    /// TyreWindowPrefix ends the same way. Changing the words laps or to here breaks that match.
    /// </summary>
    public const string FuelWindowPrefix = "The window is open, laps ";
    public const string LapRangeSeparator = " to ";
    public const string TyreWindowPrefix = "Mandatory stop, laps ";
    public const string TyreWindowClosingPrefix = "Mandatory stop, the window closes on lap ";
    public const string FuelSavePrefix = "Save ";
    public const string MatchQualifyTargetPrefix = " a lap to match the target of ";
    public const string MatchQualifySuffix = " a lap";
    public const string FuelSaveTargetPrefix = " l a lap, target ";
    public const string FuelSaveSuffix = " l a lap";
    /// <summary>
    /// With 3 between them, ClearTrackPrefix and ClearTrackSuffix give Clear track for 3 laps.
    /// </summary>
    public const string ClearTrackPrefix = "Clear track for ";
    public const string ClearTrackSuffix = " laps";
    public const string FuelBoxingOpensPrefix = "The window opens on lap ";
    public const string FuelBoxingOpensSuffix = ", stay out";
    public const string FlowHoldsCall = "Stay out, the plan holds";
    public const string RainyOnSlicksMessage = "Rain on slicks, box for wets";
    public const string RainyOnWetsMessage = "Raining, the wets are right";
    public const string DryOnWetsMessage = "The track is dry, box for slicks";
    public const string DryOnSlicksMessage = "Dry, slicks are right";
    public const string WeatherUnknownMessage = "Weather not reported";
    public const string RainWindowNone = "No rain forecast";
    /// <summary>
    /// RainIn and RainStops start in lowercase, so they continue a sentence rather than open one.
    /// </summary>
    public const string RainIn = "wets in ";
    public const string RainStops = "slicks in ";
    public const string RainClearChanged = "The forecast has changed";
}
