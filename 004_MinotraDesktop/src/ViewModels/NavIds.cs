// Table of named page ids.
namespace Minotra.Desktop.ViewModels;

/// <summary>The ids of the navigation pages; each is distinct, and the pit wall is the strategy home.</summary>
public static class NavIds
{
    public const string PitWall = "strategy-home";
    public const string Gapper = "gapper";
    public const string Fuel = "fuel";
    public const string Tyres = "tyres";
    public const string TrackMap = "track-map";
    public const string DriverMon = "driver-monitor";
    public const string Graphs = "live-graphs";
    public const string Spotter = "spotter";
    public const string Timings = "timings";
    public const string Setup = "race-setup";
    public const string Stints = "stint-plan";
    public const string StratPlanner = "strategy-planner";
    public const string Undercut = "undercut";
    public const string Simulator = "simulator";
    public const string Debrief = "debrief";
    public const string Settings = "settings";
    public const string Hub = "hub";
}
