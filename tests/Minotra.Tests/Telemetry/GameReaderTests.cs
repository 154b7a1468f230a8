/*
 * Builds raw shared-memory pages byte by byte at fixed offsets and checks each reader's parse.
 * AccBufferParser, AssettoCorsaSharedMemoryReader and SharedMemoryReader each return the same evo
 * graphics and static shapes. RaceroomSharedMemoryReader and LmuSharedMemoryReader expose typed
 * properties after Load. The rFactor2 reader's opponents feed OpponentMergeService. The hub and
 * catalogue tests check that nothing connects without a running game and how names resolve to game
 * ids.
 */
using System.Text;
using Talredex.Telemetry.Hub;
using Talredex.Telemetry.Mapping;
using Talredex.Telemetry.RFactor2;
using Talredex.Telemetry.SharedMemory;
using Talredex.Telemetry.SharedMemory.Structs;
using Talredex.Telemetry.Snapshot;
using Xunit;
using static Minotra.Tests.Telemetry.SnapshotMapperTests;

namespace Minotra.Tests.Telemetry;

public class GameReaderTests
{
    /// <summary>
    /// Writes a double's eight bytes at the offset, in machine byte order.
    /// </summary>
    static void D(byte[] b, int off, double v) => BitConverter.GetBytes(v).CopyTo(b, off);
    /// <summary>
    /// Writes a UTF-16 string at the offset, the wide layout that the 820-byte static pages use.
    /// </summary>
    static void Wide(byte[] b, int off, string s) => Encoding.Unicode.GetBytes(s).CopyTo(b, off);

    [Fact]
    public void Acc_pages_parse_live_and_from_base64_into_the_evo_shapes()
    {
        var ph = new byte[800];
        // The physics floats at 12, 28 and 712 come back as fuel, speed and water temperature.
        W(ph, 12, 42f); W(ph, 28, 170f); W(ph, 712, 88f);
        var gr = AccGraphicsPage(new AccGraphics
        {
            PacketId = 9, Status = 3, CompletedLaps = 3, Position = 4, ActiveCars = 10, Flag = 2, IsInPit = 1,
            SessionTimeLeft = 90000f, NumberOfLaps = 12, TyreCompound = "dry_compound", GapAhead = 2500,
            CarCoordinates = new AccCoordinates[60], CarIDs = new int[60],
        });
        var st = new byte[820];
        // In the live static page, track and configuration are wide strings at 134 and 524.
        Wide(st, 134, "monza"); Wide(st, 524, "gp");
        var fixtureStatic = new byte[512];
        // The 512-byte fixture places them at 101 and 340 instead and reaches the parser as
        // base64.
        W(fixtureStatic, 101, "barcelona"); W(fixtureStatic, 340, "Grand Prix");

        var p = AccBufferParser.ParsePhysics(Convert.ToBase64String(ph));
        var g = AccBufferParser.ParseGraphics(gr);
        var s = AccBufferParser.ParseStatic(st);
        var f = AccBufferParser.ParseStatic(Convert.ToBase64String(fixtureStatic));

        Assert.Equal((42f, 170f, 88f), (p.Fuel, p.SpeedKmh, p.WaterTemp));
        // Status 3 becomes AcPause and flag 2 becomes yellow, and CompletedLaps fills
        // TotalLapCount.
        Assert.Equal((9, AcEvoStatus.AcPause, AcEvoFlagType.AcYellowFlag, 3, 4u, 10u), (g.PacketId, g.Status, g.Flag, g.TotalLapCount, g.CurrentPos, g.TotalDrivers));
        // IsInPit sets only the box flag, and GapAhead 2500 ms becomes 2.5 s. CurrentLap is
        // CompletedLaps + 1, which is 4.
        Assert.Equal((true, false, 2.5f, 90000, 12, 4), (g.IsInPitBox, g.IsInPitLane, g.GapAhead, g.SessionState.TimeLeftMs, g.SessionState.TotalLap, g.SessionState.CurrentLap));
        Assert.Equal(("monza", "gp"), (SnapshotMapper.ByteStr(s.Track), SnapshotMapper.ByteStr(s.TrackConfiguration)));
        Assert.Equal(("barcelona", "Grand Prix"), (SnapshotMapper.ByteStr(f.Track), SnapshotMapper.ByteStr(f.TrackConfiguration)));
        // Map takes the three parsed pages and yields the player snapshot with compound, flag name
        // and position.
        var (player, _) = SnapshotMapper.Map(p, g, s, null);
        Assert.Equal(("dry_compound", "Yellow", 4), (player.Tyres.Compound, player.Flag, player.Position));
    }

