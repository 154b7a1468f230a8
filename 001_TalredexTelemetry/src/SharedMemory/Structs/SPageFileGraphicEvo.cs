/*
 * Lays out AC EVO's graphics page and its two nested 256-byte blocks for the interop marshaller,
 * with each field's byte offset written beside it. Private byte arrays cover the stretches the
 * project does not name, so every named field keeps its offset. The EVO reader marshals the whole
 * page into this struct and then replaces Flag. The LMU and RaceRoom readers set only a few fields
 * on a new instance.
 */
#pragma warning disable CS0169 // padding fields: read by the marshaller only
namespace Talredex.Telemetry.SharedMemory.Structs;

using System.Runtime.InteropServices;

/// <summary>
/// AC EVO's graphics page (4900 bytes, pack 4); ACC and LMU pages are translated into it. Strings
/// are NUL-terminated 1-byte arrays. Only the fields the code reads are named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct SPageFileGraphicEvo {
    public int PacketId;                                                                      // 0
    public AcEvoStatus Status;                                                                // 4
    /// <summary>
    /// This array covers bytes 8 to 39. SharedMemoryReader.ParseCarPositions reads the player's id
    /// pair straight from offsets 24 and 32 inside it.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] private byte[] _carIds;            // 8
    /// <summary>
    /// Rpm is a two-byte field, and byte arrays align to 1, so _assistsToGear starts right at 42
    /// with no padding.
    /// </summary>
    public ushort Rpm;                                                                        // 40
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)] private byte[] _assistsToGear;     // 42
    public float RpmPercent;                                                                  // 72
    public float GasPercent;                                                                  // 76
    public float BrakePercent;                                                                // 80
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] private byte[] _clutch;             // 84
    public float SteeringPercent;                                                             // 92
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)] private byte[] _waterTemp;         // 96
    /// <summary>
    /// This is one signed byte at 117. Pack 4 pads bytes 118 and 119 so the float after it starts
    /// at 120.
    /// </summary>
    public sbyte AirTemperatureC;                                                             // 117
    public float OilTemperatureC;                                                             // 120
    public float OilPressureBar;                                                              // 124
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] private byte[] _engine;            // 128
    public int CurrentLapTimeMs;                                                              // 188
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] private byte[] _lapTime2;           // 192
    public float FuelLiterCurrentQuantity;                                                    // 196
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] private byte[] _fuel2;             // 200
    /// <summary>
    /// Four 256-byte tyre blocks sit back to back: 220 + 4 × 256 = 1244, which is where Npos
    /// starts.
    /// </summary>
    public SMEvoTyreState TyreLf;                                                             // 220
    public SMEvoTyreState TyreRf;                                                             // 476
    public SMEvoTyreState TyreLr;                                                             // 732
    public SMEvoTyreState TyreRr;                                                             // 988
    public float Npos;                                                                        // 1244
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 212)] private byte[] _damageAndPit;     // 1248
    public float FuelLiterPerLap;                                                             // 1460
    public float LapsPossibleWithFuel;                                                        // 1464
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 916)] private byte[] _instruments;      // 1468
    /// <summary>
    /// RaceRoom fills this with the player's completed laps.
    /// </summary>
    public int TotalLapCount;                                                                 // 2384
    /// <summary>
    /// This field is unsigned. RaceRoom clamps its int source at 0 before the cast, so a negative
    /// count cannot wrap to a huge value.
    /// </summary>
    public uint CurrentPos;                                                                   // 2388
    public uint TotalDrivers;                                                                 // 2392
    public int LastLaptimeMs;                                                                 // 2396
    public int BestLaptimeMs;                                                                 // 2400
    /// <summary>
    /// The marshaller fills this with EVO's raw number from 2404. SharedMemoryReader.ParseGraphics
    /// then overwrites it with the project's flag, so the marshalled value is not yet a valid
    /// AcEvoFlagType.
    /// </summary>
    public AcEvoFlagType Flag;                                                                // 2404
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 68)] private byte[] _globalFlag;        // 2408
    public SMEvoSessionState SessionState;                                                    // 2476
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 288)] private byte[] _timing;           // 2732
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] DriverName;          // 3020
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] DriverSurname;       // 3053
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] private byte[] _carModel;          // 3086
    /// <summary>
    /// Each of these is marshalled as a single byte. Default bool marshalling uses four bytes,
    /// which would shift every later field.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)] public bool IsInPitBox;                                     // 3119
    [MarshalAs(UnmanagedType.I1)] public bool IsInPitLane;                                    // 3120
    /// <summary>
    /// This array spans bytes 3121 to 3843. ParseCarPositions reads car coordinates from 3124
    /// inside it, the active-car count from the byte at 3852, and the id pairs from 3940. All three
    /// lie within private arrays.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 723)] private byte[] _carCoordinates;   // 3121
    public float GapAhead;                                                                    // 3844, seconds
    public float GapBehind;                                                                   // 3848, seconds
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 76)] private byte[] _activeCarsAssists; // 3852
    public float MaxFuel;                                                                     // 3928
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 968)] private byte[] _carIdsTable;      // 3932..4900
}

/// <summary>One tyre of the EVO graphics page (256 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct SMEvoTyreState {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] private byte[] _slipLock;           // 0
    public float TyrePression;                                                                // 8, psi
    public float TyreTemperatureC;                                                            // 12
    public float BrakeTemperatureC;                                                           // 16
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] _pressureAndSides;  // 20
    /// <summary>
    /// These 33 bytes start at 36 and end at 69. _rest covers 69 to 255, so each tyre stays 256
    /// bytes and the tyre offsets on the page hold.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] TyreCompoundFront;   // 36
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 187)] private byte[] _rest;             // 69..256
}

/// <summary>The session part of the EVO graphics page (256 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct SMEvoSessionState {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] private byte[] _phaseName;         // 0
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] public byte[] TimeLeft;            // 33
    /// <summary>
    /// RaceRoom writes this as its seconds left times 1000, so 90.5 s becomes 90500.
    /// </summary>
    public int TimeLeftMs;                                                                    // 48
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] _waitTime;          // 52
    public int TotalLap;                                                                      // 68
    public int CurrentLap;                                                                    // 72
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] private byte[] _lights;             // 76
    public float LapLengthKm;                                                                 // 84
    /// <summary>
    /// 88 + 168 = 256, which matches the space the page reserves from 2476 to 2732.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 168)] private byte[] _rest;             // 88..256
}
