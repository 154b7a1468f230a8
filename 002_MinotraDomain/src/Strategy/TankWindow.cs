using System;

namespace Minotra.Domain.Strategy;

/// <summary>
/// The pit window a tank-limited race imposes. <see cref="StopsNeeded"/> is the
/// minimum stop count (0 = one tank makes the flag, 1 = one stop suffices,
/// 2+ = tank-limited). The window is [<see cref="OpenLap"/>, <see cref="CloseLap"/>],
/// inclusive at both edges.
/// </summary>
public readonly record struct TankWindow(int StopsNeeded, int OpenLap, int CloseLap, int LapsOfFuel)
{
    /// <summary>
    /// The first/last lap of the stop window (0/0 when no stop is needed).
    /// </summary>
    public static TankWindow Compute(int lapsRemaining, float fuel,
        float fuelPerLap, float tank, float reserve)
    {
        if (fuelPerLap <= 0 || lapsRemaining <= 0)
            return new TankWindow(0, 0, 0, 0);
        var lapsOfFuel = (int)Math.Floor(Math.Max(0f, fuel - reserve) / fuelPerLap);
        if (lapsOfFuel >= lapsRemaining) return new TankWindow(0, 0, 0, lapsOfFuel);
        // Without a tank size, one stop is assumed. The window opens up to three laps before the
        // fuel runs out, never before lap 1.
        if (tank <= 0) return new TankWindow(1, Math.Max(1, lapsOfFuel - 3), Math.Max(1, lapsOfFuel), lapsOfFuel);
        var perTank = Math.Max(1, (int)Math.Floor((tank - reserve) / fuelPerLap));
        var stops = (int)Math.Ceiling((lapsRemaining - lapsOfFuel) / (float)perTank);
        var latest = Math.Max(1, lapsRemaining - stops * perTank);
        var earliest = Math.Max(1, lapsOfFuel);
        // Example: 30 laps, fuel 25, tank 21, reserve 1, 2 L/lap. That is 12 laps on board and 10
        // per tank, so 2 stops in a window of laps 10–12.
        return new TankWindow(stops, Math.Min(latest, earliest), earliest, lapsOfFuel);
    }
}
