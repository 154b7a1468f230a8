/*
 * Holds one immutable set of tyre and wheel readings, as float arrays plus a compound name and
 * three integers, and copies them into a FlatTelemetrySnapshot under string keys. WriteFlat passes
 * each array to PlayerSection.StoreArr with a key equal to the property name, then assigns the
 * four scalars directly through the snapshot's indexer.
 */
namespace Talredex.Telemetry.Snapshot;

/// <summary>Tyre wear, temperature, dirt, pressures, slip kinematics, and forces.</summary>
public sealed record TyreSection
{
    /// <summary>
    /// None of the array properties has an initializer, so any array left unset in the object
    /// initializer stays null and reaches StoreArr as null.
    /// </summary>
    public float[] TyreWear            { get; init; }
    public float[] TyreCoreTemperature { get; init; }
    public float[] TyreDirtyLevel      { get; init; }
    public float[] WheelsPressure      { get; init; }
    public float[] TyreTempI           { get; init; }
    public float[] TyreTempM           { get; init; }
    public float[] TyreTempO           { get; init; }
    public float[] TyreTemp            { get; init; }
    public float[] WheelSlip           { get; init; }
    public float[] WheelLoad           { get; init; }
    public float[] WheelAngularSpeed   { get; init; }
    public float[] CamberRad           { get; init; }
    public float[] SuspensionTravel    { get; init; }
    public float[] SlipRatio           { get; init; }
    public float[] SlipAngle           { get; init; }
    public float[] Mz                  { get; init; }
    public float[] Fx                  { get; init; }
    public float[] Fy                  { get; init; }

    /// <summary>
    /// Compound defaults to an empty string rather than null, so the snapshot gets a string for
    /// this key unless an initializer sets null.
    /// </summary>
    public string Compound             { get; init; } = "";
    public int    TyreSet              { get; init; }
    public int    RainTyres            { get; init; }
    public int    NumberOfTyresOut     { get; init; }

    /// <summary>
    /// Each key is a literal copy of the property name, so renaming a property leaves its snapshot
    /// key unchanged until the string is edited too.
    /// </summary>
    public void WriteFlat(FlatTelemetrySnapshot s)
    {
        PlayerSection.StoreArr(s, TyreWear,            "TyreWear");
        PlayerSection.StoreArr(s, TyreCoreTemperature, "TyreCoreTemperature");
        PlayerSection.StoreArr(s, TyreDirtyLevel,      "TyreDirtyLevel");
        PlayerSection.StoreArr(s, WheelsPressure,      "WheelsPressure");
        PlayerSection.StoreArr(s, TyreTempI,           "TyreTempI");
        PlayerSection.StoreArr(s, TyreTempM,           "TyreTempM");
        PlayerSection.StoreArr(s, TyreTempO,           "TyreTempO");
        PlayerSection.StoreArr(s, TyreTemp,            "TyreTemp");
        PlayerSection.StoreArr(s, WheelSlip,           "WheelSlip");
        PlayerSection.StoreArr(s, WheelLoad,           "WheelLoad");
        PlayerSection.StoreArr(s, WheelAngularSpeed,   "WheelAngularSpeed");
        PlayerSection.StoreArr(s, CamberRad,           "CamberRad");
        PlayerSection.StoreArr(s, SuspensionTravel,    "SuspensionTravel");
        PlayerSection.StoreArr(s, SlipRatio,           "SlipRatio");
        PlayerSection.StoreArr(s, SlipAngle,           "SlipAngle");
        PlayerSection.StoreArr(s, Mz,                  "Mz");
        PlayerSection.StoreArr(s, Fx,                  "Fx");
        PlayerSection.StoreArr(s, Fy,                  "Fy");

        // The integers are stored as given, with no range checks.
        s["Compound"]          = Compound;
        s["TyreSet"]           = TyreSet;
        s["RainTyres"]         = RainTyres;
        s["NumberOfTyresOut"]  = NumberOfTyresOut;
    }
}
