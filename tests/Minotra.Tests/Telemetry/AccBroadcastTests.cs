/*
 * Feeds hand-built broadcast packets to AccBroadcastService, either as hex strings in replay mode
 * or as UDP datagrams from a fake game on loopback. The tests then check the decoded session,
 * track and car state. They also check how OpponentMergeService combines those cars with the
 * graphics page into opponent entries. The builders write each field in wire order and width with
 * BinaryWriter, so the decoder must read exactly that sequence.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Talredex.Telemetry.Acc;
using Talredex.Telemetry.Mapping;
using Talredex.Telemetry.SharedMemory.Structs;
using Xunit;

namespace Minotra.Tests.Telemetry;

public class AccBroadcastTests
{
    // Packets as layouts.md §9 gives them: type byte, body; strings are u16 length + UTF-8.
    static byte[] Packet(byte type, Action<BinaryWriter> body)
    {
        // leaveOpen keeps the stream usable after the writer is disposed, and disposing the writer
        // first flushes every byte before ToArray.
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) { w.Write(type); body(w); }
        return ms.ToArray();
    }
    static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
    /// <summary>
    /// A lap record is a time in ms, two 16-bit fields, a split count of 3 with three split times,
    /// then four flag bytes. A time of 0 decodes as -1, as the current lap shows.
    /// </summary>
    static void Lap(BinaryWriter w, int ms)
    {
        w.Write(ms); w.Write((ushort)0); w.Write((ushort)0);
        w.Write((byte)3); w.Write(35000); w.Write(69000); w.Write(104000);
        w.Write(new byte[] { 0, 1, 0, 0 });
    }
    /// <summary>
    /// The registration reply is an int, two bytes and an empty string. The live test must send it
    /// before the service asks for the entry list and track.
    /// </summary>
    static byte[] Registration() => Packet(1, w => { w.Write(1); w.Write((byte)1); w.Write((byte)0); Str(w, ""); });
    static byte[] EntryList(int n) => Packet(4, w => { w.Write(1); w.Write((ushort)n); for (int i = 0; i < n; i++) w.Write((ushort)i); });
    /// <summary>
    /// Car 1 decodes as model "21" (car + 20), team "Team 1", race number 2 and one driver whose
    /// surname is "Racer1".
    /// </summary>
    static byte[] EntryCar(int car) => Packet(6, w =>
    {
        w.Write((ushort)car); w.Write((byte)(car + 20)); Str(w, "Team " + car); w.Write(car + 1);
        w.Write((byte)0); w.Write((byte)0); w.Write((ushort)826); w.Write((byte)1);
        Str(w, "Driver"); Str(w, "Racer" + car); Str(w, "DRV"); w.Write((byte)0); w.Write((ushort)826);
    });
    /// <summary>
    /// The track packet is the name, an int 7, and 4510, which the service reports as the length in
    /// metres.
    /// </summary>
    static byte[] Track() => Packet(5, w => { w.Write(1); Str(w, "barcelona"); w.Write(7); w.Write(4510); });
    static byte[] Realtime() => Packet(2, w =>
    {
        w.Write((ushort)30); w.Write((ushort)1); w.Write((byte)10); w.Write((byte)5); w.Write(3f); w.Write(3600f);
        w.Write(2); Str(w, "0"); Str(w, "TV Cockpit"); Str(w, "1"); w.Write((byte)0);
    });
    /// <summary>
    /// The raw gear byte 6 decodes as Gear 5 and location byte 2 as "pitlane". The three laps are
    /// best, last and current.
    /// </summary>
    static byte[] CarUpdate(int car, int kmh, int position, float spline, int deltaMs) => Packet(3, w =>
    {
        w.Write((ushort)car); w.Write((ushort)0); w.Write((byte)1); w.Write((byte)6);
        w.Write(500f); w.Write(200f); w.Write(0.5f); w.Write((byte)2);
        w.Write((ushort)kmh); w.Write((ushort)position); w.Write((ushort)position); w.Write((ushort)position);
        w.Write(spline); w.Write((ushort)3); w.Write(deltaMs);
        Lap(w, 103200); Lap(w, 104000); Lap(w, 0);   // best, last, current
    });

    static AccBroadcastService Replay(params byte[][] packets)
    {
        // The service is constructed with true and fed only through IngestPacket, each packet as a
        // hex string.
        var svc = new AccBroadcastService(true);
        foreach (var p in packets) svc.IngestPacket(Convert.ToHexString(p));
        return svc;
    }

    [Fact]
    public void Replay_decodes_the_fixture_packets_tolerating_trailing_bytes_and_rejecting_short_ones()
    {
        // The realtime packet carries three stray bytes after its body, which decoding must
        // ignore.
        using var svc = Replay(Registration(), EntryList(3), EntryCar(0), EntryCar(1), EntryCar(2), Track(),
            [.. Realtime(), 0x11, 0x22, 0x33], CarUpdate(1, 170, 2, 0.45f, 300));
        svc.LogPackets = true;
        // Nine bytes hold the type, the int, the name's length and two of its nine characters, so
        // decoding fails and sets LastError.
        svc.IngestPacket(Convert.ToHexString(Track()[..9]));

        Assert.True(svc.IsConnected);
        Assert.Equal(("barcelona", 4510f), (svc.TrackName, svc.TrackLengthM));
        var rt = svc.LastRealtimeUpdate;
        Assert.Equal((1, 10, 5, 2, "TV Cockpit"), (rt.SessionIndex, rt.SessionType, rt.Phase, rt.FocusedCarIndex, rt.ActiveCamera));
        var car = svc.GetAllCars()[1];
        Assert.Equal(("Driver", "Racer1", "21", "Team 1", 2), (car.DriverName, car.DriverSurname, car.CarModel, car.TeamName, car.RaceNumber));
        Assert.Equal(["Driver Racer1"], car.AllDrivers);
        Assert.Equal((2, 170f, 2, 0.45f, 300, 5, "pitlane"), (car.Position, car.SpeedKmh, car.TrackPosition, car.SplinePosition, car.DeltaMs, car.Gear, car.PitStatus));
        // 104000 ms and 103200 ms are reported in seconds.
        Assert.Equal((104f, 103.2f, -1f), (car.LastLapTime, car.BestLapTime, car.CurrentLapTime));
        Assert.NotEmpty(svc.LastError);                 // the cut track packet
        // Logging starts with the registration, entry list, cars and track already received.
        Assert.Equal([1, 4, 6, 6, 6, 5, 5], svc.DrainPackets().Select(p => p.Packet[0]));
        // The count is the eight replayed packets plus the cut one.
        Assert.Equal(9, svc.MessageCount);
    }

    [Fact]
    public async Task Live_client_registers_with_the_game_on_loopback_and_decodes_its_datagrams()
    {
        // Port 0 lets the system pick a free port, and the service is then pointed at that port.
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var svc = new AccBroadcastService(false, "Engineer", "pw", ((IPEndPoint)game.Client.LocalEndPoint!).Port);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        var register = await game.ReceiveAsync(timeout.Token);
        Assert.Equal(new byte[] { 1, 4 }, register.Buffer[..2]);
        Assert.Contains("Engineer", Encoding.UTF8.GetString(register.Buffer));
        // The registration must arrive from the port the service reports as bound.
        Assert.Equal(svc.BoundPort, register.RemoteEndPoint.Port);
        await game.SendAsync(Registration(), register.RemoteEndPoint);
        var requests = new[] { (await game.ReceiveAsync(timeout.Token)).Buffer[0], (await game.ReceiveAsync(timeout.Token)).Buffer[0] };
        Assert.Equal(new byte[] { 10, 11 }, requests);    // entry list, track data

        foreach (var p in new[] { EntryList(2), EntryCar(0), EntryCar(1), Track(), CarUpdate(1, 170, 2, 0.45f, 300) })
            await game.SendAsync(p, register.RemoteEndPoint);
        // Polls every 20 ms until the track and car 1's position have arrived. The 10 s token
        // cancels the delay and fails the test if they never do.
        while (!(svc.TrackName == "barcelona" && svc.GetAllCars() is [_, { Position: 2 }]))
            await Task.Delay(20, timeout.Token);

        Assert.True(svc.IsConnected);
        Assert.Equal("Racer1", svc.GetAllCars()[1].DriverSurname);
    }

    [Fact]
    public void Merge_turns_broadcast_cars_into_opponents_with_game_and_estimated_gaps()
    {
        // Car 2 is the player; car 3 has the game's delta, cars 0 and 1 only spline and speed.
        using var svc = Replay(EntryList(4), EntryCar(0), EntryCar(1), EntryCar(2), EntryCar(3), Track(),
            CarUpdate(0, 180, 1, 0.50f, 0), CarUpdate(1, 180, 2, 0.45f, 0), CarUpdate(2, 180, 3, 0.40f, 0),
            CarUpdate(3, 180, 4, 0.30f, 2500));
        // The graphics page makes car 2 the player, and slot i holds id i at X = 100 × (i + 1).
        var acc = new AccGraphics { CarCoordinates = new AccCoordinates[60], CarIDs = new int[60], PlayerCarID = 2 };
        for (int i = 0; i < 4; i++) { acc.CarCoordinates[i] = new AccCoordinates { X = 100f * (i + 1), Z = -50f }; acc.CarIDs[i] = i; }

        var section = new OpponentMergeService().MergeAcc(svc.GetAllCars(),
            OpponentMergeService.BuildAccGraphicsDict(acc), acc.PlayerCarID, svc.TrackLengthM);

        // The player's car 2 is left out of the entries.
        Assert.Equal([0, 1, 3], section.Entries.Select(e => e.Index));
        var (leader, second, timed) = (section.Entries[0], section.Entries[1], section.Entries[2]);
        // Slot 1 supplies X 200 and Z -50, and the spline value 0.45 becomes 45 percent.
        Assert.Equal(("Driver Racer1", 2, 45f, 200f, -50f), (second.DriverName, second.Position, second.TrackPositionPercent, second.PosX, second.PosZ));
        Assert.Equal((0f, 0f), (leader.GapToAhead, leader.GapToLeader));
        // 5% of 4510 m at 50 m/s.
        Assert.Equal(4.51f, second.GapToAhead, 3);
        Assert.Equal(4.51f, second.GapToLeader, 3);
        // Car 3's 2500 ms game delta gives 2.5 s to the leader, and its gap ahead stays 0.
        Assert.Equal((2.5f, 0f), (timed.GapToLeader, timed.GapToAhead));
        Assert.True(section.BroadcastEnabled);

        // Without broadcast cars the player is dropped by garage id, not by slot index.
        (acc.CarIDs[1], acc.CarIDs[2]) = (2, 7);
        // Slot 1 now holds id 2 and is dropped. Slot 2 holds id 7 and is still reported under slot
        // index 2.
        Assert.Equal([0, 2, 3], new OpponentMergeService().MergeAcc([], OpponentMergeService.BuildAccGraphicsDict(acc), 2, svc.TrackLengthM).Entries.Select(e => e.Index));
    }
}
