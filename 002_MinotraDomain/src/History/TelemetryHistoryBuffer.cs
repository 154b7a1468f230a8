namespace Minotra.Domain.History;

/// <summary>
/// A ring buffer for storing telemetry history.
/// Holds up to 2400 telemetry samples by default.
/// </summary>
public sealed class TelemetryHistoryBuffer : RingBuffer<TelemetrySample>
{
    /// <summary>
    /// Creates a new TelemetryHistoryBuffer with the specified capacity.
    /// </summary>
    /// <param name="capacity">Maximum number of telemetry samples to retain</param>
    public TelemetryHistoryBuffer(int capacity = 2400) : base(capacity)
    {
    }
}
