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
        var snap = Snap(new PlayerSection { Position = 3 }, new SessionSection { SessionType = "Practice", TrackName = "Spa" },
            Car(1, "Alpha", "#111111", "gt3", 90f), Car(2, "Bravo", "#222222", "gt4", 95f), Car(3, "Charlie", "#111111", "gt3", 91.2f, me: true));
        Project(page, "RenderRows", snap);

        // Outside iRacing the leader shows its best lap, the others their deficit to it and to the car ahead.
        Assert.Equal([("Alpha", "1:30.000", ""), ("Bravo", "+5.000", "5.000"), ("Charlie", "+1.200", "-3.800")],
            page.Rows.Select(r => (r.Name, r.Gap, r.Interval)));
        Assert.True(page.Rows[2].IsPlayer);
        Assert.Equal(["OVERALL", "GT3", "GT4"], page.Classes.Select(c => c.Label));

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
}
