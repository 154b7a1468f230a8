/*
 * Carries one tick's session-wide values as an immutable record and copies most of them into a
 * FlatTelemetrySnapshot under fixed "S_" column names. Callers fill it with an object initializer,
 * then call WriteFlat on the tick's snapshot. Each write goes through the snapshot's locked
 * indexer, so any column already present is overwritten.
 */
namespace Talredex.Telemetry.Snapshot;

public sealed record SessionSection
{
	public string                    SessionType              { get; init; } = "";
	public string                    SessionName              { get; init; } = "";
	public int                       SessionIndex             { get; init; }
	public float                     SessionTimeLeft          { get; init; }
	public int                       TotalLaps                { get; init; }
	public string                    TrackName                { get; init; } = "";
	public string                    TrackConfiguration       { get; init; } = "";
	public float                     TrackLengthM             { get; init; }
	public string                    Weather                  { get; init; } = "";
	public string                    Caution                  { get; init; } = "";
	public bool                      Spectating               { get; init; }
	public int[]                     YellowSectors            { get; init; } = [];
	public string                    Phase                    { get; init; } = "";
	/// <summary>
	/// Here and below, a field the initializer leaves unset is written as -1 or -1f, not 0.
	/// </summary>
	public int                       StartLights              { get; init; } = -1;
	public float                     YellowDistanceM          { get; init; } = -1f;
	public int                       RainIn10Min              { get; init; } = -1;
	public int                       RainIn30Min              { get; init; } = -1;
	public float                     DriverStintTimeLeftS     { get; init; } = -1f;
	public float                     DriverTotalTimeLeftS     { get; init; } = -1f;
	public int                       MandatoryPitsDone        { get; init; } = -1;
	public int                       MandatoryPitsMissing     { get; init; } = -1;

	/// <summary>
	/// Writes 18 columns. Caution, Spectating and YellowSectors get no column. Values are boxed as
	/// int, float or string, so a reader must unbox with the matching type.
	/// </summary>
	public void WriteFlat(FlatTelemetrySnapshot s)
	{
		s["S_SessionType"]           = SessionType;
		s["S_SessionName"]           = SessionName;
		s["S_SessionIndex"]          = SessionIndex;
		s["S_Phase"]                 = Phase;
		s["S_StartLights"]           = StartLights;
		s["S_YellowDistanceM"]       = YellowDistanceM;
		s["S_SessionTimeLeft"]       = SessionTimeLeft;
		s["S_TotalLaps"]             = TotalLaps;
		// These column names are shorter than their properties: TrackName becomes S_Track and
		// TrackConfiguration becomes S_TrackConfig.
		s["S_Track"]                 = TrackName;
		s["S_TrackConfig"]           = TrackConfiguration;
		s["S_TrackLengthM"]          = TrackLengthM;
		s["S_Weather"]               = Weather;
		s["S_RainIn10Min"]           = RainIn10Min;
		s["S_RainIn30Min"]           = RainIn30Min;
		// The column names drop the trailing S of the property names.
		s["S_DriverStintTimeLeft"]   = DriverStintTimeLeftS;
		s["S_DriverTotalTimeLeft"]   = DriverTotalTimeLeftS;
		s["S_MandatoryPitsDone"]     = MandatoryPitsDone;
		s["S_MandatoryPitsMissing"]  = MandatoryPitsMissing;
	}
}
