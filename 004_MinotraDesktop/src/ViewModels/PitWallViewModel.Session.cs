using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

// The session test of the Pit Wall, which the live strategy engine shares.
public sealed partial class PitWallViewModel
{
    internal static bool IsRaceSession(TelemetrySnapshot value) =>
        value.Session.SessionType?.Contains("race", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Whether the snapshot's session is a race; the same test as <see cref="IsRaceSession"/>.</summary>
    internal static bool IsRace(TelemetrySnapshot value) => IsRaceSession(value);
}
