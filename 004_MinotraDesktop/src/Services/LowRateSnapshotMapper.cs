// Table of named low-rate feed ids.
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>Games whose snapshots come at a low rate and so are not throttled further.</summary>
public static class LowRateSnapshotMapper
{
    /// <summary>iRacing's game id, as the hub writes it.</summary>
    public const string IracingGameId = GameIds.Iracing;
}
