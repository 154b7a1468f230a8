using Talredex.Telemetry.SharedMemory.Structs;
using static Talredex.Telemetry.SharedMemory.LmuFieldReader;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// Assetto Corsa EVO: the physics, graphics and static pages, which already have the Evo shapes.
/// EVO's own session and flag numbers are translated into the project's enums. Also gives the
/// cars' world coordinates from the graphics page.
/// </summary>
public sealed class SharedMemoryReader : MappedPagesReader, ICarPositionSource
{
    /// <summary>Bytes of EVO's graphics page (with the car id table).</summary>
    public const int GraphicsSize = 4900;
    /// <summary>Bytes of EVO's static page.</summary>
    public const int StaticSize = 208;

    public SharedMemoryReader(ReaderOptions options)
        : base(@"Local\acevo_pmf_physics", @"Local\acevo_pmf_graphics", @"Local\acevo_pmf_static") { }

    public override bool TryReadPhysics(out SPageFilePhysicsEvo physics)
    {
        var page = ReadPage(0, AccBufferParser.PhysicsSize);
        physics = page is null ? default : AccBufferParser.ParsePhysics(page);
        return page is not null;
    }

    public override bool TryReadGraphics(out SPageFileGraphicEvo graphics)
    {
        var page = ReadPage(1, GraphicsSize);
        graphics = page is null ? default : ParseGraphics(page);
        return page is not null;
    }

    public override bool TryReadStatic(out SPageFileStaticEvo staticData)
    {
        var page = ReadPage(2, StaticSize);
        staticData = page is null ? default : ParseStatic(page);
        return page is not null;
    }

    /// <summary>Fills <paramref name="cars"/> with the active cars' coordinates; the player is the
    /// slot whose id pair equals player_car_id. EVO publishes no names or places here.</summary>
    public void ReadCarPositions(List<CarPosition> cars)
    {
        cars.Clear();
        if (ReadPage(1, GraphicsSize) is { } page)
            ParseCarPositions(page, cars);
    }

    /// <summary>The graphics page with EVO's flag translated.</summary>
    public static SPageFileGraphicEvo ParseGraphics(byte[] page)
    {
        var g = AccBufferParser.Struct<SPageFileGraphicEvo>(page);
        g.Flag = MapFlag(ReadI32(page, 2404));
        return g;
    }

    /// <summary>The static page with EVO's session type translated.</summary>
    public static SPageFileStaticEvo ParseStatic(byte[] page)
    {
        var s = AccBufferParser.Struct<SPageFileStaticEvo>(page);
        s.Session = MapSession(ReadI32(page, 32));
        return s;
    }

    /// <summary>The active cars of a graphics page: coordinates @3124, id pairs @3940, count @3852.</summary>
    public static void ParseCarPositions(byte[] page, List<CarPosition> cars)
    {
        long playerA = ReadI64(page, 24), playerB = ReadI64(page, 32);
        int active = Math.Min((int)page[3852], 60);
        for (int i = 0; i < active; i++)
        {
            int xyz = 3124 + i * 12, ids = 3940 + i * 16;
            cars.Add(new CarPosition
            {
                Id = i,
                IsPlayer = ReadI64(page, ids) == playerA && ReadI64(page, ids + 8) == playerB && playerA != 0,
                X = ReadF32(page, xyz),
                Y = ReadF32(page, xyz + 4),
                Z = ReadF32(page, xyz + 8),
            });
        }
    }

    /// <summary>EVO session type (-1 unknown, 0 time attack, 1 race, 2 hot stint, 3 cruise).</summary>
    public static AcEvoSessionType MapSession(int evo) => evo switch
    {
        0 => AcEvoSessionType.AcTimeAttack,
        1 => AcEvoSessionType.AcRace,
        2 => AcEvoSessionType.AcHotlap,
        3 => AcEvoSessionType.AcPractice,
        _ => AcEvoSessionType.AcUnknown,
    };

    /// <summary>EVO flag (0 none, 1 white, 2 green, 3 red, 4 blue, 5 yellow, 6 black, 7 black-white,
    /// 8 chequered, 9 orange circle, 10 red-yellow stripes). Red and the surface stripes have no
    /// project flag and read as none.</summary>
    public static AcEvoFlagType MapFlag(int evo) => evo switch
    {
        1 => AcEvoFlagType.AcWhiteFlag,
        2 => AcEvoFlagType.AcGreenFlag,
        4 => AcEvoFlagType.AcBlueFlag,
        5 => AcEvoFlagType.AcYellowFlag,
        6 => AcEvoFlagType.AcBlackFlag,
        7 => AcEvoFlagType.AcPenaltyFlag,
        8 => AcEvoFlagType.AcCheckeredFlag,
        9 => AcEvoFlagType.AcOrangeFlag,
        _ => AcEvoFlagType.AcNoFlag,
    };

    static long ReadI64(byte[] page, int off) => BitConverter.ToInt64(page, off);
}
