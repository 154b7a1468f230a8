// Table of named UI texts.
namespace Minotra.Desktop.ViewModels;

/// <summary>
/// The driver monitor's rows: the bound property each tracked value raises, then the texts its
/// rows are built from.
/// </summary>
public static class PageRows
{
    /// <summary>
    /// Each value from here to WeatherColor equals its constant's name, because it is passed as a
    /// property name in a change notification. WPF matches those names exactly, case included. If a
    /// bound property is renamed and its text here is not, the row stops updating.
    /// </summary>
    public const string SessionType = "SessionType";
    public const string TrackName = "TrackName";
    public const string TrackConfig = "TrackConfig";
    public const string Condition = "Condition";
    public const string Weather = "Weather";
    public const string AirTemp = "AirTemp";
    public const string RoadTemp = "RoadTemp";
    public const string Position = "Position";
    public const string TotalDrivers = "TotalDrivers";
    public const string CompletedLaps = "CompletedLaps";
    public const string TotalLaps = "TotalLaps";
    public const string LastLapTimeMs = "LastLapTimeMs";
    public const string BestLapTimeMs = "BestLapTimeMs";
    public const string CurrentLapTimeMs = "CurrentLapTimeMs";
    public const string SessionTimeLeft = "SessionTimeLeft";
    public const string GapAhead = "GapAhead";
    public const string GapBehind = "GapBehind";
    public const string SpeedKmh = "SpeedKmh";
    public const string Gear = "Gear";
    public const string Fuel = "Fuel";
    public const string FuelEstimatedLaps = "FuelEstimatedLaps";
    public const string FuelPerLap = "FuelPerLap";
    /// <summary>
    /// The tyre rows run FL, FR, RL, RR for each of pressure, brake temperature, wear and wheel
    /// temperature. That makes sixteen names, and the four groups keep one order.
    /// </summary>
    public const string PressureFL = "PressureFL";
    public const string PressureFR = "PressureFR";
    public const string PressureRL = "PressureRL";
    public const string PressureRR = "PressureRR";
    public const string BrakeTempFL = "BrakeTempFL";
    public const string BrakeTempFR = "BrakeTempFR";
    public const string BrakeTempRL = "BrakeTempRL";
    public const string BrakeTempRR = "BrakeTempRR";
    public const string WearFL = "WearFL";
    public const string WearFR = "WearFR";
    public const string WearRL = "WearRL";
    public const string WearRR = "WearRR";
    public const string WheelTempFL = "WheelTempFL";
    public const string WheelTempFR = "WheelTempFR";
    public const string WheelTempRL = "WheelTempRL";
    public const string WheelTempRR = "WheelTempRR";
    /// <summary>
    /// These are the stint summary rows, and StintStatus holds the status line.
    /// </summary>
    public const string StintTotalLaps = "StintTotalLaps";
    public const string StintAvgLap = "StintAvgLap";
    public const string StintBestLap = "StintBestLap";
    public const string StintFuelUsed = "StintFuelUsed";
    public const string StintTyreWear = "StintTyreWear";
    public const string StintStatus = "StintStatus";
    /// <summary>
    /// These are the call rows, which pair text with colour: CallText with CallColor, and
    /// CallWeatherText with WeatherColor.
    /// </summary>
    public const string CallText = "CallText";
    public const string CallColor = "CallColor";
    public const string CallFuelText = "CallFuelText";
    public const string TrafficText = "TrafficText";
    public const string CallWeatherText = "CallWeatherText";
    public const string WeatherColor = "WeatherColor";
    /// <summary>Raised for the StrategistText property.</summary>
    public const string Strategist = "StrategistText";

    /// <summary>
    /// StintFuelUsedFormat is a .NET custom numeric format. It always shows one decimal place and
    /// adds a literal " L", so 12.36 gives "12.4 L" and 0 gives "0.0 L".
    /// </summary>
    public const string StintFuelUsedFormat = "0.0 L";
    /// <summary>
    /// These texts are shown before any stint, call or traffic data has arrived.
    /// </summary>
    public const string StintStatusUnavailable = "No stint yet";
    public const string CallDefault = "Waiting for the first call";
    public const string TrafficDefault = "No traffic";
    /// <summary>
    /// These are pieces joined onto numbers when row text is built. They carry their own spacing:
    /// FuelUnitSuffix has a leading space, while PercentSuffix has none.
    /// </summary>
    public const string FuelUnitSuffix = " L";
    public const string PercentSuffix = "%";
    public const string Colon = ":";
    public const string Dot = ".";
    public const string WeatherClear = "Clear";
    /// <summary>
    /// StintPrefix ends with a space and StintRunning begins with one, so "Stint " + 2 + "
    /// (running)" gives "Stint 2 (running)".
    /// </summary>
    public const string StintPrefix = "Stint ";
    public const string StintRunning = " (running)";
}
