/*
 * Drives the application's telemetry hub with replayed NDJSON fixtures built from the synthetic
 * ACC generator. It checks three things: the snapshots the hub publishes, the fixture it records
 * during a replay, and its errors for a missing or damaged fixture. SyntheticFixture writes a
 * generated fixture to a fresh temporary folder, with timestamps divided so it plays faster.
 * WaitUntil polls a condition for up to 30 seconds by default. The tests start the hub, connect it
 * to the replay and wait until the replay disconnects at its end, then assert on what was
 * gathered.
 */
using System.Collections.Concurrent;
using Talredex.Telemetry.Snapshot;
using Telemetry.Core.Hub;
using Telemetry.Core.Replay;
using Xunit;

namespace Minotra.Tests.Core;

public class ReplayHubTests
{
    /// <summary>AccFixtureGenerator's fixture (or its first frames), played <paramref name="faster"/> times faster.</summary>
    internal static string SyntheticFixture(int frames = 1260, int faster = 5)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("minotra-replay-").FullName, "roundabout.ndjson");
        TelemetryFixture.Write(path, new FixtureHeader(1, "acc", "roundabout", "", "synthetic"),
            AccFixtureGenerator.Generate().Take(frames).Select(f => f with { TMs = f.TMs / faster }));
        return path;
    }

    internal static void WaitUntil(Func<bool> done, int ms = 30_000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(20);
        // done is checked once more after the loop, so a condition met right at the deadline still
        // passes. Otherwise the test fails with "timed out".
        Assert.True(done(), "timed out");
    }

    [Fact]
    public void Synthetic_fixture_replays_through_the_hub_into_snapshots()
    {
        using var hub = new AppTelemetryHub { AutoDetect = false };
        var snaps = new ConcurrentQueue<TelemetrySnapshot>();
        int sessions = 0;
        // Handlers are attached before Start and Connect so every replayed snapshot is collected.
        // ConcurrentQueue and Interlocked let them run on the hub's thread while the test reads
        // afterwards.
        hub.SnapshotPublished += snaps.Enqueue;
        hub.SessionChanged += () => Interlocked.Increment(ref sessions);
        hub.Start();

        var (ok, msg) = hub.Connect("replay", SyntheticFixture());
        Assert.True(ok, msg);
        WaitUntil(() => !hub.IsConnected); // the replay disconnects at its end

        var all = snaps.ToList();
        Assert.All(all, s => Assert.Equal("replay", s.GameId));
        // Some snapshot during the run reached ten laps; the last one comes after the session
        // reset.
        Assert.True(all.Max(s => s.Player.CompletedLaps) >= 10);
        // The session switch at frame 1180 restarts laps and fuel.
        Assert.Equal(1, sessions);
        Assert.Equal(("barcelona", 1, 0, 90f), (all[^1].Session.TrackName, all[^1].Session.SessionIndex, all[^1].Player.CompletedLaps, all[^1].Player.Fuel));
        // The replay's player is named from the broadcast, as ACC's is.
        Assert.Equal("Driver Player", all[^1].Player.DriverName);
        Assert.Equal(["Driver Player"], all[^1].Player.CarDrivers);
        // Pit stop: in the lane at 35 km/h, refuelled to 30 l, then back out burning fuel.
        var pit = all.Where(s => s.Player.InPitLane).ToList();
        Assert.NotEmpty(pit);
        Assert.All(pit, s => Assert.True(s.Player.SpeedKmh == 35f && s.Player.Fuel <= 30f));
        // SkipWhile starts the search at the first pit-lane snapshot, so only frames after the
        // stop count.
        Assert.Contains(all.SkipWhile(s => !s.Player.InPitLane), s => !s.Player.InPitLane && s.Player.Fuel < 30f);
        // Opponents: the broadcast's ten cars less the player's.
        var opp = all[^1].Opponents!;
        Assert.Equal(AccFixtureGenerator.CarCount - 1, opp.Entries.Count);
        Assert.DoesNotContain(opp.Entries, e => e.CarId == AccFixtureGenerator.PlayerCarIndex);
        Assert.Equal(("Driver Racer0", "Apex Racing"), opp.Entries.Where(e => e.CarId == 0).Select(e => (e.DriverName, e.TeamName)).Single());
    }

    [Fact]
    public void A_replay_is_recorded_to_a_fixture_that_reads_back_from_zero()
    {
        using var hub = new AppTelemetryHub { AutoDetect = false };
        // Before Connect, recording is refused with "Not connected" and stopping returns an empty
        // path.
        Assert.Equal((false, "Not connected"), hub.StartRecording("none"));
        Assert.Equal("", hub.StopRecording());
        hub.Start();
        Assert.True(hub.Connect("replay", SyntheticFixture(150)).ok);
        WaitUntil(() => hub.Broadcast?.TrackName == "barcelona");   // the handshake came before the recording

        Assert.True(hub.StartRecording("rec").ok);
        Assert.True(hub.IsRecording);
        WaitUntil(() => !hub.IsConnected);
        var path = hub.StopRecording();
        try
        {
            // The file name takes the hub's game id, replay, rather than the fixture header's acc.
            Assert.Matches(@"replay_rec_.*\.ndjson$", path);
            var read = TelemetryFixture.Read(path);
            Assert.Equal(0, read.CorruptLines);
            Assert.Equal(("replay", "rec", "live"), (read.Header!.Game, read.Header.Name, read.Header.Source));
            Assert.True(read.Frames.Count > 5);
            // Recording started mid-replay, yet the first frame is rebased to zero and times never
            // go backwards.
            Assert.Equal(0, read.Frames[0].TMs);
            Assert.True(read.Frames.Zip(read.Frames.Skip(1)).All(p => p.First.TMs <= p.Second.TMs));
            Assert.All(read.Frames, f => Assert.Equal(800, Convert.FromBase64String(f.Physics!).Length));
            // Realtime car updates (type 3) ride along with the pages.
            Assert.Contains(read.Frames.SelectMany(f => f.Broadcast ?? []), p => p.Payload.StartsWith("03"));
            Assert.False(hub.IsRecording);
            // Played back, the recording still knows the cars and the track.
            using var replay = new ReplayTelemetrySource(path, 1000);
            Assert.True(replay.TryConnect());
            // Drains the replay so the broadcast state read below reflects every recorded frame.
            while (replay.TryReadFrame() is not null) { }
            var car = replay.Broadcast.GetAllCars()[0];
            Assert.Equal(("barcelona", 4510f, "Racer0", "Apex Racing"), (replay.Broadcast.TrackName, replay.Broadcast.TrackLengthM, car.DriverSurname, car.TeamName));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Replay_errors_missing_fixture_corrupt_lines_and_short_pages()
    {
        using var hub = new AppTelemetryHub { AutoDetect = false };
        // A missing file fails Connect with a message rather than throwing, and the hub stays
        // disconnected.
        var (ok, msg) = hub.Connect("replay", "/no/such/fixture.ndjson");
        Assert.False(ok);
        Assert.StartsWith("Cannot load fixture", msg);
        Assert.False(hub.IsConnected);

        // Pages whose base64 is long enough but whose bytes are short of the layout are skipped.
        var path = Path.Combine(Directory.CreateTempSubdirectory("minotra-replay-").FullName, "short.ndjson");
        TelemetryFixture.Write(path, new FixtureHeader(1, "acc", "short", "", "live"),
            [new TelemetryFrameDump(0, Convert.ToBase64String(new byte[700]), null, Convert.ToBase64String(new byte[400]), null)]);
        // This trailing line is not JSON and is counted as one corrupt line.
        File.AppendAllText(path, "garbage\n");
        using var source = new ReplayTelemetrySource(path);

        Assert.True(source.TryConnect());
        // The fixture still connects; LastError only reports how many lines were skipped.
        Assert.Equal("Fixture loaded with 1 corrupt line(s) skipped", source.LastError);
        var frame = source.TryReadFrame()!;
        Assert.True(frame.IsNew);
        Assert.Equal((null, null), (frame.Physics, frame.Static));
        Assert.Null(source.TryReadFrame()); // end of fixture
        // Reading past the last frame disconnects the source.
        Assert.False(source.IsConnected);
    }
}
