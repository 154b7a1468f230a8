/*
 * Decodes R3E shared-memory driver entries from a byte snapshot into immutable R3eDriverEntry
 * records. Parse steps through up to 128 fixed-size entries. It reads each field at a constant
 * offset plus the caller's header, using I, F and Fs, which turn non-finite floats into 0. Class
 * and model ids are resolved through R3eClassNames, so the first Parse call also triggers that
 * class's one-time data file load. The player's entry is flagged by comparing slot ids.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;

namespace Talredex.Telemetry.SharedMemory;

public sealed record R3eDriverEntry
{
    public int             Index          { get; init; }
    public string          Name           { get; init; } = "";
    public int             CarNumber      { get; init; }
    public int             ClassId        { get; init; }
    public int             ModelId        { get; init; }
    public int             SlotId         { get; init; }
    /// <summary>R3E class display name from r3e-data.json; "" for 0 = unknown,
    /// "Class &lt;id&gt;" when the id is not in the data file.</summary>
    public string          ClassName      { get; init; } = "";
    /// <summary>Car model display name (cars in r3e-data.json); "" for 0 =
    /// unknown, "Car &lt;id&gt;" when the id is not in the data file.</summary>
    public string          CarName        { get; init; } = "";
    public bool            IsPlayer       { get; init; }
    public int             FinishStatus   { get; init; }
    public int             Place          { get; init; }
    public int             PlaceClass     { get; init; }
    public float           LapDistance    { get; init; }
    public float           LapDistanceFraction { get; init; }
    public float           PosX           { get; init; }
    public float           PosY           { get; init; }
    public float           PosZ           { get; init; }
    public int             TrackSector    { get; init; }
    public int             CompletedLaps  { get; init; }
    public int             CurrentLapValid { get; init; }
    public float           LapTimeCurrentSelf { get; init; }
    /// <summary>
    /// Defaults are sized like the parsed arrays (3 sector times, 5 penalties). Parse always
    /// replaces them with fresh arrays.
    /// </summary>
    public float[]         SectorTimeCurrentSelf  { get; init; } = new float[3];
    public float[]         SectorTimePreviousSelf { get; init; } = new float[3];
    public float[]         SectorTimeBestSelf     { get; init; } = new float[3];
    public float           TimeDeltaFront { get; init; }
    public float           TimeDeltaBehind { get; init; }
    public int             PitStopStatus  { get; init; }
    public int             InPitlane      { get; init; }
    public int             NumPitstops    { get; init; }
    public float[]         Penalties      { get; init; } = new float[5];
    public float           CarSpeed       { get; init; }
    public int             TireTypeFront  { get; init; }
    public int             TireTypeRear   { get; init; }
    // second orientation float; null when the entry size doesn't cover orientation
    public float?          Yaw            { get; init; }
}

/// <summary>Reads R3E DriverData entries from a shared-memory snapshot.</summary>
public static class R3eDriverParser
{
    // Offsets exclude the sim header — callers add `header`.
    public const int Name        = 0;    // NUL-terminated, at most 64 bytes
    public const int CarNumber   = 64;
    public const int ClassId     = 68;
    public const int ModelId     = 72;
    public const int SlotId      = 92;
    public const int FinishStatus = 128;
    public const int Place       = 132;
    public const int PlaceClass  = 136;
    public const int LapDistance = 140;
    public const int LapDistanceFraction = 144;
    public const int Pos         = 148;  // vec3 (x,y,z)
    public const int TrackSector = 160;
    public const int CompletedLaps = 164;
    public const int CurrentLapValid = 168;
    public const int LapTimeCurrentSelf = 172;
    public const int SectorCurrent = 176; // 3 floats
    public const int SectorPrevious = 188;
    public const int SectorBest    = 200;
    public const int TimeDeltaFront = 212;
    public const int TimeDeltaBehind = 216;
    public const int PitStopStatus = 220;
    public const int InPitlane   = 224;
    public const int NumPitstops = 228;
    public const int Penalties   = 232;  // 5 floats
    public const int CarSpeed    = 252;
    public const int TireTypeFront = 256;
    public const int TireTypeRear  = 260;
    /// <summary>
    /// 304 lies past MinEntryBytes, so Yaw has its own guard. The entry size must be at least 316 +
    /// header (304 plus three 4-byte floats), and the buffer must hold the first two floats. For
    /// example, size 320 with header 0 reads yaw at off + 308.
    /// </summary>
    public const int Orientation = 304;  // yaw is the second float
    /// <summary>
    /// 260 + 4: the end of TireTypeRear, the last field read unconditionally.
    /// </summary>
    public const int MinEntryBytes = 264; // name..tire, everything we read

    /// <summary>
    /// Has no bounds check of its own. Parse's MinEntryBytes check keeps every offset up to 264
    /// inside the buffer.
    /// </summary>
    static int I(byte[] b, int o) => BitConverter.ToInt32(b, o);
    static float F(byte[] b, int o)
    {
        var v = BitConverter.ToSingle(b, o);
        // NaN and infinities become 0, so downstream arithmetic and serialization never see them.
        return float.IsFinite(v) ? v : 0f;
    }
    /// <summary>
    /// Reads n consecutive floats 4 bytes apart, each cleaned by F.
    /// </summary>
    static float[] Fs(byte[] b, int o, int n)
    {
        var r = new float[n];
        for (int i = 0; i < n; i++) r[i] = F(b, o + i * 4);
        return r;
    }

    /// <summary>
    /// Adds π and wraps the result into -π..π. For example, yaw 0 gives π, yaw 1.0 gives 4.1416
    /// wrapped to -2.1416, and yaw -π gives 0.
    /// </summary>
    public static float HeadingFromYaw(float yaw)
    {
        double h = yaw + Math.PI;
        while (h > Math.PI) h -= 2 * Math.PI;
        while (h < -Math.PI) h += 2 * Math.PI;
        return (float)h;
    }

    public static void Parse(byte[] buf, int baseOff, int size, int n, int header,
                             int playerSlotId, List<R3eDriverEntry> into)
    {
        // Capped at 128 entries whatever n says. A zero or negative n yields nothing.
        for (int i = 0; i < n && i < 128; i++)
        {
            // For example, baseOff 1000, size 320, header 8 and i 2 give 1000 + 640 + 8 = 1648.
            int off = baseOff + i * size + header;
            // Uses break, not continue: later entries sit further along, so once one does not fit,
            // none of the following ones will.
            if (off + MinEntryBytes > buf.Length) break;
            int len = 0;
            while (len < 64 && buf[off + len] != 0) len++;
            int classId = I(buf, off + ClassId);
            int modelId = I(buf, off + ModelId);
            int slotId = I(buf, off + SlotId);
            // Records are appended. The list is never cleared here, so the caller must clear it
            // between snapshots. Every entry whose SlotId equals playerSlotId gets IsPlayer set.
            into.Add(new R3eDriverEntry {
                Index = i,
                Name = System.Text.Encoding.UTF8.GetString(buf, off, len),
                CarNumber = I(buf, off + CarNumber),
                ClassId = classId,
                ModelId = modelId,
                SlotId = slotId,
                ClassName = R3eClassNames.Get(classId),
                CarName = R3eClassNames.GetCar(modelId),
                IsPlayer = slotId == playerSlotId,
                FinishStatus = I(buf, off + FinishStatus),
                Place = I(buf, off + Place),
                PlaceClass = I(buf, off + PlaceClass),
                LapDistance = F(buf, off + LapDistance),
                LapDistanceFraction = F(buf, off + LapDistanceFraction),
                PosX = F(buf, off + Pos),
                PosY = F(buf, off + Pos + 4),
                PosZ = F(buf, off + Pos + 8),
                TrackSector = I(buf, off + TrackSector),
                CompletedLaps = I(buf, off + CompletedLaps),
                CurrentLapValid = I(buf, off + CurrentLapValid),
                LapTimeCurrentSelf = F(buf, off + LapTimeCurrentSelf),
                SectorTimeCurrentSelf = Fs(buf, off + SectorCurrent, 3),
                SectorTimePreviousSelf = Fs(buf, off + SectorPrevious, 3),
                SectorTimeBestSelf = Fs(buf, off + SectorBest, 3),
                TimeDeltaFront = F(buf, off + TimeDeltaFront),
                TimeDeltaBehind = F(buf, off + TimeDeltaBehind),
                PitStopStatus = I(buf, off + PitStopStatus),
                InPitlane = I(buf, off + InPitlane),
                NumPitstops = I(buf, off + NumPitstops),
                Penalties = Fs(buf, off + Penalties, 5),
                CarSpeed = F(buf, off + CarSpeed),
                TireTypeFront = I(buf, off + TireTypeFront),
                TireTypeRear = I(buf, off + TireTypeRear),
                Yaw = size >= 316 + header && off + Orientation + 8 <= buf.Length
                    ? F(buf, off + Orientation + 4)
                    : null,
            });
        }
    }
}
