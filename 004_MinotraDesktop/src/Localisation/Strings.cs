// Table of named UI texts.
namespace Minotra.Desktop.Localisation;

/// <summary>Named UI texts of the desktop: chart titles and axes, radio role names and their explanations.</summary>
public static class Strings
{
    public const string Prefix = "Minotra";
    public const string Lap = "Lap";
    public const string Litres = "Litres";
    public const string Leader = "Leader";
    public const string LeaderPaceGap = "Gap to leader pace (s)";
    public const string Life = "Tyre life (%)";
    public const string EngineerLap = "Lap";
    public const string StopsInLaps = "Stop lap";
    public const string GainVsRival = "Gain vs rival (s)";
    public const string ConfigureDataPoints = "Complete a few laps to fill this chart";
    /// <summary>Hex colours for a gain and a loss in the undercut chart.</summary>
    public const string OutcomeSafe = "#3FB950";
    public const string OutcomeRisk = "#F85149";
    public const string ListSeparator = ", ";
    /// <summary>The word a backtick stands for before a spoken number: "pit in `2" becomes "pit in lap two".</summary>
    public const string SpNumberFormat = "lap ";

    public const string RoleEngineer = "Engineer";
    public const string RoleCoach = "Coach";
    public const string RoleStrategist = "Strategist";
    public const string RoleSpotter = "Spotter";
    public const string RoleCoachBrief = "Coach: lines, braking and technique";
    public const string RoleStrategistBrief = "Strategist: stops, fuel and tyres";
    public const string RoleSpotterBrief = "Spotter: the cars around you";
    public const string Staff_MainVoiceWhy = "Use the main radio voice";
    public const string CoachRole_EngineerWhy = "Car, fuel, tyres and the race state.";
    public const string CoachRole_CoachWhy = "Corners, braking points and driving tips.";
    public const string CoachRole_StrategistWhy = "Pit windows, undercuts and the plan.";
    public const string CoachRole_SpotterWhy = "Cars alongside and traffic around you.";

    public const string Live_TitleSpeed = "Speed (km/h)";
    public const string Live_TitleSpeedMph = "Speed (mph)";
    public const string Live_TitleTemp = "Tyre temperature (";
    public const string Live_TitleBrake = "Brake temperature (";
    public const string Live_TitleTyre = ")";
    public const string Live_TitlePressure = "Tyre pressure";
    public const string Live_TitleFuel = "Fuel (L)";
    public const string Live_TitleInputs = "Inputs";
    public const string Live_TitleLapTimes = "Lap times";
    public const string Live_TyreLf = "LF";
    public const string Live_TyreRf = "RF";
    public const string Live_TyreLr = "LR";
    public const string Live_TyreRr = "RR";
    public const string Live_Gas = "Throttle";
    public const string Live_Brake = "Brake";
    public const string Live_Rpm = "RPM";
    public const string Live_XSeconds = "Seconds";
    /// <summary>The pop-out window's id, under which its place on screen is saved.</summary>
    public const string Live_WidgetTitle = "LiveGraphs";
    /// <summary>The pop-out window's title.</summary>
    public const string Live_WidgetName = "Live Graphs";

    /// <summary>Call-log texts.</summary>
    public static class Log
    {
        public const string BrainOptionNew = "Brain: new plan";

        /// <summary>The log line for a replan the driver accepted.</summary>
        public static string BrainNewStops(int stops) => $"Replan accepted: {stops} stop{(stops == 1 ? "" : "s")} to go";
    }

    /// <summary>Texts the strategy brain's calls are read by.</summary>
    public static class Brain
    {
        /// <summary>Opens the reason of a replan call; the stop count follows it, as in "replan_2".</summary>
        public const string ReplanMarker = "replan_";
    }

    /// <summary>Standing call texts.</summary>
    public static class Callout
    {
        public const string AllGood = "All good";
    }
}
