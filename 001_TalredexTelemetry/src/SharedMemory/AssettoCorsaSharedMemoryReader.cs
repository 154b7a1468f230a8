using Talredex.Telemetry.SharedMemory.Structs;
using static Talredex.Telemetry.SharedMemory.LmuFieldReader;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// Assetto Corsa (AC1): the same mapping names as ACC, with AC1's own graphics and static layouts,
/// translated into the Evo shapes. The physics page is the first 580 bytes of ACC's: the fields
/// after them are not confirmed for AC1 and are left at zero.
/// </summary>
public sealed class AssettoCorsaSharedMemoryReader : MappedPagesReader
{
    /// <summary>Bytes of the physics page that AC1 is known to write (as of AC 1.12).</summary>
    public const int PhysicsSize = 580;
    /// <summary>Bytes of AC1's graphics page (as of AC 1.13).</summary>
    public const int GraphicsSize = 296;
    int _session = -1;

    public AssettoCorsaSharedMemoryReader(ReaderOptions options)
        : base(@"Local\acpmf_physics", @"Local\acpmf_graphics", @"Local\acpmf_static") { }

    public override bool TryReadPhysics(out SPageFilePhysicsEvo physics)
    {
        var page = ReadPage(0, PhysicsSize);
        physics = page is null ? default : AccBufferParser.ParsePhysics(page);
        return page is not null;
    }

    public override bool TryReadGraphics(out SPageFileGraphicEvo graphics)
    {
        var page = ReadPage(1, GraphicsSize);
        graphics = page is null ? default : ParseGraphics(page);
        if (page is not null) _session = ReadI32(page, 8);
        return page is not null;
    }

    /// <summary>The static page; its session type comes from the last graphics read.</summary>
    public override bool TryReadStatic(out SPageFileStaticEvo staticData)
    {
        var page = ReadPage(2, AccBufferParser.StaticSize);
        staticData = page is null ? default : ParseStatic(page, _session);
        return page is not null;
    }

    /// <summary>AC1's graphics page in the Evo shape. AC1's status, session and flag numbers are the
    /// Evo enums' own.</summary>
    public static SPageFileGraphicEvo ParseGraphics(byte[] page) => new()
    {
        PacketId = ReadI32(page, 0),
        Status = (AcEvoStatus)ReadI32(page, 4),
        TotalLapCount = ReadI32(page, 132),
        CurrentPos = (uint)Math.Max(0, ReadI32(page, 136)),
        CurrentLapTimeMs = ReadI32(page, 140),
        LastLaptimeMs = ReadI32(page, 144),
        BestLaptimeMs = ReadI32(page, 148),
        IsInPitBox = ReadI32(page, 160) != 0,
        TyreLf = new SMEvoTyreState { TyreCompoundFront = AccBufferParser.Utf8(AccBufferParser.WideString(page, 176, 33)) },
        Npos = ReadF32(page, 248),
        Flag = (AcEvoFlagType)ReadI32(page, 268),
        IsInPitLane = ReadI32(page, 276) != 0,
        SessionState = new SMEvoSessionState
        {
            TimeLeftMs = (int)ReadF32(page, 152),
            TotalLap = ReadI32(page, 172),
            CurrentLap = ReadI32(page, 132) + 1,
        },
    };

    /// <summary>AC1's static page: track @134, configuration @524 (read to at most 15 characters, as
    /// its width is unsettled), spline length @520 in metres.</summary>
    public static SPageFileStaticEvo ParseStatic(byte[] page, int session) => new()
    {
        Session = (AcEvoSessionType)session,
        SessionName = [],
        Track = AccBufferParser.Utf8(AccBufferParser.WideString(page, 134, 33)),
        TrackConfiguration = AccBufferParser.Utf8(AccBufferParser.WideString(page, 524, 15)),
        TrackLengthM = ReadF32(page, 520),
    };
}
