using System.Collections.Concurrent;
using System.Text.Json;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Minotra.Tests.Core;
using Talredex.Telemetry.Snapshot;
using Telemetry.Core.Hub;
using Telemetry.Core.Replay;
using Xunit;

namespace Minotra.Tests.Desktop;

public class LiveStrategyEngineTests
{
    /// <summary>One frame as the engine left it: the snapshot, then the state and inputs it made of it.</summary>
    public sealed record Seen(TelemetrySnapshot Snap, StrategyEngineState State, StrategyInputs? Inputs);

    /// <summary>
    /// The synthetic ACC fixture replayed through the hub into an engine built as AppServices builds
    /// it. The fixture's pit visit is made a stop: the car stands in the box (speed 0) for about
    /// three seconds of playback, since a stop is timed on the wall clock; the rest plays ten times
    /// faster.
    /// </summary>
    private static readonly Lazy<(List<Seen> Seen, string LogDir)> Replay = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("minotra-engine-").FullName;
        var frames = new List<TelemetryFrameDump>();
        long t = 0;
        foreach (var (f, i) in AccFixtureGenerator.Generate().Select((f, i) => (f, i)))
        {
            bool standing = i is >= 490 and < 530;
            t += standing ? 75 : 4;
            var physics = Convert.FromBase64String(f.Physics!);
            if (standing) BitConverter.TryWriteBytes(physics.AsSpan(28), 0f); // speedKmh
            frames.Add(f with { TMs = t, Physics = Convert.ToBase64String(physics) });
        }
        var path = Path.Combine(dir, "roundabout.ndjson");
        TelemetryFixture.Write(path, new FixtureHeader(1, "acc", "roundabout", "", "synthetic"), frames);

