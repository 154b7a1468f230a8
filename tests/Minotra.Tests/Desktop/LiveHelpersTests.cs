using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Minotra.Tests.Core;
using Talredex.Telemetry.SharedMemory.Structs;
using Telemetry.Core.Hub;
using Telemetry.Core.Replay;
using Xunit;

namespace Minotra.Tests.Desktop;

/// <summary>One replay of the synthetic fixture, made a race, with car #3 4 m beside the player
/// from frame 600 on; the helpers under test listen to it as the app's own hub feeds them.</summary>
public sealed class LiveHelpersReplay : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("minotra-helpers-").FullName;
    public readonly ConcurrentQueue<RemoteSpotterState> Radar = new();
    public readonly ConcurrentQueue<(LiveExtrasState State, bool InPit)> Extras = new();
    public readonly AppTelemetryHub Hub = new() { AutoDetect = false };
    public readonly RemoteSpotterService Spotter;
    public int Published;

    public LiveHelpersReplay()
    {
        int session = (int)Marshal.OffsetOf<AccGraphics>(nameof(AccGraphics.Session));
        int coords = (int)Marshal.OffsetOf<AccGraphics>(nameof(AccGraphics.CarCoordinates));
        var frames = AccFixtureGenerator.Generate().Select((f, i) =>
        {
            var g = Convert.FromBase64String(f.Graphics!);
            BitConverter.TryWriteBytes(g.AsSpan(session), 2); // ACC's race session
            int me = coords + AccFixtureGenerator.PlayerCarIndex * 12, car = coords + 2 * 12;
            if (i >= 600)
            {
                BitConverter.TryWriteBytes(g.AsSpan(car), BitConverter.ToSingle(g, me) * 1.004f);
                BitConverter.TryWriteBytes(g.AsSpan(car + 8), BitConverter.ToSingle(g, me + 8) * 1.004f);
            }
            return f with { TMs = f.TMs / 3, Graphics = Convert.ToBase64String(g) };
        });
        var path = Path.Combine(Dir, "race.ndjson");
        TelemetryFixture.Write(path, new FixtureHeader(1, "acc", "race", "", "synthetic"), frames);

        // A lap log the recorder can't read: every snapshot still reaches the listeners after it.
        Hub.SnapshotPublished += _ => Interlocked.Increment(ref Published);
        var lockedDir = Directory.CreateDirectory(Path.Combine(Dir, "locked")).FullName;
        using var lockedLog = File.Open(Path.Combine(lockedDir, LapRecorder.FileNameFor(DateTime.Now)), FileMode.Create, FileAccess.Write, FileShare.None);
        using var locked = new LapRecorder(Hub, lockedDir, includeReplay: true);
        using var laps = new LapRecorder(Hub, Path.Combine(Dir, "laps"), includeReplay: true);
        using var skipped = new LapRecorder(Hub, Path.Combine(Dir, "app"));
        using var engine = new LiveStrategyEngine(Hub, null, null, new CalibrationStore(Dir));
        using var extras = new LiveExtras(Hub, engine, Path.Combine(Dir, "tracks"));
        extras.Changed += () => Extras.Enqueue((extras.State, Hub.Latest?.Player.InPitLane == true));
        Spotter = new RemoteSpotterService(Hub);
        Hub.SnapshotPublished += _ => Radar.Enqueue(Spotter.Latest);
        Hub.Start();
        Assert.True(Hub.Connect("replay", path).ok);
        ReplayHubTests.WaitUntil(() => !Hub.IsConnected);
    }

    public void Dispose()
    {
        Spotter.Dispose();
        Hub.Dispose();
        Directory.Delete(Dir, true);
    }
}

/// <summary>The replay runs alone, after the others: its laps, pit visit and radar need a steady clock.</summary>
[CollectionDefinition(nameof(LiveHelpersTests), DisableParallelization = true)]
public class LiveHelpersCollection;

