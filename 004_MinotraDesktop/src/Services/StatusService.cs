/*
 * Samples the telemetry hub once a second on the WPF dispatcher thread. The change in ReadCount
 * becomes PacketRate, and the age of Latest becomes LatencyMs, after which Updated is raised. The
 * constructor starts the timer and Dispose stops it.
 */
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>
/// UI-side status polling clock: turns the hub's monotonic read counter into a
/// true per-second packet rate. Latency is the age of
/// the last snapshot. Values stay zero until the first packet arrives.
/// </summary>
public sealed class StatusService : IDisposable
{
    private readonly AppTelemetryHub hub;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private int lastReadCount;
    private DateTime lastSampleUtc = DateTime.UtcNow;
    /// <summary>
    /// The add and remove accessors retry a compare-exchange until no concurrent change intervened,
    /// so subscriptions are never lost without a lock.
    /// </summary>
    private Action? updated;
    public event Action? Updated
    {
        add
        {
            Action? original;
            Action? combined;
            do
            {
                original = updated;
                combined = (Action?)Delegate.Combine(original, value);
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref updated, combined, original), original));
        }
        remove
        {
            Action? original;
            Action? combined;
            do
            {
                original = updated;
                combined = (Action?)Delegate.Remove(original, value);
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref updated, combined, original), original));
        }
    }

    public double PacketRate { get; private set; }
    public double LatencyMs  { get; private set; }

    public StatusService(AppTelemetryHub hub)
    {
        this.hub = hub;
        timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Sample();
        timer.Start();
    }

    private void Sample()
    {
        var now = DateTime.UtcNow;
        var seconds = (now - lastSampleUtc).TotalSeconds;
        // Reads since the last tick are divided by the elapsed seconds, e.g. 300 reads over 1.0 s
        // gives 300. The first tick measures from construction, and a zero interval keeps the
        // previous rate.
        if (seconds > 0)
            PacketRate = (hub.ReadCount - lastReadCount) / seconds;
        lastReadCount = hub.ReadCount;
        lastSampleUtc = now;

        var snapshot = hub.Latest;
        // A snapshot timestamp ahead of the current time is clamped to zero latency.
        LatencyMs = snapshot is null ? 0.0 : Math.Max(0.0, (now - snapshot.Timestamp).TotalMilliseconds);
        updated?.Invoke();
    }

    public void Dispose() => timer.Stop();
}
