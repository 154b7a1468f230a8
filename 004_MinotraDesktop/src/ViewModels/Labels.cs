// Table of named UI texts.
namespace Minotra.Desktop.ViewModels;

/// <summary>Named texts of the timing board: column headers, row tags and what each game's timing feed carries.</summary>
public static class Labels
{
    public const string Gap = "Gap";
    public const string Time = "Time";
    public const string TimingsLaps = "laps";
    public const string TimingsRemaining = " remaining";
    public const string LapOverall = "Fastest";
    public const string LapBest = "PB";
    public const string StatusInPit = "PIT";
    public const string TrackOutLap = "OUT";
    public const string ConnCapIracing = "iRacing: full field timing, gaps as race time";
    public const string ConnCapAcc = "ACC: full field timing and sectors";
    public const string ConnCapRf2 = "rFactor 2: full field timing and sectors";
    public const string ConnCapRf1 = "rFactor: lap times and positions";
    public const string ConnCapAssetto = "Assetto Corsa: positions and lap times only";
    public const string ConnCapAutomobilista2 = "Automobilista 2: lap times and positions";
}
