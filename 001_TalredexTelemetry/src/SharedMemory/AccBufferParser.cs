using System.Runtime.InteropServices;
using System.Text;
using Talredex.Telemetry.SharedMemory.Structs;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// ACC's three pages, from raw bytes (live reads) or base64 (recorded fixtures), translated into the
/// Evo shapes. Shared by <see cref="AccSharedMemoryReader"/> and the replay source. Short buffers
/// are zero-padded.
/// </summary>
public static class AccBufferParser
{
    /// <summary>Bytes in ACC's physics page.</summary>
    public const int PhysicsSize = 800;
    /// <summary>Bytes in Kunos' ACC static page (UTF-16 strings).</summary>
    public const int StaticSize = 820;
    /// <summary>Bytes in ACC's graphics page (1588).</summary>
    public static readonly int GraphicsSize = Marshal.SizeOf<AccGraphics>();

    public static SPageFilePhysicsEvo ParsePhysics(string base64) => ParsePhysics(Convert.FromBase64String(base64));

    /// <summary>The 800-byte physics page, which ACC and AC EVO share field for field.</summary>
    public static SPageFilePhysicsEvo ParsePhysics(byte[] page) => Struct<SPageFilePhysicsEvo>(page);

    public static SPageFileGraphicEvo ParseGraphics(string base64) => ParseGraphics(Convert.FromBase64String(base64));

    /// <summary>ACC's graphics page in the Evo shape.</summary>
    public static SPageFileGraphicEvo ParseGraphics(byte[] page) => ToEvo(ParseAccGraphics(page));

    public static AccGraphics ParseAccGraphics(string base64) => ParseAccGraphics(Convert.FromBase64String(base64));

    /// <summary>ACC's graphics page as it is.</summary>
    public static AccGraphics ParseAccGraphics(byte[] page) => Struct<AccGraphics>(page);

    public static SPageFileStaticEvo ParseStatic(string base64) => ParseStatic(Convert.FromBase64String(base64));

    /// <summary>
    /// Track and configuration from the static page. A full 820-byte page is Kunos' layout (UTF-16,
    /// track @134, configuration @524); a shorter one is the synthetic fixture's 512-byte page
    /// (ASCII, track @101, configuration @340). ACC's static page has no session: it is unknown here.
    /// </summary>
    public static SPageFileStaticEvo ParseStatic(byte[] page)
    {
        bool kunos = page.Length >= StaticSize;
        return new SPageFileStaticEvo
        {
            Session = AcEvoSessionType.AcUnknown,
            SessionName = [],
            Track = Utf8(kunos ? WideString(page, 134, 33) : LmuFieldReader.ReadStr(page, 101, 33)),
            TrackConfiguration = Utf8(kunos ? WideString(page, 524, 33) : LmuFieldReader.ReadStr(page, 340, 33)),
        };
    }

    /// <summary>ACC graphics in the Evo shape. ACC's status and flag numbers are the Evo enums' own;
    /// gaps go from milliseconds to seconds.</summary>
    public static SPageFileGraphicEvo ToEvo(AccGraphics a) => new()
    {
        PacketId = a.PacketId,
        Status = (AcEvoStatus)a.Status,
        CurrentLapTimeMs = a.CurrentTime,
        LastLaptimeMs = a.LastTime,
        BestLaptimeMs = a.BestTime,
        TotalLapCount = a.CompletedLaps,
        CurrentPos = (uint)Math.Max(0, a.Position),
        TotalDrivers = (uint)Math.Max(0, a.ActiveCars),
        Npos = a.NormalizedCarPosition,
        Flag = (AcEvoFlagType)a.Flag,
        IsInPitBox = a.IsInPit != 0,
        IsInPitLane = a.IsInPitLane != 0,
        GapAhead = a.GapAhead / 1000f,
        GapBehind = a.GapBehind / 1000f,
        FuelLiterPerLap = a.FuelXLap,
        LapsPossibleWithFuel = a.FuelEstimatedLaps,
        TyreLf = new SMEvoTyreState { TyreCompoundFront = Utf8(a.TyreCompound) },
        SessionState = new SMEvoSessionState
        {
            TimeLeftMs = (int)a.SessionTimeLeft,
            TotalLap = a.NumberOfLaps,
            CurrentLap = a.CompletedLaps + 1,
        },
    };

    /// <summary>The page marshalled into <typeparamref name="T"/>, zero-padded when short.</summary>
    internal static T Struct<T>(byte[] page) where T : struct
    {
        int size = Marshal.SizeOf<T>();
        if (page.Length < size) Array.Resize(ref page, size);
        var h = GCHandle.Alloc(page, GCHandleType.Pinned);
        try { return Marshal.PtrToStructure<T>(h.AddrOfPinnedObject()); }
        finally { h.Free(); }
    }

    /// <summary>A NUL-terminated UTF-16 string of at most <paramref name="units"/> characters.</summary>
    internal static string WideString(byte[] page, int off, int units)
    {
        int n = 0;
        while (n < units && off + 2 * n + 1 < page.Length && (page[off + 2 * n] | page[off + 2 * n + 1]) != 0) n++;
        return Encoding.Unicode.GetString(page, off, 2 * n);
    }

    internal static byte[] Utf8(string? s) => Encoding.UTF8.GetBytes(s ?? "");
}
