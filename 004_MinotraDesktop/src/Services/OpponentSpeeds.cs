using Talredex.Telemetry;
using Snapshot = Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>Opponent speed per car, measured from positions.</summary>
public sealed class OpponentSpeeds
{
    /// <summary>
    /// Shortest interval worth a rate; denser packets smooth over more of their own steps.
    /// </summary>
    private const double MinInterval = 0.25;

    /// <summary>Interval over which the stationary-car test is trusted as is; the wire's speed is quantised at shorter ones.</summary>
    private const double StationaryInterval = 1.0;

    /// <summary>
    /// Single reading above this (m/s) means a teleport or a respawn, not a racing car.
    /// </summary>
    private const float MaxMetresPerSecond = 120f;

    /// <summary>
    /// Last time, position and smoothed speed per car.
    /// </summary>
    private readonly Dictionary<long, (double t, float x, float z, float? emaS)> states = new();

    private bool respawnSeen;

    /// <summary>
    /// Broadcast id for a car: its car id, or one made from race number and index when it has none.
    /// </summary>
    public static long IdOf(Snapshot.OpponentEntry o) => o.CarId < 0 ? o.RaceNumber * 1000L + o.Index : o.CarId;

    /// <remarks>
    /// Called every track frame while driving, i.e. several times a second per car.
    /// </remarks>
    public void Update(IReadOnlyList<Snapshot.OpponentEntry> cars, double now)
    {
        // When any opponent reports over 1 km/h, nothing is measured and Kmh returns the wire
        // value for every car.
        respawnSeen = cars.Any(b => !b.IsPlayer && b.SpeedKmh > 1f);

        if (respawnSeen)
        {
            return;
        }

        foreach (var car in cars)
        {
            // A position exactly at the origin counts as none.
            if (car.IsPlayer || (car.PosX == 0 && car.PosZ == 0))
            {
                continue;
            }

            long id = IdOf(car);
            if (!states.TryGetValue(id, out var prev))
            {
                // First sighting stores the position only; speed stays null until a second
                // reading.
                states[id] = (now, car.PosX, car.PosZ, null);
                continue;
            }

            double interval = now - prev.t;
            float d = MathF.Sqrt((car.PosX - prev.x) * (car.PosX - prev.x) +
                                 (car.PosZ - prev.z) * (car.PosZ - prev.z));
            bool moved = d > 0.05f;
            // Skipped readings leave the stored point alone, so the next rate spans the whole
            // interval; a car moving 5 cm or less waits a full second.
            if (interval < MinInterval || (!moved && interval < StationaryInterval))
            {
                continue;
            }

            float metresPerSecond = (float)(d / interval);
            if (metresPerSecond > MaxMetresPerSecond)
            {
                // Over 120 m/s (432 km/h) the baseline restarts and the smoothed speed is cleared.
                states[id] = (now, car.PosX, car.PosZ, null);
                continue;
            }

            float kmh = metresPerSecond * 3.6f;
            // Even-weight smoothing: 100 then 120 gives 110.
            states[id] = (now, car.PosX, car.PosZ, prev.emaS is { } ema ? 0.5f * ema + 0.5f * kmh : kmh);
        }
    }

    /// <summary>The wire's value when the wire carries opponent speeds, else the local rate.</summary>
    /// <remarks>
    /// The local rate is <c>null</c> until measured.
    /// </remarks>
    public float? Kmh(Snapshot.OpponentEntry o)
    {
        if (respawnSeen)
        {
            return o.SpeedKmh;
        }

        // An unseen car gives null.
        return states.TryGetValue(IdOf(o), out var s) ? s.emaS : null;
    }

    /// <remarks>
    /// On a session change, so a track looked at earlier can't hand back one now.
    /// </remarks>
    public void Reset()
    {
        states.Clear();
    }
}