[Collection(nameof(LiveHelpersTests))]
public class LiveHelpersTests(LiveHelpersReplay replay) : IClassFixture<LiveHelpersReplay>
{
    [Fact]
    public void Lap_log_writes_one_line_per_completed_lap_with_its_time_and_fuel()
    {
        var rows = Directory.GetFiles(Path.Combine(replay.Dir, "laps"), "laps-*.jsonl")
            .SelectMany(File.ReadAllLines).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        // Laps 1-11 of the first session (the second ends before its first lap); the stop at
        // frame 480 refuels to 30 l, and laps 5 and 6 touch the pit lane.
        double[] fuel = [87.6, 85.2, 82.8, 80.4, 27.6, 25.2, 22.8, 20.4, 18, 15.6, 13.2];
        Assert.Equal(fuel.Select((f, i) => (i + 1, 105000, f, i is 4 or 5, "replay")),
            rows.Select(r => (r.GetProperty("lap").GetInt32(), r.GetProperty("lapTimeMs").GetInt32(),
                r.GetProperty("fuel").GetDouble(), r.GetProperty("inPit").GetBoolean(), r.GetProperty("game").GetString()!)));
        // The app's own recorder leaves replays out of the lap log.
        Assert.Empty(Directory.GetFiles(Path.Combine(replay.Dir, "app")));
        Assert.Equal(replay.Published, replay.Radar.Count);
    }

    [Fact]
    public void Extras_learn_the_track_outline_and_predict_the_rejoin_after_the_stop()
    {
        var states = replay.Extras.ToList();
        var last = states[^1].State;
        Assert.Equal("barcelona Grand Prix", last.Track);
        Assert.True(last.OutlineCoverage > 0.2, $"coverage {last.OutlineCoverage}");
        // The learnt outline is kept for the next visit to the circuit.
        var saved = TrackOutline.FromJson(File.ReadAllText(Path.Combine(replay.Dir, "tracks", "barcelona Grand Prix.json")));
        Assert.True(saved.Coverage >= last.OutlineCoverage);
        Assert.Contains(last.Cars, c => c.IsPlayer);
        // Back on track after the stop, the rejoin is predicted against the field.
        var after = states.SkipWhile(s => !s.InPit).SkipWhile(s => s.InPit).ToList();
        Assert.NotEmpty(after);
        Assert.All(after, s => Assert.Matches(@"^P\d+", s.State.RejoinText));
    }

    [Fact]
    public void Remote_spotter_radar_lists_the_car_beside_the_player()
    {
        var seen = replay.Radar.ToList();
        // Before frame 600 the nearest car is 500 m away: the radar is clear.
        Assert.Contains(seen, s => s is { Connected: true, CurrentAlert: "Clear", CurrentColor: "Clear", Blips.Count: 0 });
        var beside = seen.First(s => s.Blips.Count > 0);
        var blip = Assert.Single(beside.Blips);
        Assert.Equal("Driver Racer2", blip.Name);
        Assert.InRange(Math.Abs(blip.RightM), 3, 5);
        Assert.InRange(blip.AheadM, -1.5, 1.5);
        Assert.StartsWith("Incoming from the ALONGSIDE 4m", beside.CurrentAlert);
        Assert.Equal("StandbyLeft", beside.CurrentColor);
        Assert.Equal("Clear", beside.Alerts[^1]);
    }
}

public class SideBySideSpotterTests
{
    [Fact]
    public void A_car_alongside_is_called_once_held_to_7_m_and_cleared()
    {
        var spotter = new SideBySideSpotter();
        (double, double)[] right = [(3, 4)], back6 = [(3, -6)], gone = [(3, -8)];
        Assert.Equal(SpotterSpeech.PSideRightRoom, spotter.Update(right, 0));
        // Inside the 7 m exit band the car stays called, with a reminder every 4 s.
        Assert.Null(spotter.Update(back6, 1));
        Assert.Equal(SpotterSpeech.PCarLocation, spotter.Update(back6, 4));
        Assert.Equal(SpotterSpeech.POverlapRightGone, spotter.Update(gone, 5));
        // Entering takes 5 m: a car 6 m back is not called.
        Assert.Null(spotter.Update(back6, 6));
        Assert.Equal(SpotterSpeech.SideOverlapBoth, spotter.Update([(3, 0), (-3, 0)], 7));
    }
}
