using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Pit loss, measured off the car: the extra lap time of the in-lap plus the out-lap over
/// two reference laps, averaged over the last few stops.
/// </summary>
/// <remarks>
/// Delta formula:
///   pitInLap + pitOutLap - 2 × referenceLap
/// </remarks>
public sealed class PitDeltaMeter
{
    public const float MinDeltaSeconds = 5f;     // shorter means an abandoned stop
    public const float MaxDeltaSeconds = 120f;   // longer means slow-down or mechanical stop; not mean lane loss
    private const int Window = 5;
    private readonly Queue<float> deltas = new();

    public int StopCount => deltas.Count;

    /// <summary>Mean lane loss across the retained stops (trimmed to 5), or null before the
    /// first valid reading.</summary>
    public float? Measured => deltas.Count > 0 ? deltas.Average() : null;

    /// <summary>One stop. Both lap times and the reference are seconds; pass 0 to feed
    /// nothing. Returns the reading that was recorded, or null if it was rejected.</summary>
    public float? AddStop(float pitInLapSeconds, float pitOutLapSeconds, float referenceLapSeconds)
    {
        if (pitInLapSeconds <= 0f || pitOutLapSeconds <= 0f || referenceLapSeconds <= 0f) return null;

        // Example: in-lap 98 s, out-lap 95 s, reference 80 s give 98 + 95 − 160 = 33 s.
        float delta = pitInLapSeconds + pitOutLapSeconds - 2f * referenceLapSeconds;
        // Readings outside 5–120 s are not recorded and leave Measured unchanged.
        if (delta < MinDeltaSeconds || delta > MaxDeltaSeconds) return null;

        deltas.Enqueue(delta);
        while (deltas.Count > Window) deltas.Dequeue();
        return delta;
    }

    public void Reset() => deltas.Clear();
}
