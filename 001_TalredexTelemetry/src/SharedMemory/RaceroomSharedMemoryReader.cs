using Talredex.Telemetry.SharedMemory.Structs;
using Talredex.Telemetry.Snapshot;
using static Talredex.Telemetry.SharedMemory.LmuFieldReader;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// RaceRoom (<c>$R3E</c>, r3e.h 3.4/3.5, packed): the player's scalar values, the driver list, and
/// the few fields the Evo shapes take from it. Each page read refreshes the values below;
/// <see cref="Load"/> sets them from a copied page.
/// </summary>
public sealed class RaceroomSharedMemoryReader : MappedPagesReader
{
    /// <summary>Bytes of the $R3E page.</summary>
    public const int PageSize = 43996;
    /// <summary>num_cars; the DriverData array follows it.</summary>
    public const int NumCarsOffset = 2008;
    /// <summary>Bytes of one DriverData entry.</summary>
    public const int DriverDataSize = 328;
    byte[] _page = new byte[PageSize];

    public RaceroomSharedMemoryReader(ReaderOptions options) : base("$R3E") { }

    /// <summary>Takes <paramref name="page"/> as the last read page.</summary>
    public void Load(byte[] page) => _page = page;

    public float FuelCapacity => ReadF32(_page, 1460);
    /// <summary>Virtual energy in MJ; -1 when the car has none.</summary>
    public float EnergyLeft => ReadF32(_page, 1468);
    public float EnergyCapacity => ReadF32(_page, 1472);
    /// <summary>Local angular velocity about the vertical axis, rad/s.</summary>
    public float YawRate => (float)ReadF64(_page, 280);
    /// <summary>Local velocity with forward positive: R3E's local +Z points back, so z is negated.</summary>
    public float[] LocalVelocityForward =>
        [(float)ReadF64(_page, 104), (float)ReadF64(_page, 112), -(float)ReadF64(_page, 120)];
    public float PitTotalDuration => ReadF32(_page, 908);
    public float PitElapsedTime => ReadF32(_page, 912);
    /// <summary>Metres into the lap of the closest yellow; -1 when none.</summary>
    public float ClosestYellowM => ReadF32(_page, 960);
    /// <summary>Surface under each tyre (FL, FR, RL, RR): -1 N/A, 1 tarmac, 2 grass, 3 dirt, 4 gravel, ...</summary>
    public int[] TireOnMtrl => [.. Enumerable.Range(0, 4).Select(i => ReadI32(_page, 1952 + 4 * i))];
    public int IncidentPoints => ReadI32(_page, 1172);
    /// <summary>The pit action bitmask (see <see cref="MapPitAction"/>).</summary>
    public int PitAction => ReadI32(_page, 916);
    /// <summary>-1 N/A, 0 none, 1 requested, 2 entering, 3 stopped, 4 exiting.</summary>
    public int PitState => ReadI32(_page, 904);
    public int SessionPhase => ReadI32(_page, 796);
    public int StartLights => ReadI32(_page, 800);
    /// <summary>The yellow sectors, numbered from 1.</summary>
    public int[] YellowSectors => [.. Enumerable.Range(0, 3).Where(i => ReadI32(_page, 948 + 4 * i) == 1).Select(i => i + 1)];
    public string PlayerName => ReadStr(_page, 1324, 64);

    /// <summary>The work the requested pit stop will do, while the stop is requested or the car is
    /// entering; null otherwise.</summary>
    public PitWork? PlannedPitWork() => PitState is 1 or 2 ? MapPitAction(PitAction) : null;

    /// <summary>Replaces <paramref name="into"/> with the driver list of a fresh page.</summary>
    public void ReadDrivers(List<R3eDriverEntry> into)
    {
        into.Clear();
        if (ReadPage(0, _page))
            ParseDrivers(_page, into);
    }

    /// <summary>The DriverData entries of <paramref name="page"/>; the player's matches vehicle_info.slot_id.</summary>
    public static void ParseDrivers(byte[] page, List<R3eDriverEntry> into) =>
        R3eDriverParser.Parse(page, NumCarsOffset, DriverDataSize, ReadI32(page, NumCarsOffset), 4, ReadI32(page, 1288), into);

    /// <summary>Wheels on grass, dirt or gravel; -1 when no wheel reports a surface.</summary>
    public static int CountWheelsOffTrack(int[] tireOnMtrl) =>
        tireOnMtrl.All(m => m < 0) ? -1 : tireOnMtrl.Count(m => m is 2 or 3 or 4);

