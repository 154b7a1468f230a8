/*
 * Tracks pit stops and stint length for each car across repeated timing snapshots. Update must see
 * each snapshot so that pit entry and exit are caught. For then reads the state stored for that
 * car.
 */
using System;
using System.Collections.Generic;

namespace Minotra.Domain.Strategy;

public sealed record CarStint(int Stops, int StintLaps, bool InPit, bool OutLap);

public sealed class CarStintTracker
{
    private readonly Dictionary<string, State> _states = new();

    /// <summary>
    /// Uses the car id when it is non-negative; otherwise name plus number, or the name alone.
    /// </summary>
    public static string KeyOf(CarTiming c) => c.CarId switch
    {
        >= 0 => $"#{c.CarId}",
        _ when c.Number > 0 => $"{c.Name}#{c.Number}",
        _ => c.Name,
    };

    public void Update(IReadOnlyList<CarTiming> cars)
    {
        foreach (CarTiming c in cars)
        {
            string key = KeyOf(c);
            if (!_states.TryGetValue(key, out State? s))
                _states[key] = s = new State { InPit = c.InPit, LastResetLapCount = 0 };
            if (c.InPit && !s.InPit)
                s.Stops++;
            if (!c.InPit && s.InPit)
            {
                // Leaving the pit restarts the stint count and marks the out lap at the current
                // lap count.
                s.LastResetLapCount = c.Laps;
                s.OutLapAt = c.Laps;
            }

            s.InPit = c.InPit;
        }
    }

    public CarStint For(CarTiming c)
    {
        if (!_states.TryGetValue(KeyOf(c), out State? s))
            return new CarStint(0, 0, c.InPit, false);

        // For example, exiting at lap 12 and now at lap 15 gives 3 stint laps.
        int laps = Math.Max(0, c.Laps - Math.Max(0, s.LastResetLapCount));
        // Out lap holds while the lap count still equals the count at pit exit.
        bool outLap = !s.InPit && s.OutLapAt >= 0 && c.Laps == s.OutLapAt;
        return new CarStint(s.Stops, laps, s.InPit, outLap);
    }

    public void Reset()
    {
        _states.Clear();
    }

    private sealed class State
    {
        public bool InPit;
        public int Stops;
        public int LastResetLapCount = -1;
        public int OutLapAt = -1;
    }
}