    [Fact]
    public void Ac1_graphics_and_static_pages_parse_at_their_own_offsets()
    {
        var gr = new byte[296];
        // Status 2 sits at 4, completed laps at 132, position at 136, last lap ms at 144 and time
        // left at 152. The wide compound is at 176, lap position at 248, flag 1 at 268 and the pit
        // lane at 276.
        W(gr, 4, 2); W(gr, 132, 5); W(gr, 136, 3); W(gr, 144, 101000); W(gr, 152, 60000f);
        Wide(gr, 176, "Street"); W(gr, 248, 0.5f); W(gr, 268, 1); W(gr, 276, 1);
        var st = new byte[820];
        Wide(st, 134, "ks_vallelunga"); W(st, 520, 4085f); Wide(st, 524, "extended");

        var g = AssettoCorsaSharedMemoryReader.ParseGraphics(gr);
        // The second argument, 2, comes back as AcRace.
        var s = AssettoCorsaSharedMemoryReader.ParseStatic(st, 2);

        Assert.Equal((AcEvoStatus.AcLive, 5, 3u, 101000, 60000, 0.5f), (g.Status, g.TotalLapCount, g.CurrentPos, g.LastLaptimeMs, g.SessionState.TimeLeftMs, g.Npos));
        Assert.Equal(("Street", AcEvoFlagType.AcBlueFlag, true), (SnapshotMapper.ByteStr(g.TyreLf.TyreCompoundFront), g.Flag, g.IsInPitLane));
        Assert.Equal(("ks_vallelunga", "extended", 4085f, AcEvoSessionType.AcRace),
            (SnapshotMapper.ByteStr(s.Track), SnapshotMapper.ByteStr(s.TrackConfiguration), s.TrackLengthM, s.Session));
    }

    [Fact]
    public void Evo_pages_translate_evo_flag_and_session_numbers_and_find_the_player_car()
    {
        var gr = new byte[4900];
        // Status 2 reads as AcLive, and the int 7 at 2388 becomes CurrentPos.
        W(gr, 4, 2); W(gr, 2404, 5); W(gr, 2388, 7);
        // The two 64-bit values written for car 1 at 3940 + 16 repeat the header's 77 and 78, and
        // car 1 is the one reported as player.
        BitConverter.GetBytes(77L).CopyTo(gr, 24); BitConverter.GetBytes(78L).CopyTo(gr, 32);
        // Two car slots are parsed, matching the 2 at byte 3852.
        gr[3852] = 2;
        // These are car 1's X and Z floats; coordinates start at 3124 in 12-byte slots.
        W(gr, 3124 + 12, 10f); W(gr, 3124 + 20, -20f);
        BitConverter.GetBytes(77L).CopyTo(gr, 3940 + 16); BitConverter.GetBytes(78L).CopyTo(gr, 3940 + 24);
        var st = new byte[208];
        W(st, 32, 1); W(st, 136, "imola");

        var g = SharedMemoryReader.ParseGraphics(gr);
        var s = SharedMemoryReader.ParseStatic(st);
        var cars = new List<CarPosition>();
        SharedMemoryReader.ParseCarPositions(gr, cars);

        Assert.Equal((AcEvoStatus.AcLive, AcEvoFlagType.AcYellowFlag, 7u), (g.Status, g.Flag, g.CurrentPos));
        Assert.Equal((AcEvoSessionType.AcRace, "imola"), (s.Session, SnapshotMapper.ByteStr(s.Track)));
        Assert.Equal([false, true], cars.Select(c => c.IsPlayer));
        Assert.Equal((1, 10f, -20f), (cars[1].Id, cars[1].X, cars[1].Z));
        // Evo flag numbers are translated, so 1, 3 and 8 give white, no flag and checkered.
        Assert.Equal([AcEvoFlagType.AcWhiteFlag, AcEvoFlagType.AcNoFlag, AcEvoFlagType.AcCheckeredFlag],
            new[] { 1, 3, 8 }.Select(SharedMemoryReader.MapFlag));
    }

