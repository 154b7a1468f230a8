/*
 * Builds a scoring block and a driver table by hand and parses them with LmuScoringParser and
 * R3eDriverParser. The tests then check how OpponentMergeService derives flags, class ranks, gaps
 * and sector times from the parsed rows.
 */
using Talredex.Telemetry.Mapping;
using Talredex.Telemetry.SharedMemory;
using Xunit;
using static Minotra.Tests.Telemetry.SnapshotMapperTests;

namespace Minotra.Tests.Telemetry;

public class SharedMemoryParserTests
{
    static void D(byte[] b, int off, double v) => BitConverter.GetBytes(v).CopyTo(b, off);

    [Fact]
    public void Lmu_scoring_block_parses_and_merges_into_flagged_class_ranked_opponents()
    {
        const int info = 1632, veh = 2192, stride = 584;
        var b = new byte[veh + 3 * stride];
        // In the info block: session 10 is at +64, lap length 7000 at +88, vehicle count at +104
        // and phase 5 at +108. Sector flag bytes start at +110, weather is at +220 and time left
        // at +340.
        W(b, info, "Spa"); W(b, info + 64, 10); D(b, info + 88, 7000); W(b, info + 104, 3);
        b[info + 108] = 5; b[info + 111] = 1; D(b, info + 220, 0.5); W(b, info + 340, 1800f);
        (string Driver, string Class, byte Place, double LapDist, byte Finish, byte Flag, bool Yellow)[] cars =
        [
            ("Alice", "Hypercar", 2, 3500, 0, 6, false),
            ("Bob", "Hypercar", 1, 7000, 1, 0, true),
            ("Cid", "LMGT3", 3, 1000, 2, 6, true),
        ];
        for (int i = 0; i < cars.Length; i++)
        {
            int o = veh + i * stride;
            W(b, o + 4, cars[i].Driver); W(b, o + 36, "Car " + i); W(b, o + 200, cars[i].Class);
            // +103 is the finish status and +199 the overall place. +504 and +505 hold the flag
            // and yellow bytes.
            D(b, o + 104, cars[i].LapDist); b[o + 103] = cars[i].Finish; b[o + 199] = cars[i].Place;
            b[o + 504] = cars[i].Flag; b[o + 505] = (byte)(cars[i].Yellow ? 1 : 0);
        }
        b[veh + 196] = 1;           // Alice is the player
        b[veh + 2 * stride + 198] = 1; // Cid is in the pits

        var scoring = LmuScoringParser.Parse(b, b.Length, -1, 0, 0, -1)!;
        Assert.Equal(("Spa", 10, 7000d, 3, (byte)5, 1800f), (scoring.Info.TrackName, scoring.Info.Session, scoring.Info.LapDistM,
            scoring.Info.NumVehicles, scoring.Info.GamePhase, scoring.Info.SessionTimeRemaining));
        // Only the second sector byte was set.
        Assert.Equal([0, 1, 0], scoring.Info.SectorFlags.Select(f => (int)f));
        Assert.Equal(("Alice", "Rain"), (scoring.Player!.DriverName, scoring.Weather));

        var e = new OpponentMergeService().MergeLmu(scoring).Entries;
        // Finish status overrides the flag byte: the third car's flag byte 6 still reads Retired,
        // and a finish status of 1 reads Checkered.
        Assert.Equal(["Blue", "Checkered", "Retired"], e.Select(x => x.Flag));
        // Place is re-ranked within each class, so the only car in its class is first.
        Assert.Equal([2, 1, 1], e.Select(x => x.PositionInClass));
        // 3500 m of a 7000 m lap is 50 percent.
        Assert.Equal((50f, "pitlane"), (e[0].TrackPositionPercent, e[2].PitStatus));
    }

    [Fact]
    public void R3e_driver_entries_parse_and_merge_with_accumulated_gaps()
    {
        // The driver table starts at 2012, with 328 bytes per driver.
        const int start = 2012, size = 328;
        var b = new byte[start + 3 * size];
        for (int i = 0; i < 3; i++)
        {
            int o = start + i * size;
            W(b, o, "Driver " + i); W(b, o + 68, 5); W(b, o + 92, 10 + i); W(b, o + 132, i + 1);
            W(b, o + 144, 0.25f); W(b, o + 148, 12f * i); W(b, o + 212, i * 0.4f + 0.4f); W(b, o + 252, 50f);
            // Sector times are cumulative at 30, 65 and 100 s, and the merge reports them split as
            // 30, 35 and 35.
            W(b, o + 188, 30f); W(b, o + 192, 65f); W(b, o + 196, 100f); W(b, o + 308, 1f);
        }
        W(b, start + 2 * size + 224, 1);   // the third car is in the pit lane
        var drivers = new List<R3eDriverEntry>();

        // 11 matches the id written at +92 for the second driver, which is the one flagged as
        // player.
        R3eDriverParser.Parse(b, start, size, 3, 0, 11, drivers);

        Assert.Equal(("Driver 1", true, 2, "Class 5", 12f, 1f), (drivers[1].Name, drivers[1].IsPlayer, drivers[1].Place,
            drivers[1].ClassName, drivers[1].PosX, drivers[1].Yaw));
        var e = new OpponentMergeService().MergeR3e(drivers).Entries;
        // Each car's value at +212 (0.4, 0.8 and 1.2) is its gap to the car ahead. The leader's
        // value is dropped and the rest accumulate: 0.8, then 0.8 + 1.2 = 2.0.
        Assert.Equal([0f, 0.8f, 2.0f], e.Select(x => x.GapToLeader));
        // Gap to player subtracts the player's 0.8, giving 0 − 0.8 and 2.0 − 0.8.
        Assert.Equal(-0.8f, e[0].GapToPlayer, 3);
        Assert.Equal(1.2f, e[2].GapToPlayer, 3);
        Assert.Equal([30f, 35f, 35f], e[0].LastSectors!);
        // 50 m/s is 180 km/h, and 0.25 of the lap is 25 percent.
        Assert.Equal((180f, 25f, "pitlane"), (e[0].SpeedKmh, e[0].TrackPositionPercent, e[2].PitStatus));
    }
}
