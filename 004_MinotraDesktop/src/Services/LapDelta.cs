namespace Minotra.Desktop.Services;

/// <summary>Live delta vs your best lap.
///
/// The fastest clean lap's track-position→time profile is kept. For where you are now, its time is
/// interpolated at the same position and compared with the elapsed time of the current lap.
///
/// There is no delta until a best lap has been kept. A lap touched by the pits is never kept as the best.
/// Laps are told apart by the completed-lap counter.</summary>
public sealed class LapDelta
{
    private readonly List<(float FracInLap, int ElapsedTimeMs)> _cur = [];
    private List<(float FracInLap, int ElapsedTimeMs)>? _best;
    private int _bestMs = int.MaxValue;
    private int _lastCompleted = -1;
    private bool _protected;        // whether the lap in progress has stayed out of the pits

    public void Sample(int completedLaps, float frac, int currentLapMs, int lastLapMs, int bestLapMs,
        bool inPit)
    {
        if (completedLaps != _lastCompleted)
        {
            // The first sample after construction or Reset only records the lap count, because
            // there is no finished lap to judge.
            if (_lastCompleted >= 0)
            {
                // The lap just finished becomes the comparison only if it stayed out of the pits, has
                // enough samples and beats the lap kept so far.
                if (_protected && _cur.Count > 20 && lastLapMs > 0 && lastLapMs < _bestMs
                    && (bestLapMs <= 0 || lastLapMs <= bestLapMs))
                {
                    // A copy, not a reference to the list that is cleared below.
                    _best = new List<(float, int)>(_cur);
                    _bestMs = lastLapMs;
                }
            }
            _cur.Clear();
            _lastCompleted = completedLaps;
            _protected = !inPit;   // a lap started in the pits is not clean
        }

        if (inPit) _protected = false;

        // Keep a sample each time the car has moved on by 0.2 % of the lap.
        if (frac < 0f || currentLapMs <= 0) return;
        // Positions must rise strictly, which keeps the list sorted for FindIndex. Steps of 0.002
        // mean at most about 500 samples per lap.
        if (_cur.Count == 0 || frac > _cur[^1].FracInLap + 0.002f)
            _cur.Add((frac, currentLapMs));
    }

    /// <summary>Current delta in seconds — negative when you're ahead of your best lap.</summary>
    public float? DeltaNow(float frac, int currentLapMs)
    {
        var best = _best;
        // Positions outside the kept lap's sampled range give no delta; there is no extrapolation.
        if (best is null || best.Count <= 1 || frac <= best[0].FracInLap || frac >= best[^1].FracInLap
            || currentLapMs <= 0) return null;

        // Best lap is interpolated to where frac — fractional progress through the lap — matches,
        // then compared to your elapsed time this lap.
        int i = best.FindIndex(x => x.FracInLap >= frac);
        if (i <= 0) return null;
        var (f0, t0) = best[i - 1];
        var (f1, t1) = best[i];
        // For example, with (0.500, 50000) and (0.502, 50200), frac 0.501 gives 50100 ms. A
        // current 50300 ms then gives +0.2 s.
        float bestMs = t0 + (t1 - t0) * (frac - f0) / Math.Max(1e-6f, f1 - f0);
        return (currentLapMs - bestMs) / 1000f;
    }

    public void Reset() { _cur.Clear(); _best = null; _bestMs = int.MaxValue; _lastCompleted = -1; }
}