        using var hub = new AppTelemetryHub { AutoDetect = false };
        using var engine = Build(hub, new CallLogWriter(dir, 1_000_000L), dir);
        var seen = new ConcurrentQueue<Seen>();
        // Subscribed after the engine, so each snapshot reaches this handler once the engine is done with it.
        hub.SnapshotPublished += s => seen.Enqueue(new Seen(s, engine.State, engine.Inputs));
        hub.Start();
        Assert.True(hub.Connect("replay", path).ok);
        ReplayHubTests.WaitUntil(() => !hub.IsConnected);
        return (seen.ToList(), dir);
    });

    /// <summary>The engine as AppServices builds it, with no speaker (none can play here) and its
    /// calibration under <paramref name="dir"/>.</summary>
    private static LiveStrategyEngine Build(AppTelemetryHub hub, CallLogWriter? log, string dir, List<(BrainSettings, CautionPolicy)>? saved = null)
    {
        var engine = new LiveStrategyEngine(hub, null, log, new CalibrationStore(dir))
        {
            RulesByGame = new Dictionary<string, RaceRules>(),
            SaveRules = () => { },
        };
        engine.SetDriverRotation(StintPlanner.Plan(90 * 60, 45 * 60, [new PlanDriver("A", 0, 0), new PlanDriver("B", 0, 0)], 2));
        engine.LoadBrainSettings(new BrainSettings(BrainMode.Balanced, ReplanPolicy.Auto, true), CautionPolicy.Auto);
        engine.SaveBrainSettings = (b, c) => saved?.Add((b, c));
        engine.CarBehindAlertSeconds = 1.5f;
        return engine;
    }

    private static List<TelemetrySnapshot> FirstSession => Replay.Value.Seen.Select(s => s.Snap)
        .Where(s => s.Session.SessionIndex == 0).ToList();

    private static LiveStrategyEngine Fresh(CallLogWriter? log = null, List<(BrainSettings, CautionPolicy)>? saved = null) =>
        Build(new AppTelemetryHub { AutoDetect = false }, log, Directory.CreateTempSubdirectory("minotra-engine-").FullName, saved);

    [Fact]
    public void Replayed_fixture_gives_position_laps_fuel_and_the_stop()
    {
        var (seen, dir) = Replay.Value;
        var race = seen.Where(s => s.Snap.Session.SessionIndex == 0 && s.State.Connected).ToList();
        Assert.True(race.Count > 100);
        Assert.All(race, s =>
        {
            Assert.Equal(("replay", s.Snap.Player.Position, s.Snap.Player.TotalDrivers, s.Snap.Player.CompletedLaps),
                (s.State.GameId, s.State.Position, s.State.TotalDrivers, s.State.CompletedLaps));
            Assert.Equal(s.Snap.Player.FuelPerLap, s.Inputs?.FuelPerLap ?? s.Snap.Player.FuelPerLap);
        });
        Assert.Equal(FirstSession.Max(s => s.Player.CompletedLaps), race.Max(s => s.State.CompletedLaps));
        Assert.Equal((4, 10, 2.4f), (race[^1].State.Position, race[^1].State.TotalDrivers, race[^1].Inputs!.FuelPerLap));
        // Laps of fuel: what is on board, less the 2 l reserve, over 2.4 l a lap (whole laps, from
        // where the car is on the lap): 90 l at the start gives 36.
        Assert.All(race.Where(s => s.Inputs?.FuelOnBoard == s.Snap.Player.Fuel),
            s => Assert.Equal((s.Snap.Player.Fuel - 2f) / 2.4f, s.State.LapsOfFuelLeft, 1.0));
        // The stop in the box counts once, from the pit exit on.
        Assert.Equal(0, race.First(s => s.Snap.Player.InPitLane).State.StopsMade);
        Assert.Equal(1, race[^1].State.StopsMade);
        Assert.Contains(race, s => s.State.Candidates.Count > 0);
        // The session switch resets the engine: the new session starts with no stop and no lap.
        var next = seen.Where(s => s.Snap.Session.SessionIndex == 1 && s.State.Connected).ToList();
        Assert.NotEmpty(next);
        Assert.All(next, s => Assert.Equal((0, 0), (s.State.StopsMade, s.State.CompletedLaps)));

        // The call log holds each new call against the game and lap it was made on.
        var calls = Directory.GetFiles(dir).Where(f => !f.EndsWith(".ndjson") && !f.EndsWith(".json"))
            .SelectMany(File.ReadLines).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.NotEmpty(calls);
        Assert.All(calls, c => Assert.Equal("replay", c.GetProperty("gameId").GetString()));
        Assert.Subset(race.Select(s => s.State.CallMessage).ToHashSet(),
            calls.Where(c => c.GetProperty("lap").GetInt32() > 0).Select(c => c.GetProperty("message").GetString()!).ToHashSet());
    }

    [Fact]
    public void ApplyTest_applies_nothing_while_its_keys_are_hidden_and_its_rotation_parses()
    {
        var engine = Fresh();
        engine.ApplyTest("mode=Manual;stops=2;caution=Always;rotation=A:21-33,B:33-40");
        // The --set keys and the key/value separator come from the hidden table, empty here: no entry
        // splits into a key and a value, so the mode and the locks stay.
        Assert.Equal((BrainMode.Auto, PlanLocks.None), (engine.BrainPlan.Mode, engine.BrainPlan.Locks));

        // Unnamed, reversed and dash-less parts are skipped; the rest are numbered in order.
        var rotation = LiveStrategyEngine.ParseDriverRotation("A:21-33, :1-5, B:40-33, B:33-40, C:7, a:40-45")!;
        Assert.Equal(new[] { "A", "B", "a" }, rotation.Stints.Select(s => s.Driver));
        Assert.Equal(new[] { 1, 2, 3 }, rotation.Stints.Select(s => s.Index));
        Assert.Equal(new[] { ("A", 17d), ("B", 7d) }, rotation.Totals.Select(d => (d.Name, d.PlannedSeconds)));
        // One driver alone is no rotation.
        Assert.Null(LiveStrategyEngine.ParseDriverRotation("A:1-10,a:10-20"));
    }

    [Fact]
    public void Call_log_records_each_call_and_rotates_at_its_size()
    {
        var dir = Directory.CreateTempSubdirectory("minotra-calls-").FullName;
        var engine = Fresh(new CallLogWriter(dir, 200));
        foreach (var message in new[] { "Box this lap", "Stay out", "Push now" })
            engine.SubmitRemoteCall("strategy", message);

        var file = Path.Combine(dir, CallLogWriter.FileNameFor(DateTime.Now));
        var rotated = Directory.GetFiles(dir).Where(f => f != file).ToList();
        // Two lines pass 200 bytes: they move aside, the third starts the file again.
        Assert.Single(rotated);
        Assert.Equal(2, File.ReadLines(rotated[0]).Count());
        var line = JsonDocument.Parse(File.ReadLines(file).Single()).RootElement;
        Assert.Equal(("strategy", "Push now"), (line.GetProperty("kind").GetString(), line.GetProperty("message").GetString()));
    }

    [Fact]
    public void Spectated_frames_track_nothing()
    {
        var engine = Fresh();
        int changes = 0;
        engine.Changed += () => changes++;
        foreach (var s in FirstSession) engine.ProcessSnapshot(s with { Session = s.Session with { Spectating = true } });
        // The call is reset once, on the first spectated frame; laps, stops and rivals stay untouched.
        Assert.Equal(1, changes);
        Assert.Equal((false, 0, 0, 0), (engine.State.Connected, engine.State.CompletedLaps, engine.State.StopsMade, engine.State.Rivals.Count));

        foreach (var s in FirstSession) engine.ProcessSnapshot(s);
        Assert.Equal(FirstSession.Max(s => s.Player.CompletedLaps), engine.State.CompletedLaps);
        Assert.NotEmpty(engine.State.Rivals);
    }

    [Fact]
    public void Team_call_holds_over_the_live_call_until_the_session_changes()
    {
        var engine = Fresh();
        engine.SubmitRemoteCall("strategy", "Box this lap");
        Assert.Equal((true, "Box this lap", "[TEAM] Box this lap"), (engine.State.OverrideActive, engine.State.OverrideMessage, engine.State.CallMessage));

        // Live frames inside the hold keep the team's call over the engine's own.
        foreach (var s in FirstSession.Take(300)) engine.ProcessSnapshot(s);
        Assert.True(engine.State.Connected);
        Assert.Equal((true, "Box this lap", "Box this lap"), (engine.State.OverrideActive, engine.State.OverrideMessage, engine.State.CallMessage));

        // A new session clears it.
        engine.ResetSession();
        foreach (var s in FirstSession.Take(300)) engine.ProcessSnapshot(s);
        Assert.False(engine.State.OverrideActive);
        Assert.NotEqual("Box this lap", engine.State.CallMessage);
    }

    [Fact]
    public void Caution_policy_is_a_lock_that_counts_only_outside_auto_and_is_saved()
    {
        var saved = new List<(BrainSettings Settings, CautionPolicy Caution)>();
        var engine = Fresh(saved: saved);
        engine.LoadBrainSettings(new BrainSettings(BrainMode.Balanced), CautionPolicy.Always);
        // Loading stores the policy without saving it; in Auto the brain ignores the driver's locks.
        Assert.Empty(saved);
        Assert.Equal((CautionPolicy.Always, CautionPolicy.Auto), (engine.BrainPlan.Locks.Caution, engine.BrainPlan.EffectiveLocks.Caution));

        // Forcing a stop count switches to the driver's plan and saves mode and policy together.
        engine.SetForcedStops(2);
        Assert.Equal((BrainMode.Manual, 2, CautionPolicy.Always), (engine.BrainPlan.Mode, engine.BrainPlan.EffectiveLocks.Stops, engine.BrainPlan.EffectiveLocks.Caution));
        Assert.Equal((BrainMode.Manual, CautionPolicy.Always), (saved[^1].Settings.Mode, saved[^1].Caution));
        engine.ProcessSnapshot(FirstSession[0]);
        Assert.EndsWith("always", engine.State.LocksText);

        // Clearing the stops keeps the driver's plan while the policy is still a lock; with Auto
        // caution nothing is left, and the brain takes over again.
        engine.SetForcedStops(null);
        Assert.Equal(BrainMode.Manual, engine.BrainPlan.Mode);
        engine.SetBrainLocks(engine.BrainPlan.Locks with { Caution = CautionPolicy.Auto });
        engine.SetForcedStops(null);
        Assert.Equal((BrainMode.Auto, CautionPolicy.Auto), (engine.BrainPlan.Mode, saved[^1].Caution));
    }
}
