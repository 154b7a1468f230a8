/*
 * Holds one car's entry details (driver names, car model, team) and its live race values as public
 * mutable fields; most live numeric fields start at -1 rather than 0, so an unset value can be
 * told apart from a real zero.
 */
namespace Talredex.Telemetry.Acc;

using System.Collections.Generic;

public class CarEntry {
    // ── Static metadata ──
    public string DriverName = "";     // forename
    public string DriverSurname = "";  // surname
    public string ShortName = "";      // 3-letter code
    public string CarModel = "";
    public string TeamName = "";
    /// <summary>
    /// AllDrivers starts as an empty list, not null, so callers can add to it or enumerate it
    /// without a null check.
    /// </summary>
    public List<string> AllDrivers { get; set; } = new();
    /// <summary>
    /// EntryDriverIndex stays at -1 until it is assigned, and it is kept apart from the live
    /// DriverIndex field below.
    /// </summary>
    public int EntryDriverIndex = -1;

    // ── Live data ──
    public int CarIndex;
    public int RaceNumber;
    public int DriverIndex;
    public int CompletedLaps;
    public bool IsPlayer;
    public float SpeedKmh;
    public float CarPosX;
    public float CarPosY;
    public float SplinePosition;
    public int Gear = -1;              // -1=unknown, 0=R, 1+=gears
    public int Position = -1;          // live race position
    public string PitStatus = "";
    /// <summary>
    /// The lap times use -1f and DeltaMs uses -1 as their unset value, so a real time of zero
    /// remains distinguishable.
    /// </summary>
    public float BestLapTime = -1f;
    public float LastLapTime = -1f;
    public float CurrentLapTime = -1f;
    public int DeltaMs = -1;

    public int TrackPosition = -1;
}
