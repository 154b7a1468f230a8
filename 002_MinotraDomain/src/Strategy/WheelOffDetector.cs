namespace Minotra.Domain.Strategy;

/// <summary>
/// Infers "car is in the barriers" from per-wheel tyre load: in a wall ride the affected
/// corners drop near zero while the speed stays high. Flags are read through
/// <see cref="WheelOffDetector.Off"/>.
/// </summary>
public sealed class WheelOffDetector
{
    /// <summary>Speed gate: slow cars can have near-zero loads from bumps without being off.</summary>
    public const float MinSpeedKmh = 30f;
    /// <summary>A corner is "off" when its load falls below this fraction of the mean of the
    /// other three.</summary>
    public const float LoadFraction = 0.08f;
    /// <summary>A mean load of the other three corners below this is not a car loaded on
    /// track, so a missing load at the fourth corner is not counted.</summary>
    public const float MinOthersLoadN = 400f;
    /// <summary>How long a corner must stay near zero before the flag raises (bump rejection:
    /// ride over kerbs reads as a single-frame dip).</summary>
    public const double HoldSeconds = 4d;
    /// <summary>Same, but with the corner already showing suspension damage.</summary>
    public const double HoldSecondsDamaged = 1.5;
    /// <summary>Suspension-damage fraction at this corner counts as "damaged" for the
    /// corroborated (faster) raise.</summary>
    public const float DamagedSuspension = 0.3f;

    readonly double[] since = new double[] { -1d, -1d, -1d, -1d }; // time the corner first looked off, -1 = not
    /// <summary>
    /// Flags only latch on. They are cleared only by Reset or the pit lane, not by low speed,
    /// missing loads or a recovered corner.
    /// </summary>
    readonly bool[] off = new bool[4];

    /// <summary>
    /// Drops the persisted per-corner state: the raised flags and the hold timers.
    /// </summary>
    public void Reset()
    {
        Array.Clear(off);
        for (var i = 0; i < 4; i++) since[i] = -1d;
    }

    /// <summary>
    /// This is a live view of the flags. Update returns copies.
    /// </summary>
    public IReadOnlyList<bool> Off => off;

    /// <summary>
    /// One observation. <paramref name="loads"/>: N per corner, LF RF LR RR.
    /// <paramref name="speedKmh"/>: the car's. Returns the per-corner flags.
    /// </summary>
    public bool[] Update(float[] loads, float speedKmh, float[] suspensionDamage, bool inPitLane, double t)
    {
        // The pit lane is off the track: never off in the pit lane, and drop any held
        // timer so the moment it looked off doesn't count down there.
        if (inPitLane)
        {
            Array.Clear(off);
            for (var i = 0; i < 4; i++) since[i] = -1d;
            return off.ToArray();
        }
        // Missing or short load data, or speed under 30 km/h, restarts the hold timers but keeps
        // raised flags.
        if (loads == null || loads.Length < 4 || speedKmh < MinSpeedKmh)
        {
            for (var i = 0; i < 4; i++) since[i] = -1d;
            return off.ToArray();
        }
        for (var i = 0; i < 4; i++)
        {
            float sum = 0f;
            // Negative loads count as zero in the mean.
            for (var j = 0; j < 4; j++) if (j != i) sum += Math.Max(0f, loads[j]);
            // Example: the others at 3000 N each put the off line at 0.08 × 3000 = 240 N.
            var others = sum / 3f;
            // Without load on the other corners the corner's lack of load isn't a wall signature.
            if (others < MinOthersLoadN || loads[i] >= LoadFraction * others)
                { since[i] = -1d; continue; }
            // The timer starts on the first frame a corner looks off, and any recovery frame
            // restarts it.
            if (since[i] < 0d) since[i] = t;
            // A corner already showing real suspension damage is confirmed on the short hold.
            var damaged = suspensionDamage is { Length: >= 4 } d && d[i] >= DamagedSuspension;
            if (t - since[i] >= (damaged ? HoldSecondsDamaged : HoldSeconds))
                off[i] = true;
        }
        return off.ToArray();
    }
}
