/*
 * Checks that SnapshotMapper turns raw shared-memory pages into player and session sections, and
 * that a snapshot flattens with its metadata keys first. Test pages are built as zeroed byte
 * arrays with values written at fixed offsets, or by marshalling a filled AccGraphics struct. Read
 * then copies a page into the struct type that Map takes. One case feeds only the ACC physics and
 * graphics pages, and another feeds only the Evo graphics and static pages, so each mapping path
 * is tested on its own.
 */
using System.Runtime.InteropServices;
using System.Text;
using Talredex.Telemetry.Mapping;
using Talredex.Telemetry.SharedMemory.Structs;
using Talredex.Telemetry.Snapshot;
using Xunit;

namespace Minotra.Tests.Telemetry;

public class SnapshotMapperTests
{
    /// <summary>
    /// Pins the array so the GC cannot move it while PtrToStructure copies out of it; the array
    /// must span at least Marshal.SizeOf&lt;T&gt;() bytes.
    /// </summary>
    internal static T Read<T>(byte[] page) where T : struct
    {
        var h = GCHandle.Alloc(page, GCHandleType.Pinned);
        try { return Marshal.PtrToStructure<T>(h.AddrOfPinnedObject()); }
        finally { h.Free(); }
    }

    /// <summary>
    /// Byte order follows BitConverter, which is the machine's own order.
    /// </summary>
    internal static void W(byte[] b, int off, float v) => BitConverter.GetBytes(v).CopyTo(b, off);
    internal static void W(byte[] b, int off, int v) => BitConverter.GetBytes(v).CopyTo(b, off);
    /// <summary>
    /// Writes no terminator or padding, so the string ends at the array's existing zero bytes.
    /// </summary>
    internal static void W(byte[] b, int off, string s) => Encoding.UTF8.GetBytes(s).CopyTo(b, off);

    /// <summary>ACC's graphics page as AccFixtureGenerator builds it: the struct, marshalled to bytes.</summary>
    internal static byte[] AccGraphicsPage(AccGraphics g)
    {
        var bytes = new byte[Marshal.SizeOf<AccGraphics>()];
        var h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        // fDeleteOld is false because the buffer is new and all zeros, so there is no old content
        // to release.
        try { Marshal.StructureToPtr(g, h.AddrOfPinnedObject(), false); }
        finally { h.Free(); }
        return bytes;
    }

    [Fact]
    public void Acc_pages_map_into_player_and_session_and_corrupt_floats_become_zero()
    {
        // The 800-byte physics page at the generator's offsets.
        var ph = new byte[800];
        W(ph, 12, 42f); W(ph, 16, 4); W(ph, 20, 6200); W(ph, 28, 170f);
        W(ph, 208, float.NaN);                    // heading
        W(ph, 152 + 8, float.PositiveInfinity);   // rear-left core temperature
        W(ph, 248, 1); W(ph, 300, 0.4f); W(ph, 712, 88f); W(ph, 780, 1);
        for (int i = 0; i < 4; i++) { W(ph, 120 + i * 4, 0.05f); W(ph, 348 + i * 4, 300f + i); W(ph, 716 + i * 4, 800f); }
        var page = AccGraphicsPage(new AccGraphics
        {
            Status = 2, SessionIndex = 1, CompletedLaps = 3, Position = 4, LastTime = 105000, BestTime = 102500,
            SessionTimeLeft = 3588f, IsInPitLane = 1, NumberOfLaps = 12, TyreCompound = "Dry",
            CarCoordinates = new AccCoordinates[60], CarIDs = new int[60], PlayerCarID = 3,
            FuelXLap = 2.4f, UsedFuel = 7.2f, TrackStatus = "Green", CurrentTyreSet = 1, RainIntensity = 1,
            RainIntensityIn10min = 3, GapAhead = 2500, GapBehind = 1800, DriverStintTimeLeft = 1_800_000, DriverStintTotalTimeLeft = 3_600_000,
        });
        // Pins the marshalled size and two field offsets to the public layout, so the byte offsets
        // used here stay valid.
        Assert.Equal(1588, page.Length);
        Assert.Equal(3, BitConverter.ToInt32(page, 1216));      // playerCarID at its public offset
        Assert.Equal(1800, BitConverter.ToInt32(page, 1584));   // gapBehind, the last field

        // Both Evo pages are passed as null, so only the ACC physics and graphics path feeds the
        // result.
        var (p, s) = SnapshotMapper.Map(Read<SPageFilePhysicsEvo>(ph), null, null, Read<AccGraphics>(page));

        Assert.Equal((170f, 4, 6200f, 42f, 88f), (p.SpeedKmh, p.Gear, p.Rpms, p.Fuel, p.WaterTemp));
        Assert.Equal(0.4f, p.YawRate);
        Assert.True(p.PitLimiterOn && p.IsEngineRunning && p.InPitLane);
        Assert.Equal((303f, 800f, 0.05f), (p.BrakeTemp[3], p.BrakeTorque[0], p.Tyres.TyreWear[1]));
        Assert.Equal((0f, 0f), (p.Heading, p.Tyres.TyreCoreTemperature[2]));
        // Gaps come in as milliseconds: GapAhead 2500 becomes 2.5 and GapBehind 1800 becomes 1.8.
        Assert.Equal((2.5f, 1.8f, 2.4f, 7.2f), (p.GapAhead, p.GapBehind, p.FuelPerLap, p.UsedFuel));
        Assert.Equal((3, 4, 105000, 102500), (p.CompletedLaps, p.Position, p.LastLapTimeMs, p.BestLapTimeMs));
        Assert.Equal(("Dry", 1, "Green"), (p.Tyres.Compound, p.Tyres.TyreSet, p.TrackStatus));
        // SessionTimeLeft 3588 becomes 3.588, and RainIntensity 1 is expected to read as "Mixed".
        Assert.Equal((1, 12, 3.588f, "Mixed", 3), (s.SessionIndex, s.TotalLaps, s.SessionTimeLeft, s.Weather, s.RainIn10Min));
        // Stint times of 1_800_000 and 3_600_000 ms become 1800 and 3600 seconds.
        Assert.Equal((1800f, 3600f), (s.DriverStintTimeLeftS, s.DriverTotalTimeLeftS));
    }

