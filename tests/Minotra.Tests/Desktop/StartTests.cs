using Minotra.Desktop.Services;
using Talredex.Telemetry;
using Xunit;

namespace Minotra.Tests.Desktop;

/// <summary>The parts of the app's start that load no WPF type: the settings AppServices loads first.</summary>
public class StartTests
{
    [Fact]
    public void Settings_save_keeps_seven_backups_and_load_reads_the_file_back()
    {
        var dir = Directory.CreateTempSubdirectory("minotra-settings-").FullName;
        string path = Path.Combine(dir, "settings.json");
        for (int i = 0; i < 9; i++) File.WriteAllText(Path.Combine(dir, $"settings.json.bak_20200101_00000{i}"), "old");
        File.WriteAllText(path, "before");
        var saved = new AppSettings(path) { GameId = "acc", AutoDetect = false, PocketVoice = VoiceKeys.LegacyPocketDefault };
        saved.Save();

        // This save's backup holds the file as it was; with it, the seven newest backups stay.
        var backups = Directory.GetFiles(dir, "settings.json.bak_*").Select(Path.GetFileName).Order().ToList();
        Assert.Equal(7, backups.Count);
        Assert.Equal("settings.json.bak_20200101_000003", backups[0]);
        Assert.Equal("before", File.ReadAllText(Path.Combine(dir, backups[^1]!)));

        // Load reads the app's own file only: the saved one is put there for the test and the
        // user's file is put back after.
        string real = AppSettings.DefaultPath;
        string? kept = File.Exists(real) ? File.ReadAllText(real) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(real)!);
        try
        {
            File.Copy(path, real, true);
            var loaded = AppSettings.Load();
            // A stored legacy Pocket voice moves to the current default once.
            Assert.Equal(("acc", false, VoiceKeys.DefaultPocketVoice, true),
                (loaded.GameId, loaded.AutoDetect, loaded.PocketVoice, loaded.DeveloperVoiceDefaulted));
            File.WriteAllText(real, "{ broken");
            Assert.Equal(("", true), (AppSettings.Load().GameId, AppSettings.Load().AutoDetect));
        }
        finally
        {
            if (kept is null) File.Delete(real); else File.WriteAllText(real, kept);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Suite_overlay_takes_only_what_the_suite_holds_and_a_new_suite_theme_once()
    {
        var s = new AppSettings(Path.Combine(Path.GetTempPath(), "minotra-unsaved.json"))
            { GameId = "acc", AutoDetect = false, ThemeName = "SuiteLake", SpeedUnit = "mph" };
        s.ApplySuite(new SuiteSettingsData { GameId = "", SpeedUnit = "KMH", TempUnit = "c", Theme = "SuiteSage" });
        // An empty game id and an odd unit spelling are no opinion; the suite's theme is taken
        // under its own name, one the theme service applies.
        Assert.Equal(("acc", false, "mph", "c", "SuiteSage"), (s.GameId, s.AutoDetect, s.SpeedUnit, s.TempUnit, s.ThemeName));
        Assert.Contains(s.ThemeName, ThemeService.Supported);

        // The same suite theme again leaves a theme picked since; a name outside the suite's list is ignored.
        s.ThemeName = "SuitePaper";
        s.ApplySuite(new SuiteSettingsData { Theme = "SuiteSage", AutoDetectGame = true });
        s.ApplySuite(new SuiteSettingsData { Theme = "dark-pro" });
        Assert.Equal(("SuitePaper", "SuiteSage", true), (s.ThemeName, s.SuiteThemeSeen, s.AutoDetect));
    }
}
