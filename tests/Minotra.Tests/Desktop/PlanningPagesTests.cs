using System.Text.Json;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Minotra.Domain.Strategy;
using Telemetry.Core.Hub;
using Xunit;

namespace Minotra.Tests.Desktop;

/// <summary>The planning pages' view models, built as MainViewModel builds them, fed by the test.</summary>
public class PlanningPagesTests
{
    /// <summary>The engine as AppServices builds it, with no speaker or call log and its calibration in a temp folder.</summary>
    private static LiveStrategyEngine Engine(AppTelemetryHub hub) =>
        new(hub, null, null, new CalibrationStore(Directory.CreateTempSubdirectory("minotra-plan-").FullName))
        {
            RulesByGame = new Dictionary<string, RaceRules>(),
            SaveRules = () => { },
        };

    [Fact]
    public void Race_setup_plans_from_the_acc_catalogue_and_from_telemetry_figures()
    {
        using var hub = new AppTelemetryHub { AutoDetect = false };
        // No live game and nothing saved: the page opens on the acc catalogue, first car and track.
        var setup = new RaceSetupViewModel(hub);
        Assert.Equal(("acc", true, "Barcelona"), (setup.SelectedGame, setup.HasCatalogData, setup.SelectedTrack));
        setup.SelectedCar = "Porsche 911 GT3 R (992)";
        setup.RaceLapsText = "60";
        setup.LapTimeText = "100";
        setup.Calculate();
        var plan = setup.LastPlan!;
        Assert.Equal(plan.Stops + 1, setup.Stints.Count);
        Assert.Equal(60, setup.Stints.Sum(s => s.Laps));
        Assert.Contains($"{plan.Stops} stop(s)", setup.ResultSummary);
        // Every stint but the last reads SOFT; an aged set shows the first one as an overcut.
        Assert.Equal("HARD", setup.Stints[^1].Compound);
        Assert.All(setup.Stints.SkipLast(1), s => Assert.Equal("SOFT", s.Compound));
        setup.SelectedTyreSet = TyreSetCondition.AgedSet;
        setup.Calculate();
        Assert.Equal("SOFT (Overcut)", setup.Stints[0].FirstCompound);

        // A game with no catalogue plans from the telemetry figures: 50 laps at 2.5 l from a 50 l tank.
        setup.SelectedGame = "iracing";
        Assert.False(setup.HasCatalogData);
        Assert.Empty(setup.Cars);
        setup.FuelPerLapText = "2.5";
        setup.TankCapacityText = "50";
        setup.RaceLapsText = "50";
        setup.LapTimeText = "90";
        setup.Calculate();
        Assert.Equal([17, 17, 16], setup.Stints.Select(s => s.Laps));
        Assert.Equal(["44.5 L", "44.5 L", "42.0 L"], setup.Stints.Select(s => s.FuelLiters));
        Assert.StartsWith("Fuel: 2.50 L/lap", setup.ResultSummary);
        Assert.Equal("25:00:00", RaceSetupViewModel.FormatMinutes(90_000));
    }

    [Fact]
    public void Stint_plan_builds_the_timeline_and_driver_totals_for_three_drivers()
    {
        using var hub = new AppTelemetryHub { AutoDetect = false };
        var settings = new AppSettings(Path.Combine(Directory.CreateTempSubdirectory("minotra-stints-").FullName, "settings.json"))
        {
            StintPlan = new StintPlanSettings
            {
                RaceMinutes = 240, StintMinutes = 60, MaxConsecutive = 2,
                // Cy's 30-minute maximum keeps him out of every 60-minute stint.
                Drivers = [new() { Name = "Ann", MinMinutes = 90 }, new() { Name = "Bo", MinMinutes = 90 }, new() { Name = "Cy", MaxMinutes = 30 }],
            },
        };
        // Ann has already driven her 90 minutes.
        var driven = new DriverTimeTracker();
        for (int t = 0; t <= 5400; t += 2) driven.Update("Ann", t, true);

        var page = new StintPlanViewModel(hub, Engine(hub), settings, driven);
        Assert.Equal(["Ann", "Bo", "Bo", "Ann"], page.Timeline.Select(b => b.Driver));
        // Each hour is a quarter of the 820 px bar, less the 2 px gap.
        Assert.All(page.Timeline, b => Assert.Equal(203, b.Width));
        Assert.Equal("Stint 2 · Bo · 1h 00–2h 00 · 60 min", page.Timeline[1].Tooltip);
        Assert.Equal(
            [("Ann", "2h 00", "1h 30", "✓ met"), ("Bo", "2h 00", "—", "needs min"), ("Cy", "—", "—", "needs min")],
            page.Totals.Select(t => (t.Name, t.PlannedText, t.LiveText, t.Status)));
        Assert.Equal("First driver change: 1h 00 → Bo", page.Next);
    }