    [Fact]
    public void Raceroom_page_gives_the_scalars_pit_work_and_drivers_the_hub_maps()
    {
        var b = new byte[RaceroomSharedMemoryReader.PageSize];
        // Doubles at 104, 112 and 120 form the local velocity. The -30 at 120 reads back as 30, so
        // the third axis is negated. The double at 280 is the yaw rate.
        D(b, 104, 1.5); D(b, 120, -30); D(b, 280, 0.25);
        // Pit action bits 8 | 16 | 128 decode to refuel, front tyres and aero repair. The values
        // at 908 and 912 are the total and elapsed pit times.
        W(b, 796, 5); W(b, 800, 6); W(b, 904, 1); W(b, 908, 22.5f); W(b, 912, 3f); W(b, 916, 8 | 16 | 128);
        // The 1s at 952 and 956 mark sectors 2 and 3 yellow, and 960 holds the distance to the
        // closest yellow.
        W(b, 948, 0); W(b, 952, 1); W(b, 956, 1); W(b, 960, 1200f); W(b, 988, 2); W(b, 1172, 4);
        // The id 42 and the name appear both here in the header and in the second driver entry,
        // and that entry is the one flagged as player.
        W(b, 1288, 42); W(b, 1324, "Pat Player"); W(b, 1460, 110f); W(b, 1468, 30f); W(b, 1472, 40f);
        int[] surfaces = [1, 2, 4, 5];
        // Four wheel surface codes are written; two of the four count as off track, and four -1
        // values report -1.
        for (int i = 0; i < 4; i++) W(b, 1952 + 4 * i, surfaces[i]);
        W(b, 2008, 2);
        W(b, 2012, "Other"); W(b, 2012 + 92, 7);
        // This is the second 328-byte entry, the player's. Its 50 m/s at +252 shows up as 180
        // km/h.
        int me = 2012 + 328;
        W(b, me, "Pat Player"); W(b, me + 92, 42); W(b, me + 144, 0.5f); W(b, me + 164, 6); W(b, me + 252, 50f);
        var rr = new RaceroomSharedMemoryReader(ReaderOptions.Raw);
        rr.Load(b);
        var drivers = new List<R3eDriverEntry>();
        RaceroomSharedMemoryReader.ParseDrivers(b, drivers);

        Assert.Equal((110f, 30f, 40f, 0.25f, 4, "Pat Player"), (rr.FuelCapacity, rr.EnergyLeft, rr.EnergyCapacity, rr.YawRate, rr.IncidentPoints, rr.PlayerName));
        Assert.Equal([1.5f, 0f, 30f], rr.LocalVelocityForward);
        Assert.Equal(2, RaceroomSharedMemoryReader.CountWheelsOffTrack(rr.TireOnMtrl));
        Assert.Equal(-1, RaceroomSharedMemoryReader.CountWheelsOffTrack([-1, -1, -1, -1]));
        Assert.Equal(PitWork.Refuel | PitWork.FrontTyres | PitWork.RepairAero, rr.PlannedPitWork());
        // -1 maps to no pit action.
        Assert.Null(RaceroomSharedMemoryReader.MapPitAction(-1));
        Assert.Equal(("Green", 6, 22.5f, 3f, 1200f), (RaceroomSharedMemoryReader.MapPhase(rr.SessionPhase), rr.StartLights, rr.PitTotalDuration, rr.PitElapsedTime, rr.ClosestYellowM));
        Assert.Equal([2, 3], rr.YellowSectors);
        Assert.Equal([false, true], drivers.Select(d => d.IsPlayer));
        var p = RaceroomSharedMemoryReader.ParsePhysics(b);
        var g = RaceroomSharedMemoryReader.ParseGraphics(b);
        // 180 is 50 m/s × 3.6. Npos and the lap count come from the player's entry at +144 and
        // +164.
        Assert.Equal((180f, 2u, 2u, 0.5f, 6), (p.SpeedKmh, g.CurrentPos, g.TotalDrivers, g.Npos, g.TotalLapCount));
    }

