namespace Minotra.Domain.Strategy;

/// <summary>Values of the per-car telemetry frames the trackers read.</summary>
public static class FrameTelemetry
{
    /// <summary>The pit status of a car in the pit lane, as the hub writes it; its rising edge is one stop.</summary>
    public const string PitStatusCompleted = "pitlane";
}
