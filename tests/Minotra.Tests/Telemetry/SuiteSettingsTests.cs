/*
 * Checks that SuiteSettings.Load gives null fields when the file is missing or its JSON is broken,
 * and that Watch calls back with the newly read settings after the file is rewritten.
 */
using Talredex.Telemetry;
using Xunit;

namespace Minotra.Tests.Telemetry;

public class SuiteSettingsTests
{
    [Fact]
    public async Task Suite_file_loads_and_its_changes_are_reported()
    {
        // The temp directory is deleted in the finally block, even when an assert fails.
        var dir = Directory.CreateTempSubdirectory();
        string path = Path.Combine(dir.FullName, "suite.json");
        try
        {
            Assert.Null(SuiteSettings.Load(path).GameId);    // missing: no opinion
            File.WriteAllText(path, "{ broken");
            Assert.Null(SuiteSettings.Load(path).GameId);
            File.WriteAllText(path, """{ "gameId": "acc", "voiceEnabled": false, "theme": "SuiteLake" }""");
            var d = SuiteSettings.Load(path);
            // A field missing from the JSON stays null, as AutoDetectGame does here.
            Assert.Equal(("acc", (bool?)false, "SuiteLake", (bool?)null), (d.GameId, d.VoiceEnabled, d.Theme, d.AutoDetectGame));

            // Runs continuations asynchronously, so the awaiting test does not resume on the
            // watcher's callback thread.
            var changed = new TaskCompletionSource<SuiteSettingsData>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The callback ignores reports that lack "mph", so only the rewritten file completes
            // the task.
            using (SuiteSettings.Watch(s => { if (s.SpeedUnit == "mph") changed.TrySetResult(s); }, path))
            {
                File.WriteAllText(path, """{ "speedUnit": "mph", "minimiseOnClose": true }""");
                // Bounds the wait at ten seconds, so a missed change notification fails the test
                // instead of hanging it.
                var now = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.True(now.MinimiseOnClose);
            }
        }
        finally { dir.Delete(true); }
    }
}
