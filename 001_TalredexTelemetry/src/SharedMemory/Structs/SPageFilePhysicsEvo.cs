/*
 * Maps the shared physics page byte for byte, so a marshalled copy of the 800-byte block puts each
 * value in a named field. With sequential layout the fields sit in declaration order. Every member
 * is a 4-byte value, an array of 4-byte floats, or a byte array whose length is a multiple of
 * four, so Pack = 4 adds no gaps and each offset is the running sum of the sizes before it. The
 * private byte arrays cover the stretches nobody reads, which is why the never-used-field warning
 * is silenced.
 */
#pragma warning disable CS0169 // padding fields: read by the marshaller only
namespace Talredex.Telemetry.SharedMemory.Structs;

using System.Runtime.InteropServices;

/// <summary>
/// The physics page shared by ACC and AC EVO (800 bytes, pack 4). Only the fields the mapper reads
/// are named; the bytes between them are kept as padding so each field sits at its public offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct SPageFilePhysicsEvo {
    public int PacketId;                 // 0
    public float Gas;                    // 4
    public float Brake;                  // 8
    public float Fuel;                   // 12, litres
    /// <summary>
    /// Subtracting one from this value gives reverse as -1, neutral as 0 and first as 1, so a raw 4
    /// is third gear.
    /// </summary>
    public int Gear;                     // 16, 0=R, 1=N, 2=1st
    public int Rpms;                     // 20
    public float SteerAngle;             // 24
    public float SpeedKmh;               // 28
    /// <summary>
    /// Each ByValArray holds SizeConst elements inline: three floats take 12 bytes, so 32 + 12 puts
    /// AccG at 44. Changing any SizeConst shifts every later offset. These arrays stay null in a
    /// default struct until a block is marshalled into it.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] Velocity;            // 32
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] AccG;                // 44
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelSlip;           // 56
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelLoad;           // 72
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelsPressure;      // 88
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelAngularSpeed;   // 104
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreWear;            // 120
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreDirtyLevel;      // 136
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreCoreTemperature; // 152
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] CamberRad;           // 168
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionTravel;    // 184
    /// <summary>
    /// Four skipped bytes, 200 to 203, so Tc starts at 204.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] private byte[] _drs;                // 200
    public float Tc;                     // 204
    public float Heading;                // 208
    public float Pitch;                  // 212
    public float Roll;                   // 216
    public float CgHeight;               // 220
    /// <summary>
    /// Five floats take 20 bytes, and 224 + 20 = 244 for NumberOfTyresOut.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public float[] CarDamage;           // 224
    public int NumberOfTyresOut;         // 244
    public int PitLimiterOn;             // 248
    public float Abs;                    // 252
    /// <summary>
    /// Twenty skipped bytes, and 256 + 20 = 276 puts TurboBoost at its offset.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] private byte[] _kersToRideHeight;  // 256
    public float TurboBoost;             // 276
    public float Ballast;                // 280
    public float AirDensity;             // 284
    public float AirTemp;                // 288
    public float RoadTemp;               // 292
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalAngularVel;     // 296, [pitch, yaw, roll]
    public float FinalFf;                // 308
    public float PerformanceMeter;       // 312
    public int EngineBrake;              // 316
    /// <summary>
    /// Twenty-eight skipped bytes, and 320 + 28 = 348 for BrakeTemp.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)] private byte[] _ersToDrs;          // 320
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakeTemp;           // 348
    public float Clutch;                 // 364
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempI;           // 368
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempM;           // 384
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempO;           // 400
    /// <summary>
    /// The largest gap is 148 bytes, and 416 + 148 = 564 for BrakeBias; a wrong length here
    /// misplaces every field after it without raising any error.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 148)] private byte[] _aiAndContacts;    // 416
    public float BrakeBias;              // 564
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalVelocity;       // 568
    /// <summary>
    /// Eight skipped bytes, and 580 + 8 = 588 for CurrentMaxRpm.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] private byte[] _p2p;                // 580
    public int CurrentMaxRpm;            // 588
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Mz;                  // 592
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fx;                  // 608
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fy;                  // 624
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipRatio;           // 640
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipAngle;           // 656
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] private byte[] _inAction;           // 672
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionDamage;    // 680
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTemp;            // 696
    public float WaterTemp;              // 712
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakeTorque;         // 716 (ACC: brake pressure)
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] private byte[] _brakeCompounds;     // 732
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] PadLife;             // 740
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] DiscLife;            // 756
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] private byte[] _ignitionStarter;    // 772
    public int IsEngineRunning;          // 780
    /// <summary>
    /// The last 16 bytes, 784 + 16 = 800, bring the struct to exactly the page size the summary
    /// gives.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] private byte[] _vibrations;        // 784..800
}
