/*
 * Maps ACC's graphics page field by field for the interop marshaller. The marshaller works out
 * every offset from the declaration order, the pack of 4 and the Unicode char set; no offsets are
 * written out. Adding, removing or retyping a field moves every field after it.
 */
namespace Talredex.Telemetry.SharedMemory.Structs;

using System.Runtime.InteropServices;

/// <summary>
/// ACC's graphics page (1588 bytes, pack 4, UTF-16 strings), every public field in its public
/// order, so the page marshals both ways. Times are milliseconds unless noted.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct AccGraphics {
    public int PacketId;
    public int Status;                   // 0 off, 1 replay, 2 live, 3 pause
    public int Session;                  // -1 unknown, 0 practice, 1 qualify, 2 race, ...
    /// <summary>
    /// With the Unicode char set, each ByValTStr of 15 reserves 15 UTF-16 units (30 bytes) and
    /// holds at most 14 characters before the terminating NUL. The four strings fill bytes 12 to
    /// 131, so CompletedLaps starts at 132.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string CurrentTimeString;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string LastTimeString;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string BestTimeString;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string SplitString;
    public int CompletedLaps;
    public int Position;
    public int CurrentTime;
    public int LastTime;
    public int BestTime;
    public float SessionTimeLeft;
    public float DistanceTraveled;
    public int IsInPit;
    public int CurrentSectorIndex;
    public int LastSectorTime;
    public int NumberOfLaps;
    /// <summary>
    /// 33 UTF-16 units are 66 bytes, running from 176 to 242. Pack 4 then adds two bytes of
    /// padding, so ReplayTimeMultiplier starts at 244.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TyreCompound;
    public float ReplayTimeMultiplier;
    public float NormalizedCarPosition;
    public int ActiveCars;
    /// <summary>
    /// These are inline arrays of 60 entries each, so the page's size is the same however many cars
    /// are on track.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public AccCoordinates[] CarCoordinates;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public int[] CarIDs;
    public int PlayerCarID;
    public float PenaltyTime;
    /// <summary>
    /// ACC numbers its flags differently from EVO, where 1 is white and 4 is blue (see
    /// SharedMemoryReader.MapFlag). This value cannot go through that mapping as it is.
    /// </summary>
    public int Flag;                     // 0 none, 1 blue, 2 yellow, 3 black, 4 white, 5 chequered, 6 penalty, 7 green, 8 orange
    public int Penalty;
    public int IdealLineOn;
    public int IsInPitLane;
    public float SurfaceGrip;
    public int MandatoryPitDone;
    public float WindSpeed;              // m/s
    public float WindDirection;          // rad
    public int IsSetupMenuVisible;
    public int MainDisplayIndex;
    public int SecondaryDisplayIndex;
    public int TC;
    public int TCCut;
    public int EngineMap;
    public int ABS;
    public float FuelXLap;               // litres per lap
    public int RainLights;
    public int FlashingLights;
    public int LightsStage;
    public float ExhaustTemperature;
    public int WiperLV;
    public int DriverStintTotalTimeLeft;
    public int DriverStintTimeLeft;
    public int RainTyres;
    public int SessionIndex;
    public float UsedFuel;               // litres since the last refuel
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string DeltaLapTime;
    public int IDeltaLapTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string EstimatedLapTime;
    public int IEstimatedLapTime;
    public int IsDeltaPositive;
    public int ISplit;
    public int IsValidLap;
    public float FuelEstimatedLaps;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TrackStatus;
    public int MissingMandatoryPits;
    public float Clock;                  // seconds of the day
    public int DirectionLightsLeft;
    public int DirectionLightsRight;
    public int GlobalYellow;
    public int GlobalYellow1;
    public int GlobalYellow2;
    public int GlobalYellow3;
    public int GlobalWhite;
    public int GlobalGreen;
    public int GlobalChequered;
    public int GlobalRed;
    public int MfdTyreSet;
    public float MfdFuelToAdd;
    public float MfdTyrePressureLF;
    public float MfdTyrePressureRF;
    public float MfdTyrePressureLR;
    public float MfdTyrePressureRR;
    public int TrackGripStatus;
    public int RainIntensity;            // 0 none ... 5 thunderstorm
    public int RainIntensityIn10min;
    public int RainIntensityIn30min;
    public int CurrentTyreSet;
    public int StrategyTyreSet;
    public int GapAhead;
    public int GapBehind;
}
