/*
 * Tests the NDJSON fixture round trip, the live frame recorder, log-file rotation and the
 * application log. Each test uses a fresh temporary folder, except the AppLog test. That test
 * writes to the real logs folder and keeps only lines carrying a unique mark. It also changes the
 * process-wide log level, and restores it in a finally block.
 */
using System.Text.RegularExpressions;
using Telemetry.Core;
using Telemetry.Core.Replay;
using Xunit;

namespace Minotra.Tests.Core;

public class FixtureAndLogTests
{
    static string TempDir() => Directory.CreateTempSubdirectory("minotra-core-").FullName;

    [Fact]
    public void Fixture_round_trips_and_a_corrupt_line_is_skipped_and_counted()
    {
        // The "sub" folder does not exist yet, so the test relies on Write creating missing
        // directories.
        var path = Path.Combine(TempDir(), "sub", "f.ndjson");
        var header = new FixtureHeader(1, "acc", "f", "2024-01-01 10:00:00", "synthetic");
        var frames = AccFixtureGenerator.Generate().Take(3).ToList();
        TelemetryFixture.Write(path, header, frames);
        // The collection is built before the append runs, so the copied line is the file's second
        // line as written. The blank line counts neither as a frame nor as corrupt, which leaves
        // three frames plus the copy: four.
        File.AppendAllLines(path, ["{not json", "", File.ReadLines(path).ElementAt(1)]);

        var read = TelemetryFixture.Read(path);

        Assert.Equal(header, read.Header);
        Assert.Equal(1, read.CorruptLines);
        Assert.Equal(4, read.Frames.Count);
        Assert.Equal(frames[2].Physics, read.Frames[2].Physics);
        Assert.Equal(frames[0].Broadcast![0], read.Frames[0].Broadcast![0]);
        // A missing fixture throws rather than reading back as empty.
        Assert.Throws<FileNotFoundException>(() => TelemetryFixture.Read(path + ".missing"));
    }

    [Fact]
    public void Recorder_starts_its_timeline_at_the_first_frame_and_saves_game_name_ndjson()
    {
        var rec = new FrameRecorder();
        rec.AddFrame(10, [1], null, null, null); // not recording: dropped
        rec.Start("acc", "stint");
        var now = DateTime.UtcNow;
        rec.AddFrame(90_000, new byte[800], null, null, [(now, new byte[] { 2, 0xAB })]);
        rec.AddFrame(90_040, new byte[800], new byte[4], null, null);
        var dir = TempDir();

        var path = rec.StopAndSave(dir);

        Assert.Matches(@"acc_stint_\d{8}_\d{6}_\d{3}\.ndjson$", path);
        var read = TelemetryFixture.Read(path);
        Assert.Equal(("acc", "stint", "live"), (read.Header!.Game, read.Header.Name, read.Header.Source));
        // Times are rebased to the first recorded frame, so 90 000 and 90 040 become 0 and 40.
        Assert.Equal([0L, 40L], read.Frames.Select(f => f.TMs));
        // Broadcast payload bytes come back as uppercase hex.
        Assert.Equal("02AB", read.Frames[0].Broadcast!.Single().Payload);
        Assert.InRange(read.Frames[0].Broadcast![0].TMs, -1000, 0);
        Assert.Equal(800, Convert.FromBase64String(read.Frames[1].Physics!).Length);
        Assert.Null(read.Frames[1].Static);

        rec.Start("acc", "empty");
        // A recording with no frames saves no file and returns an empty path.
        Assert.Equal("", rec.StopAndSave(dir));
    }

    [Fact]
    public void Rotation_moves_a_full_file_to_the_first_free_number_keeping_its_extension()
    {
        var dir = TempDir();
        var log = Path.Combine(dir, "calls.jsonl");
        File.WriteAllText(log, "12345");

        // At 5 bytes the file stays under a 6-byte limit, but it rotates at a 5-byte limit, so a
        // size equal to the limit counts as full.
        LogRotation.RotateIfNeeded(log, 6);
        Assert.True(File.Exists(log));
        LogRotation.RotateIfNeeded(log, 5);
        File.WriteAllText(log, "next");
        // calls.1.jsonl is already taken, so this move goes to calls.2.jsonl.
        LogRotation.Rotate(log);
        LogRotation.Rotate(log); // missing: nothing to do

        Assert.False(File.Exists(log));
        Assert.Equal("12345", File.ReadAllText(Path.Combine(dir, "calls.1.jsonl")));
        Assert.Equal("next", File.ReadAllText(Path.Combine(dir, "calls.2.jsonl")));
    }

    [Fact]
    public void AppLog_writes_lines_MainViewModel_parses_and_honours_the_level()
    {
        // AppPaths has no root of its own for tests: this writes to the app's real logs folder.
        string mark = Guid.NewGuid().ToString("N");
        var seen = new List<string>();
        // AppLog is process-wide, so only messages carrying this test's mark are kept. The lock
        // guards the list against handlers raised concurrently.
        Action<DateTime, string, string> onLog = (_, level, msg) => { if (msg.Contains(mark)) lock (seen) seen.Add(level); };
        AppLog.Logged += onLog;
        try
        {
            AppLog.Info("info " + mark);
            AppLog.ApplyLevel("Warning");
            AppLog.Info("hidden " + mark);
            AppLog.Milestone("milestone " + mark);
            AppLog.ApplyLevel("Bogus");
            AppLog.Warn("warn " + mark);
        }
        finally
        {
            // Restored in finally so an exception above cannot leave the shared level at Warning
            // for other tests.
            AppLog.ApplyLevel("Information");
            AppLog.Logged -= onLog;
        }

        // The Info logged at Warning level is dropped, but a Milestone still passes at Warning.
        // After the unknown level name, a Warn is still logged.
        Assert.Equal(["INFO", "MILESTONE", "WARN"], seen);
        // ReadWrite sharing lets this read open the log while a writer may still hold it open.
        using var fs = new FileStream(Path.Combine(AppPaths.LogsDir, "minotra.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var lines = new StreamReader(fs).ReadToEnd().Split(Environment.NewLine).Where(l => l.Contains(mark)).ToList();
        Assert.Equal(3, lines.Count);
        Assert.Matches(@"^\[\d\d:\d\d:\d\d\]¦INFO¦info " + mark + "$", lines[0]);
    }
}
