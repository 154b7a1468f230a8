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
    }
}