    [Fact]
    public void Lmu_block_gives_the_player_telemetry_in_hub_units_and_the_scoring()
    {
        var b = new byte[LmuSharedMemoryReader.BlockSize];
        // The scoring info starts at 1632 and the vehicle table at 2192.
        const int info = 1632, veh = 2192;
        // The 0.6 at info + 212 reads as "Mixed" weather.
        W(b, info, "Le Mans"); W(b, info + 104, 1); D(b, info + 212, 0.6);
        W(b, veh + 36, "Hypercar #50"); b[veh + 196] = 1;
        // b[128466] marks that the player has a car. b[128465] holds 2, the same slot that t is
        // computed for, in 1888-byte telemetry records starting at 128468.
        b[128465] = 2; b[128466] = 1;
        int t = 128468 + 2 * 1888;
        // The gear 3 at +352 reads as 4. The velocity (3, 0, -4) has length 5 m/s, which is 18
        // km/h.
        W(b, t + 352, 3); D(b, t + 356, 7200); D(b, t + 184, 3); D(b, t + 192, 0); D(b, t + 200, -4);
        // Byte +541 sets overheating, and the dent byte at +546 is the third of eight starting at
        // +544.
        D(b, t + 524, 55.5); D(b, t + 608, 90); D(b, t + 552, 100); D(b, t + 12, 130); b[t + 541] = 1; b[t + 546] = 2;
        W(b, t + 620, "Medium"); W(b, t + 776, 0.75f);
        // Wheel records start at t + 848 with a 260-byte stride, so this is the second wheel.
        int w1 = t + 848 + 260;
        // 172.369 kPa is 25 psi and 363.15 K is 90 °C, while the brake temperature of 450 reads
        // back unchanged. Byte +176 is the surface code and +177 the flat flag.
        D(b, w1 + 24, 450); D(b, w1 + 120, 172.369); D(b, w1 + 136, 363.15); b[w1 + 176] = 2; b[w1 + 177] = 1;
        var lmu = new LmuSharedMemoryReader(ReaderOptions.Raw);
        lmu.Load(b);

        Assert.Equal((0.75f, 55.5f, 90f, 100f, 130f), (lmu.VirtualEnergy, lmu.FuelLiters, lmu.FuelCapacity, lmu.LastImpactET, lmu.ElapsedTime));
        Assert.Equal(("Mixed", "Medium", true), (lmu.Weather, lmu.FrontTireCompoundName, lmu.Overheating));
        Assert.Equal([0, 0, 2, 0, 0, 0, 0, 0], lmu.DentLevels.Select(d => (int)d));
        Assert.Equal([0, 2, 0, 0], lmu.WheelSurface.Select(s => (int)s));
        Assert.Equal([false, true, false, false], lmu.WheelFlat);
        Assert.Equal(450f, lmu.BrakeTempsC[1]);
        var p = LmuSharedMemoryReader.ParsePhysics(b, t);
        Assert.Equal((4, 7200, 18f), (p.Gear, p.Rpms, p.SpeedKmh));
        Assert.Equal(25.0, p.WheelsPressure[1], 2);   // psi from kPa
        Assert.Equal(90.0, p.TyreTemp[1], 2);         // °C from K
        var scoring = LmuSharedMemoryReader.ParseScoring(b)!;
        Assert.Equal(("Le Mans", true, 90d), (scoring.Info.TrackName, scoring.Player!.IsPlayer, scoring.PlayerTelemetry!.FuelCapacity));

        // No second Load is called, yet the change shows at once: fuel and energy read -1 and
        // capacity reads 0 straight after the flag is cleared.
        b[128466] = 0;   // no player car
        Assert.Equal((-1f, -1f, 0f), (lmu.VirtualEnergy, lmu.FuelLiters, lmu.FuelCapacity));
    }