    /// <summary>R3E pit_action bits (4 driver change, 8 refuel, 16/32 front/rear tyres, 64 body,
    /// 128/256 front/rear wing, 512 suspension) as pit work; null when N/A (negative).</summary>
    public static PitWork? MapPitAction(int pitAction)
    {
        if (pitAction < 0) return null;
        PitWork w = 0;
        if ((pitAction & 4) != 0) w |= PitWork.DriverChange;
        if ((pitAction & 8) != 0) w |= PitWork.Refuel;
        if ((pitAction & 16) != 0) w |= PitWork.FrontTyres;
        if ((pitAction & 32) != 0) w |= PitWork.RearTyres;
        if ((pitAction & 64) != 0) w |= PitWork.RepairBodywork;
        if ((pitAction & (128 | 256)) != 0) w |= PitWork.RepairAero;
        if ((pitAction & 512) != 0) w |= PitWork.RepairSuspension;
        return w;
    }

    /// <summary>R3E session_phase in the snapshot's phase words; "" when unknown.</summary>
    public static string MapPhase(int phase) => phase switch
    {
        1 => "Garage",
        2 => "GridWalk",
        3 => "Formation",
        4 => "Countdown",
        5 => "Green",
        6 => "Checkered",
        _ => "",
    };

    public override bool TryReadPhysics(out SPageFilePhysicsEvo physics)
    {
        bool ok = ReadPage(0, _page);
        physics = ok ? ParsePhysics(_page) : default;
        return ok;
    }

    public override bool TryReadGraphics(out SPageFileGraphicEvo graphics)
    {
        bool ok = ReadPage(0, _page);
        graphics = ok ? ParseGraphics(_page) : default;
        return ok;
    }

    public override bool TryReadStatic(out SPageFileStaticEvo staticData)
    {
        bool ok = ReadPage(0, _page);
        staticData = ok ? ParseStatic(_page) : default;
        return ok;
    }

    /// <summary>Fuel left, local velocity and angular velocity, and the speed of the player's
    /// DriverData entry (m/s).</summary>
    public static SPageFilePhysicsEvo ParsePhysics(byte[] page)
    {
        int me = PlayerEntry(page);
        return new SPageFilePhysicsEvo
        {
            Fuel = ReadF32(page, 1456),
            SpeedKmh = me < 0 ? 0f : ReadF32(page, me + R3eDriverParser.CarSpeed) * 3.6f,
            LocalVelocity = [(float)ReadF64(page, 104), (float)ReadF64(page, 112), (float)ReadF64(page, 120)],
            LocalAngularVel = [(float)ReadF64(page, 272), (float)ReadF64(page, 280), (float)ReadF64(page, 288)],
        };
    }

    /// <summary>Status (paused, replay or live), place, car count, pit lane, time left, and the lap
    /// fraction and laps of the player's DriverData entry.</summary>
    public static SPageFileGraphicEvo ParseGraphics(byte[] page)
    {
        int me = PlayerEntry(page);
        return new SPageFileGraphicEvo
        {
            Status = ReadI32(page, 28) == 1 ? AcEvoStatus.AcReplay
                : ReadI32(page, 20) == 1 ? AcEvoStatus.AcPause : AcEvoStatus.AcLive,
            CurrentPos = (uint)Math.Max(0, ReadI32(page, 988)),
            TotalDrivers = (uint)Math.Max(0, ReadI32(page, NumCarsOffset)),
            IsInPitLane = ReadI32(page, 848) == 1,
            Npos = me < 0 ? 0f : ReadF32(page, me + R3eDriverParser.LapDistanceFraction),
            TotalLapCount = me < 0 ? 0 : ReadI32(page, me + R3eDriverParser.CompletedLaps),
            SessionState = new SMEvoSessionState { TimeLeftMs = (int)(ReadF32(page, 820) * 1000f) },
        };
    }

    /// <summary>The session type (0 practice, 1 qualify, 2 race, 3 warm-up, which counts as practice).</summary>
    public static SPageFileStaticEvo ParseStatic(byte[] page) => new()
    {
        Session = ReadI32(page, 780) switch
        {
            0 or 3 => AcEvoSessionType.AcPractice,
            1 => AcEvoSessionType.AcQualify,
            2 => AcEvoSessionType.AcRace,
            _ => AcEvoSessionType.AcUnknown,
        },
    };

    /// <summary>Offset of the player's DriverData entry (slot_id = vehicle_info.slot_id); -1 if absent.</summary>
    static int PlayerEntry(byte[] page)
    {
        int slot = ReadI32(page, 1288), n = Math.Min(ReadI32(page, NumCarsOffset), 128);
        for (int i = 0; i < n; i++)
        {
            int off = NumCarsOffset + 4 + i * DriverDataSize;
            if (ReadI32(page, off + R3eDriverParser.SlotId) == slot) return off;
        }
        return -1;
    }
}
