using System.Reflection;
using Minotra.Desktop.ViewModels;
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
}
