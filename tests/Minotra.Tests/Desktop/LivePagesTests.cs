using System.Reflection;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Minotra.Domain.Strategy;
using Talredex.Telemetry.Snapshot;
using Telemetry.Core.Hub;
using Xunit;

namespace Minotra.Tests.Desktop;

/// <summary>
/// The live pages' view models, fed a snapshot of the test's making. Each page hops from the hub's
/// thread to the WPF dispatcher before it projects a snapshot; the test plays the dispatcher's part
/// and calls that projection directly.
/// </summary>
public class LivePagesTests
{
    private static void Project(object page, string method, TelemetrySnapshot snap) =>
        page.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [snap]);

    private static TelemetrySnapshot Snap(PlayerSection player, SessionSection session, params OpponentEntry[] cars) =>
        new("acc", DateTime.UtcNow, GameStatus.Live, false, player, session, new OpponentSection { Entries = [.. cars] }, 1);

    [Fact]
    public void Every_theme_gives_the_chart_pages_series_colours_that_ScottPlot_reads()
    {
        // The chart pages pass these to Color.FromHex as they draw; an empty one throws.
        foreach (var p in new[] { PlotPalette.Dark, PlotPalette.WorkshopDark, PlotPalette.Light })
            foreach (var hex in p.WheelColors.Concat([p.BestLapColor, p.AccentLine, p.WarnLine]))
                Assert.Equal(255, ScottPlot.Color.FromHex(hex).A);
    }

    [Fact]
    public void Spotter_puts_a_blip_where_the_car_sits_around_the_player()
    {
        using var hub = new AppTelemetryHub();
        using var page = new SpotterViewModel(hub);
        // Heading 0 points the player along +Z: a car 3 m to +X and 10 m up +Z is right and ahead.
        var me = new PlayerSection { PosX = 100, PosZ = 100, Position = 1, SpeedKmh = 150 };
        Project(page, "Refresh", Snap(me, new SessionSection(),
            new OpponentEntry { DriverName = "Near", Position = 2, PosX = 103, PosZ = 110, SpeedKmh = 180, ClassColor = "#FF0000" },
            new OpponentEntry { DriverName = "Far", Position = 3, PosX = 400, PosZ = 400 }));

        var blip = Assert.Single(page.RadarBlips);
        Assert.Equal(("Near", 3.0, 10.0, "#FF0000", true), (blip.CarName, Math.Round(blip.RightM, 3), Math.Round(blip.AheadM, 3), blip.ColorHex, blip.IsClosing));
        Assert.True(page.RadarAvailable);
        Assert.StartsWith("Incoming from the ALONGSIDE 10m", Assert.Single(page.Alerts).Text);
        Assert.Equal(["Near", "Far"], page.Relative.Select(r => r.Name));
    }

    /// <summary>Lap 10 of 30 in a race: the player runs third, 1.2 s behind P2, with 40 l on board at 2.5 l a lap.</summary>
    private static TelemetrySnapshot Race(string game = "acc")
    {
        OpponentEntry Car(int pos, float gap) => new()
        {
            Index = pos, CarId = pos, Position = pos, DriverName = $"Car {pos}", RaceNumber = pos, GapToLeader = gap, Laps = 10,
        };
        var me = new PlayerSection
        {
            Position = 3, TotalDrivers = 5, CompletedLaps = 10, Fuel = 40f, FuelPerLap = 2.5f, MaxFuel = 100f,
            GapAhead = 1.2f, GapBehind = 0.8f, SpeedKmh = 200f, LastLapTimeMs = 120_500, BestLapTimeMs = 120_000,
        };
        return Snap(me, new SessionSection { SessionType = "Race", TotalLaps = 30 }, Car(1, 0f), Car(2, 4f), Car(4, 6f), Car(5, 9f)) with { GameId = game };
    }

    private static LiveStrategyEngine Engine(AppTelemetryHub hub) =>
        new(hub, null, null, new CalibrationStore(Directory.CreateTempSubdirectory("minotra-pages-").FullName))
        {
            RulesByGame = new Dictionary<string, RaceRules>(),
            SaveRules = () => { },
        };

    [Fact]
    public void Pit_wall_centres_the_tower_on_the_player_and_projects_the_fuel_window()
    {
        using var hub = new AppTelemetryHub();
        using var engine = Engine(hub);
        var snap = Race();
        engine.ProcessSnapshot(snap);
        using var page = new PitWallViewModel(hub, engine, new GapHistory());
        Project(page, "Refresh", snap);

        // The player's own row is made from the car ahead's gap plus the player's gap to it.
        Assert.True(page.HasTower);
        Assert.Equal([(1, "-5.2", ""), (2, "-1.2", "4.0"), (3, "P", "1.2"), (4, "+0.8", "0.8"), (5, "+3.8", "3.0")],
            page.Tower.Select(r => (r.Position, r.Gap, r.Interval)));
        Assert.Equal([false, false, true, false, false], page.Tower.Select(r => r.IsPlayer));
        Assert.Equal([false, false, false, true, false], page.Tower.Select(r => r.IsBattle));
        // 38 usable litres last 15 laps, to lap 25; a full tank covers the rest, so the window is open now.
        Assert.Equal((20, 100f), (engine.Inputs!.LapsRemaining, engine.Inputs.TankCapacity));
        Assert.Equal(("Pit now · lap 10–25", 0d, 0.75), (page.WindowTitle, page.WindowStart, page.WindowEnd));
        // Until a stop is measured it costs 25 s, which drops the player to the back.
        Assert.Equal(("P5 (-2)", "21.2s ahead of #5 Car 5", "Clear behind"), (page.RejoinPosition, page.RejoinAhead, page.RejoinBehind));
    }

    [Fact]
    public void Strategy_planner_counts_tyre_life_afresh_in_a_new_session()
    {
        using var hub = new AppTelemetryHub();
        using var engine = Engine(hub);
        using var page = new StrategyPlannerViewModel(hub, engine);
        TelemetrySnapshot Lap(int lap, float wear) => Snap(
            new PlayerSection { CompletedLaps = lap, Tyres = new TyreSection { TyreWear = [wear, wear, wear, wear] } }, new SessionSection());
        for (var lap = 1; lap <= 10; lap++) Project(page, "ApplySnapshot", Lap(lap, 0.03f * lap));
        page.GetType().GetMethod("OnSessionChanged", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, null);

        // One lap into the new session at 3 % wear: 3 % a lap reaches the 90 % limit 29 laps on.
        Project(page, "ApplySnapshot", Lap(1, 0.03f));
        Assert.Equal("Lap 30", page.TyreEolText.Value);
    }

    [Fact]
    public void Timings_ranks_best_laps_and_splits_the_field_into_class_tabs()
    {
        using var hub = new AppTelemetryHub();
        using var page = new TimingsViewModel(hub);
        OpponentEntry Car(int pos, string name, string color, string cls, float best, bool me = false) => new()
        {
            Index = pos, CarId = pos, Position = pos, DriverName = name, RaceNumber = pos + 10, ClassColor = color,
            ClassName = cls, BestLapTime = best, LastLapTime = best + 0.5f, Laps = 10, IsPlayer = me,
        };
        var snap = Snap(new PlayerSection { Position = 3 }, new SessionSection { SessionType = "Practice", TrackName = "Spa", SessionTimeLeft = 90_000 },
            Car(1, "Alpha", "#111111", "gt3", 90f), Car(2, "Bravo", "#222222", "gt4", 95f), Car(3, "Charlie", "#111111", "gt3", 91.2f, me: true));
        Project(page, "RenderRows", snap);

        // Outside iRacing the leader shows its best lap, the others their deficit to it and to the car ahead.
        Assert.Equal([("Alpha", "1:30.000", ""), ("Bravo", "+5.000", "5.000"), ("Charlie", "+1.200", "-3.800")],
            page.Rows.Select(r => (r.Name, r.Gap, r.Interval)));
        Assert.True(page.Rows[2].IsPlayer);
        Assert.Equal(["OVERALL", "GT3", "GT4"], page.Classes.Select(c => c.Label));
        // A session of more than a day keeps its whole hours.
        Assert.Equal("Practice · Spa · 25:00 remaining", page.SessionLine);

        // A class tab keeps the deficit to the overall best and measures the interval within the class.
        page.SelectedClass = page.Classes[1];
        Project(page, "RenderRows", snap);
        Assert.Equal([("Alpha", "1:30.000", ""), ("Charlie", "+1.200", "1.200")], page.Rows.Select(r => (r.Name, r.Gap, r.Interval)));
    }

    [Fact]
    public void Fuel_shows_the_burn_of_clean_laps_and_the_laps_the_tank_holds()
    {
        using var hub = new AppTelemetryHub();
        using var engine = new LiveStrategyEngine(hub, null, null, new CalibrationStore(Directory.CreateTempSubdirectory("minotra-fuel-").FullName));
        var laps = new FuelLapTracker();
        // The first lap starts mid-lap and is not clean; then 2.5 and 2.8 litres.
        foreach (var (lap, fuel) in new[] { (0, 60f), (1, 57.5f), (2, 55f), (3, 52.2f) }) laps.Update(lap, fuel, false);
        using var page = new FuelViewModel(hub, engine, laps);
        Project(page, "RefreshFromSnapshot", Snap(new PlayerSection { Fuel = 53f, MaxFuel = 100f, CompletedLaps = 3 },
            new SessionSection { SessionType = "Practice" }));

        Assert.Equal(("2.65 L", "2.80 L", "2.50 L"), (page.AvgText, page.LastText, page.BestText));
        Assert.Equal(("20.0", 0.53), (page.LapsLeft, Math.Round(page.FuelFraction, 2)));
        // With no race distance from the engine there is no stop plan, and outside a race the page says why.
        Assert.Equal(("--", "Practice — fuel strategy applies in races"), (page.Stops, page.Save));
    }

    [Fact]
    public void Tyres_shows_the_life_of_each_corner_where_the_game_reports_it()
    {
        using var hub = new AppTelemetryHub();
        using var engine = Engine(hub);
        using var page = new TyresViewModel(hub, engine, new TyreWearTracker());
        var snap = Race(GameIds.Forza);
        Project(page, "Refresh", snap with { Player = snap.Player with { Tyres = new TyreSection { TyreWear = [0.9f, 0.8f, 0.6f, 0.25f] } } });

        Assert.Equal(["90 %", "80 %", "60 %", "25 %"], page.Corners.Select(c => c.Life));
        Assert.Equal(["#00E676", "#00E676", "#00E676", "#AA00FF"], page.Corners.Select(c => c.LifeColor));
        Assert.Equal("RR 25 %", page.Worst);

        // A game whose wear field is not a life reading gets none rather than a guess.
        Project(page, "Refresh", snap with { Player = snap.Player with { Tyres = new TyreSection { TyreWear = [0.9f, 0.8f, 0.6f, 0.25f] } }, GameId = "acc" });
        Assert.Equal(["—", "—", "—", "—"], page.Corners.Select(c => c.Life));
        Assert.Equal("—", page.Worst);
    }

    [Fact]
    public void Undercut_projects_the_gain_for_each_stop_lap_against_the_nearest_car_ahead()
    {
        using var hub = new AppTelemetryHub();
        using var engine = Engine(hub);
        using var page = new UndercutViewModel(hub, engine, new CarStintTracker());
        Project(page, "Recompute", Race());

        // Car 2 is 1.2 s up the road; with no predicted stop it is taken to stop in 5 laps, and a
        // fresh set is worth 0.8 s a lap against a 1.5 s out-lap.
        Assert.Equal("Car 2", page.Selected!.Name);
        Assert.Equal(Enumerable.Range(0, 9), page.Curve.Select(p => p.Lap));
        Assert.Equal([1.3, 0.5, -0.3, -1.1, -1.9, -1.2, -0.5, -1.3, -2.1], page.Curve.Select(p => Math.Round(p.Gain, 1)));
        Assert.Equal("Gain 1.3s", page.BoxNow);

        // Outside a race there is no grid to undercut.
        Project(page, "Recompute", Race() with { Session = new SessionSection { SessionType = "Practice" } });
        Assert.Null(page.Selected);
        Assert.Empty(page.Curve);
    }
}