    [Fact]
    public void Rfactor2_scoring_buffer_gives_the_raw_opponents_the_merge_reads_and_the_time_left()
    {
        var b = new byte[RFactor2SharedMemoryReader.ScoringSize];
        // The scoring info begins at 12, and +104 holds the vehicle count.
        W(b, 12 + 104, 2);
        D(b, 12 + 68, 600.0); D(b, 12 + 76, 3600.0);   // mCurrentET, mEndET
        for (int i = 0; i < 2; i++)
        {
            // Vehicles start at 560 in 584-byte records. The id is at +0, laps is a short at +100,
            // and the X and Z doubles are at +264 and +280.
            int v = 560 + i * 584;
            W(b, v, 10 + i); W(b, v + 4, "Driver " + i); BitConverter.GetBytes((short)(4 + i)).CopyTo(b, v + 100);
            b[v + 196] = (byte)(i == 0 ? 1 : 0); b[v + 198] = (byte)i; b[v + 199] = (byte)(2 - i);   // mIsPlayer, mInPits, mPlace
            D(b, v + 264, 100.0 * i); D(b, v + 280, -50.0);
        }

        var e = new OpponentMergeService().MergeRf2(RFactor2SharedMemoryReader.ParseOpponents(b)).Entries;

        Assert.Equal(["Driver 0", "Driver 1"], e.Select(x => x.DriverName));
        // Index is the vehicle id, 11, not the slot number.
        Assert.Equal((11, 5, 100f, -50f), (e[1].Index, e[1].Laps, e[1].PosX, e[1].PosZ));
        // Car 0 is the player in second place, and car 1 leads while in the pits.
        Assert.Equal([(2, true, "track"), (1, false, "pitlane")], e.Select(x => (x.Position, x.IsPlayer, x.PitStatus)));
        // Time remaining is mEndET minus mCurrentET: 3600 − 600 = 3000 s.
        Assert.Equal(3000f, RFactor2SharedMemoryReader.ParseScoring(b)!.Info.SessionTimeRemaining);
    }

    [Fact]
    public void Hub_skips_games_whose_mapping_cannot_be_opened()
    {
        using var hub = new TelemetryHub();
        // Connect returns this message when the game cannot be reached, so the test assumes no
        // catalogued game is running on the machine.
        Assert.Equal((false, "Cannot connect. Is the game running?"), hub.Connect("acc"));
        hub.Start();
        Thread.Sleep(1200);   // two idle scans try every catalogued game
        // Failed scans are not loop errors: the hub stays disconnected and LastLoopError stays
        // null.
        Assert.Equal((false, GameStatus.Disconnected, null), (hub.IsConnected, hub.Status, hub.LastLoopError));
    }

    [Fact]
    public void Catalog_resolves_legacy_aliases_and_process_names()
    {
        // Old ids map to current ones, and an unknown id passes through unchanged.
        Assert.Equal(["acc", "ac1", "unknown"], new[] { "assettocorsac", "assettocorsa", "unknown" }.Select(GameCatalog.Canonicalize));
        // Process names resolve to game ids, and an unrelated process yields null.
        Assert.Equal(["ac1", "raccoroom", "lemansultimate", "acevo", null],
            new[] { "acs", "RRRE64", "LMU", "AssettoCorsaEVO", "notepad" }.Select(n => GameCatalog.FindByProcessName(n)?.Id));
        Assert.True(GameCatalog.FindByProcessName("rFactor2")!.IsExperimental);
        // Find returns the same Replay instance rather than a copy.
        Assert.Same(GameCatalog.Replay, GameCatalog.Find("replay"));
    }
}
