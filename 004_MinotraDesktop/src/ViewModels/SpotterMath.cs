using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// A single blip rendered on the spotter radar. All distances are metres;
/// <see cref="RightM"/> is positive on the player's right side and
/// <see cref="AheadM"/> is positive in the direction of travel.
/// </summary>
public readonly record struct RadarBlip(
    double RightM,
    double AheadM,
    double DistanceM,
    double SpeedKmh,
    string CarName,
    string ColorHex,
    bool IsClosing);

/// <summary>
/// Pure-math helpers for the spotter widget. The widget calls into these per
/// snapshot tick.
/// </summary>
public static class SpotterMath
{
    /// <summary>Default 100 m spotter radius.</summary>
    public const double RadarRangeM = 100.0;

    /// <summary>Alerts are raised within 100 m.</summary>
    public const double AlertRadiusM = 100.0;

    /// <summary>Lateral horizon for "ALONGSIDE".</summary>
    public const double AlongsideLateralM = 25.0;

    /// <summary>Ahead/behind horizon for "ALONGSIDE".</summary>
    public const double AlongsideLongitudinalM = 25.0;

    /// <summary>Closing-rate trigger: opponent must be this many km/h faster than the player.</summary>
    public const double ClosingDeltaKmh = 20.0;

    /// <summary>
    /// Rotates the world-frame delta (player→opponent) into the player's car
    /// frame. <paramref name="dirX"/>/<paramref name="dirZ"/> is the player's
    /// planar unit heading; +X right, +Z ahead in the returned tuple.
    /// </summary>
    public static (double RightM, double AheadM) ProjectToCarFrame(
        double dx, double dz, double dirX, double dirZ)
    {
        // A zero-length heading returns the world delta unrotated rather than dividing by zero.
        var headingMag = Math.Sqrt(dirX * dirX + dirZ * dirZ);
        if (headingMag < 1e-6) return (dx, dz);
        // The heading is normalised so a non-unit vector still gives right and ahead in metres.
        dirX /= headingMag;
        dirZ /= headingMag;
        // The right vector is (dirZ, -dirX). Projecting the delta onto that gives
        // the lateral (right-on-player's-side) component.
        var right = dx * dirZ - dz * dirX;
        // With heading (0, 1) and delta (3, 4), this gives right 3 and ahead 4.
        var ahead = dx * dirX + dz * dirZ;
        return (right, ahead);
    }

    /// <summary>Euclidean 3D distance.</summary>
    public static double Distance3D(double dx, double dy, double dz) =>
        Math.Sqrt(dx * dx + dy * dy + dz * dz);

    /// <summary>
    /// Returns -1 if the player's heading vector and the motion direction
    /// are more than 90° apart, otherwise 1.
    /// </summary>
    public static double HeadingFlipFactor(
        double headingRad, double motionDirX, double motionDirZ)
    {
        var playerHeadingX = Math.Sin(headingRad);
        var playerHeadingZ = Math.Cos(headingRad);
        var dot = playerHeadingX * motionDirX + playerHeadingZ * motionDirZ;
        // Exactly perpendicular vectors give a dot of 0, which counts as the same direction.
        return dot >= 0 ? 1.0 : -1.0;
    }

    /// <summary>
    /// Builds the radar-blip list. Pure function over the snapshot row set:
    /// skips entries at the origin and the player's own position, caps the
    /// radar horizon at <see cref="RadarRangeM"/>, and applies the
    /// closing-rate trigger.
    /// </summary>
    public static List<RadarBlip> BuildBlips(
        IEnumerable<OpponentEntry> entries,
        double playerX,
        double playerZ,
        double dirX,
        double dirZ,
        double playerSpeedKmh,
        Func<string, string> classColor)
    {
        var blips = new List<RadarBlip>();
        foreach (var op in entries)
        {
            // Opponents within 0.1 m of the world origin on both axes are skipped.
            if (Math.Abs(op.PosX) < 0.1 && Math.Abs(op.PosZ) < 0.1) continue;
            var dx = op.PosX - playerX;
            var dz = op.PosZ - playerZ;
            // Anything within 0.5 m of the player on both axes is treated as the player's own
            // entry and skipped.
            if (Math.Abs(dx) < 0.5 && Math.Abs(dz) < 0.5) continue;
            // Distance is planar and ignores height, unlike Distance3D.
            var dist = Math.Sqrt(dx * dx + dz * dz);
            if (dist > RadarRangeM) continue;
            var (rightM, aheadM) = ProjectToCarFrame(dx, dz, dirX, dirZ);
            // The opponent must be strictly more than 20 km/h faster. At 150 km/h, an opponent at
            // 171 km/h is closing but one at 170 km/h is not.
            var isClosing = op.SpeedKmh > playerSpeedKmh + ClosingDeltaKmh && dist < RadarRangeM * 2;
            blips.Add(new RadarBlip(
                RightM: rightM,
                AheadM: aheadM,
                DistanceM: dist,
                SpeedKmh: op.SpeedKmh,
                CarName: op.DriverName,
                ColorHex: classColor(op.ClassColor),
                IsClosing: isClosing));
        }
        return blips;
    }

    /// <summary>
    /// Builds the alert-log lines: quadrant summary plus the closing-rate
    /// suffix. Returns a single "Clear" line when no opponent is inside the
    /// alert radius so the UI doesn't show an empty panel.
    /// </summary>
    public static List<string> BuildAlerts(IReadOnlyList<RadarBlip> blips)
    {
        var alerts = new List<string>();
        foreach (var blip in blips)
        {
            if (blip.DistanceM > AlertRadiusM) continue;

            // The distance is rounded to whole metres, so 42.6 becomes "43m".
            var posLabel = $"{blip.DistanceM:0}m";

            string driverPosition;
            // Both axes must be strictly inside 25 m, so a car 10 m right and 30 m ahead gets a
            // quadrant label.
            if (Math.Abs(blip.RightM) < AlongsideLateralM && Math.Abs(blip.AheadM) < AlongsideLongitudinalM)
            {
                driverPosition = "ALONGSIDE";
            }
            else
            {
                // Zero on either axis counts as right or up.
                var rightText = blip.RightM >= 0 ? "right" : "left";
                var aheadText = blip.AheadM >= 0 ? "Up" : "down";
                driverPosition = rightText + aheadText;
            }

            var alert = "Incoming from the " + driverPosition + " " + posLabel;
            if (blip.IsClosing) alert += " Fast ";
            alerts.Add(alert);
        }
        // Empty input, or no blip inside the alert radius, yields the single "Clear" line.
        if (alerts.Count == 0) alerts.Add("Clear");
        return alerts;
    }
}
