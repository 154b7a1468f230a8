/*
 * Defines enums and a coordinate struct for values in the game's shared-memory pages.
 */
namespace Talredex.Telemetry.SharedMemory.Structs;

using System.Runtime.InteropServices;

/// <summary>
/// Members without explicit values are numbered 0, 1, 2 in declaration order, so reordering them
/// changes their numeric values.
/// </summary>
public enum AcEvoEngineType {
    AcevoInternalCombustion,
    AcevoElectricMotor,
    AcevoHybrid
}

public enum AcEvoFlagType {
    AcNoFlag,
    AcBlueFlag,
    AcYellowFlag,
    AcBlackFlag,
    AcWhiteFlag,
    AcCheckeredFlag,
    AcPenaltyFlag,
    AcGreenFlag,
    AcOrangeFlag
}

public enum AcEvoSessionType {
    /// <summary>
    /// AcUnknown is pinned to -1, so the next member, AcPractice, gets 0 and the rest count up from
    /// there.
    /// </summary>
    AcUnknown = -1,
    AcPractice,
    AcQualify,
    AcRace,
    AcHotlap,
    AcTimeAttack,
    AcDrift,
    AcDrag
}

public enum AcEvoStatus {
    AcOff,
    AcReplay,
    AcLive,
    AcPause
}

public enum AcEvoStartingGrip {
    AcevoGreen,
    AcevoFast,
    AcevoOptimum
}

/// <summary>
/// Sequential layout with Pack 4 keeps the three floats at the offsets noted beside each field, 12
/// bytes in all, so the layout stays fixed for interop.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct AccCoordinates {
    public float X;   // 0:0x0000
    public float Y;   // 0:0x0004
    public float Z;   // 0:0x0008
}

public enum AcEvoCarLocation {
    AcevoNone,
    AcevoPitlane,
    AcevoPitEntry,
    AcevoPitExit,
    AcevoTrack,
    AcevoPitbox
}