    [Fact]
    public void Simulator_ranks_stop_counts_and_prices_a_stop_under_caution()
    {
        using var hub = new AppTelemetryHub { AutoDetect = false };
        // No live feed yet: the page starts from its own defaults and says so.
        var sim = new SimulatorViewModel(Engine(hub));
        Assert.StartsWith("No dashboard feed", sim.Source);

        // 60 laps at 2 l a lap from a 100 l tank: one stop at least.
        sim.LapsRemaining = 60;
        sim.FuelPerLap = 2;
        sim.TankCapacity = 100;
        Assert.Equal(["1 stop", "2 stop", "3 stop"], sim.Rows.Select(r => r.Name));
        Assert.True(sim.Rows[0].IsBest);
        Assert.Equal("Pit at lap 30. Estimated — success depends on stint pace and traffic.", sim.Rows[0].Detail);
        Assert.Equal([30, 30], sim.Rows[0].Segments.Select(s => int.Parse(s.Label.Split(' ')[0])));
        Assert.Equal("+10.0s on winner", sim.Rows[1].Delta);

        // A caution on lap 30 that keeps a fifth of the 25 s pit loss: stopping under it wins.
        sim.CautionLap = 30;
        sim.CautionLossPct = 20;
        sim.Caution = true;
        Assert.Equal("1 stop · under caution lap 30", sim.Rows[0].Name);
        Assert.True(sim.Rows[0].IsCaution);
        Assert.Equal("+20.0s on winner", sim.Rows.Single(r => r.Name == "1 stop").Delta);
        Assert.StartsWith("Under caution on lap 30, 1 stop · under caution lap 30 beats 1 stop", sim.Summary);

        // A run past a day keeps its whole hours: 900 laps of 100 s.
        sim.Caution = false;
        sim.LapsRemaining = 900;
        Assert.Equal("25:24:01", sim.Rows[0].Total);
    }

    [Fact]
    public void Settings_page_values_survive_save_and_load_and_out_of_range_ones_are_pinned()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("minotra-settings-").FullName, "settings.json");
        var saved = new AppSettings(path)
        {
            VoiceEngine = VoiceEngines.Kokoro, LlmDevice = VoiceKeys.LlmDeviceGpu, EngineerLines = VoiceKeys.LinesOff,
            CarBehindAlertSeconds = 1.5, RolesRace = "Engineer,Spotter", ServerPort = 5300,
            StintPlan = new StintPlanSettings { RaceMinutes = 240, Drivers = [new() { Name = "Ann", MinMinutes = 90 }] },
        };
        saved.RoleVoices["kokoro:Spotter"] = "alba";
        saved.RaceSetup.Track = "Monza";
        saved.Save();

        // Load reads the file through the same JSON setters the page's writes go through.
        static AppSettings Read(string text) => JsonSerializer.Deserialize<AppSettings>(text)!;
        var back = Read(File.ReadAllText(path));
        Assert.Equal((VoiceEngines.Kokoro, VoiceKeys.LlmDeviceGpu, VoiceKeys.LinesOff, 1.5, "Engineer,Spotter", 5300),
            (back.VoiceEngine, back.LlmDevice, back.EngineerLines, back.CarBehindAlertSeconds, back.RolesRace, back.ServerPort));
        Assert.Equal("alba", back.RoleVoices["kokoro:Spotter"]);
        Assert.Equal((240d, "Ann", 90d, "Monza"), (back.StintPlan.RaceMinutes, back.StintPlan.Drivers.Single().Name,
            back.StintPlan.Drivers[0].MinMinutes, back.RaceSetup.Track));

        // A hand-edited file with values no picker offers loads pinned to what the app can run.
        var edited = File.ReadAllText(path)
            .Replace($"\"{VoiceEngines.Kokoro}\"", "\"mixed-engine\"")
            .Replace($"\"{VoiceKeys.LlmDeviceGpu}\"", "\"tpu\"")
            .Replace($"\"{VoiceKeys.LinesOff}\"", "\"chatty\"");
        var pinned = Read(edited);
        Assert.Equal((VoiceEngines.Sapi, VoiceKeys.LlmDeviceCpu, RadioText.AiEngineerLines),
            (pinned.VoiceEngine, pinned.LlmDevice, pinned.EngineerLines));
    }
}
