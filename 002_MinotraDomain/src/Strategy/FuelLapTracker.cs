/*
 * Records the fuel used on each lap from repeated samples of completed-lap count and fuel level,
 * and summarises the laps marked clean. Update keeps the fuel level at the start of the current
 * lap. When the lap count rises by exactly one, it stores the difference as that lap's usage.
 */
using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

public sealed record FuelLap(int Lap, float Used, bool Clean);

public sealed class FuelLapTracker
{
    private readonly List<FuelLap> _laps = new();
    /// <summary>
    /// -1 means no lap start has been seen yet. The first valid sample sets it and taints that lap,
    /// so a partial first lap is never clean.
    /// </summary>
    private int _stintStart = -1;
    private float _stintStartFuel = float.NaN;
    private bool _stintTainted;

    public const int MaxLaps = 200;

    public IReadOnlyList<FuelLap> Laps => _laps;

    public void Update(int completedLaps, float fuel, bool inPit)
    {
        if (fuel < 0)
            return;
        if (inPit)
            _stintTainted = true;

        if (_stintStart < 0)
        {
            _stintStart = completedLaps;
            _stintStartFuel = fuel;
            _stintTainted = true;
            return;
        }

        // A rise of more than 0.05 over the lap-start level means fuel was added, so this lap's
        // usage is unreliable.
        if (!float.IsNaN(_stintStartFuel) && fuel > _stintStartFuel + 0.05f)
            _stintTainted = true;
        if (completedLaps > _stintStart)
        {
            // A jump of more than one lap records nothing. For example, a lap-10 start at 30.0 and
            // a lap-11 sample at 27.5 store 2.5.
            if (completedLaps == _stintStart + 1 && !float.IsNaN(_stintStartFuel))
            {
                float used = _stintStartFuel - fuel;
                _laps.Add(new FuelLap(completedLaps, used, !_stintTainted && used > 0));
                // Keeps at most MaxLaps entries, dropping the oldest first.
                if (_laps.Count > MaxLaps)
                    _laps.RemoveAt(0);
            }

            _stintStart = completedLaps;
            _stintStartFuel = fuel;
            // The next lap starts tainted if the car is already in the pit.
            _stintTainted = inPit;
        }
        else if (completedLaps < _stintStart)
        {
            // A falling lap count clears all history and lap-start state.
            Reset();
        }
    }

    public float? Average(int n = 5)
    {
        List<FuelLap> clean = _laps.Where(current => current.Clean).TakeLast(n).ToList();
        return clean.Count == 0 ? null : clean.Average(current => current.Used);
    }

    public FuelLap? LastClean => _laps.LastOrDefault(current => current.Clean);

    public float? BestClean => _laps.Where(current => current.Clean).Select(current => (float?)current.Used).Min();

    public void Reset()
    {
        _laps.Clear();
        _stintStart = -1;
        _stintStartFuel = float.NaN;
        _stintTainted = false;
    }
}