    [Fact]
    public void Evo_graphics_and_static_pages_map_tyres_session_and_track()
    {
        var g = new byte[4900];
        W(g, 4, 2);
        W(g, 220 + 8, 26.5f); W(g, 220 + 12, 85f); W(g, 220 + 16, 410f); W(g, 220 + 36, "Soft");
        W(g, 988 + 12, 88f);
        W(g, 2388, 2); W(g, 2392, 18); W(g, 2396, 98765); W(g, 2404, 1);
        // The 90000 written here comes back as 90 in both p.SessionTimeLeft and s.SessionTimeLeft.
        W(g, 2476 + 48, 90000); W(g, 2476 + 68, 20);
        W(g, 3020, "Ann"); W(g, 3053, "Lee"); g[3120] = 1; W(g, 3844, 1.5f);
        var st = new byte[208];
        W(st, 32, 2); W(st, 36, "Free Practice"); W(st, 136, "monza"); W(st, 169, "gp"); W(st, 204, 5793f);

        var (p, s) = SnapshotMapper.Map(null, Read<SPageFileGraphicEvo>(g), Read<SPageFileStaticEvo>(st), null);

        Assert.Equal((85f, 88f, 26.5f, 410f), (p.Tyres.TyreTemp[0], p.Tyres.TyreTempO[3], p.Tyres.WheelsPressure[0], p.BrakeTemp[0]));
        // The two name fields are joined with one space: "Ann" and "Lee" give "Ann Lee".
        Assert.Equal(("Soft", "Ann Lee", "Blue"), (p.Tyres.Compound, p.DriverName, p.Flag));
        Assert.Equal((2, 18, 98765, 1.5f, 90f), (p.Position, p.TotalDrivers, p.LastLapTimeMs, p.GapAhead, p.SessionTimeLeft));
        Assert.True(p.InPitLane);
        Assert.Equal(("monza", "gp", 5793f, 20, 90f), (s.TrackName, s.TrackConfiguration, s.TrackLengthM, s.TotalLaps, s.SessionTimeLeft));
        Assert.Equal("Practice", s.SessionType);   // a known session name wins over the race code
    }

    [Fact]
    public void Flat_export_starts_with_the_metadata_and_names_the_status_as_the_hub_does()
    {
        var ts = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var flat = new TelemetrySnapshot("acc", ts, GameStatus.Running, false, new PlayerSection(), new SessionSection(),
            new OpponentSection(), 7).ToFlat();

        // The int frame 7 comes back boxed as 7L, and GameStatus.Running is named "Live".
        Assert.Equal(new object[] { "acc", ts, 7L, "Live" }, new[] { flat["_game"], flat["_ts"], flat["_frame"], flat["_status"] });
    }
}
