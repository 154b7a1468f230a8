namespace Minotra.Domain.Strategy;

/// <summary>
/// Rolling history of gap-to-player per lap per car, fed car-timing
/// snapshots as the race goes on - a persistent <see cref="GapHistory"/> is
/// what makes lap deltas ("we're losing 1.2s per lap to the car behind,
/// whoever's in it") possible, which a single snapshot can't show.
/// </summary>
public sealed class GapHistory
{
    /// <summary>How many laps to remember per car.</summary>
    public const int MaxLaps = 400;

    /// <summary>
    /// Every read and write takes this lock, and the getters hand back copies, so a caller never
    /// sees these collections while Record is changing them.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, SortedDictionary<int, float>> _gaps = new();
    // Gaps recorded while a car was in its pit box would read as huge jumps
    // (its own lap timer keeps running while it's parked), so the lap is
    // remembered per car so charts can skip it.
    private readonly Dictionary<string, HashSet<int>> _pitLaps = new();
    private readonly Dictionary<string, string> _color = new();
    private int _lastPlayerLap = -1;

    public IReadOnlyCollection<string> Cars
    {
        get { lock (_lock) { return _gaps.Keys.ToList(); } }
    }

    /// <summary>Last player lap recorded, -1 if nothing recorded yet.</summary>
    public int LastLap
    {
        get { lock (_lock) { return _lastPlayerLap; } }
    }

    /// <summary>
    /// Record one snapshot. Each car's gap is stamped with
    /// <paramref name="playerLap"/> rather than the car's own completed laps,
    /// so every sample agrees on what "lap 5" is and the trend shows each
    /// car's gap <i>at the same point in the race</i>. Cars in the pits have
    /// the lap marked on every call; gaps are taken only from the first
    /// snapshot of each player lap, and only when the snapshot has a player.
    /// </summary>
    public void Record(int playerLap, IReadOnlyList<CarTiming> cars)
    {
        lock (_lock)
        {
            // Pit laps are marked before the once-per-lap check, so a car that enters its box
            // after that lap's gaps were taken still gets the lap flagged.
            foreach (var car in cars.Where(c => c.InPit))
            {
                if (!_pitLaps.TryGetValue(car.Name, out var pitted))
                {
                    _pitLaps[car.Name] = pitted = new HashSet<int>();
                }
                pitted.Add(playerLap);
            }

            // Any change of lap counts, a lower one included; the same lap seen again only updates
            // pit marks.
            if (playerLap == _lastPlayerLap)
            {
                return;
            }
            // The lap is claimed before looking for the player, so if its first snapshot has no
            // player that lap records no gaps.
            _lastPlayerLap = playerLap;

            foreach (var rel in RaceAnalytics.Relative(cars))
            {
                if (!_gaps.TryGetValue(rel.Car.Name, out var laps))
                {
                    _gaps[rel.Car.Name] = laps = new SortedDictionary<int, float>();
                }
                laps[playerLap] = rel.GapSeconds;
                // Class colour follows the latest recorded snapshot.
                _color[rel.Car.Name] = rel.Car.ClassColor;
                // Keys are sorted, so First is the oldest lap; only one lap is added per call, so
                // this drops at most one.
                while (laps.Count > MaxLaps)
                {
                    laps.Remove(laps.First().Key);
                }
            }
        }
    }

    /// <summary>Gap to player (positive behind, negative ahead) per player lap.</summary>
    public IReadOnlyDictionary<int, float> GapsFor(string car)
    {
        lock (_lock)
        {
            return _gaps.TryGetValue(car, out var laps)
                ? new SortedDictionary<int, float>(laps)
                : new SortedDictionary<int, float>();
        }
    }

    /// <summary>
    /// Player laps a car spent in its pit box - those gaps are the times it
    /// was parked (its own timer kept running), not a real lap's gap, so
    /// charts should skip them.
    /// </summary>
    public IReadOnlySet<int> PitLapsFor(string car)
    {
        lock (_lock)
        {
            return _pitLaps.TryGetValue(car, out var laps)
                ? new HashSet<int>(laps)
                : new HashSet<int>();
        }
    }

    public string ColorFor(string car)
    {
        lock (_lock)
        {
            // Cars never recorded come back white.
            return _color.GetValueOrDefault(car, "#ffffff");
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _gaps.Clear();
            _pitLaps.Clear();
            _color.Clear();
            // Back to -1 so the next Record takes gaps for any lap from 0 on.
            _lastPlayerLap = -1;
        }
    }
}
