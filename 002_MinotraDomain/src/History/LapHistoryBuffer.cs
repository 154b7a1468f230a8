namespace Minotra.Domain.History;

/// <summary>One recorded lap sample.</summary>
/// <param name="LapSeconds">Lap duration in seconds.</param>
/// <param name="FrameNumber">Session frame number at the moment the sample was recorded.</param>
/// <param name="Timestamp">Wall-clock time the sample was recorded.</param>
public readonly record struct LapSample(double LapSeconds, long FrameNumber, DateTime Timestamp);

/// <summary>FIFO store of recent lap samples.</summary>
public sealed class LapHistoryBuffer : RingBuffer<LapSample>
{
    /// <param name="capacity">Maximum number of samples retained.</param>
    public LapHistoryBuffer(int capacity = 400) : base(capacity)
    {
    }

    /// <summary>Records a new lap sample with the given timestamp.</summary>
    public void AddLap(float lapSeconds, long frameNumber, DateTime timestamp)
    {
        // The float is widened to double; it carries no more precision than the float had.
        Add(new LapSample(lapSeconds, frameNumber, timestamp));
    }
}
