namespace Minotra.Domain.Strategy;

/// <summary>A single pit-road visit.</summary>
/// <param name="Number">Stop number in the race, 0 when the visit wasn't an actual stop.</param>
/// <param name="Lap">Completed laps at the pit entry.</param>
/// <param name="FuelAdded">Litres added; 0 for a visit with no refuel.</param>
/// <param name="StationarySeconds">Zero-speed time in the pit box — the part a driver measures as "pit stop".</param>
/// <param name="LaneSeconds">Entry to exit on the pit road, with the limiter.</param>
/// <param name="Planned">The box call was up during the visit.</param>
/// <param name="IsStop">Stationary time corresponds to serving a stop rather than a garage exit.</param>
public sealed record PitVisit(int Number, int Lap, float FuelAdded,
    double StationarySeconds, double LaneSeconds, bool Planned, bool IsStop)
{
    /// <summary>The same as <see cref="IsStop"/>: a stop served, not a garage exit.</summary>
    public bool IsRealStop => IsStop;
}

/// <summary>
/// Turns the car's pit flag plus speed into pit-lane visits with their stationary and total time.
/// </summary>
public sealed class PitStopTracker
{
    /// <summary>
    /// Stationary time below this is not counted as a stop.
    /// </summary>
    public const double MinStopSeconds = 2.0;

    /// <summary>At or above this, a stationary stretch before the first completed lap is a
    /// garage exit rather than a stop.</summary>
    public const double GarageSeconds = 90.0;

    readonly List<PitVisit> visits = [];
    double entryTime;                     // when the car entered the pit lane
    double stationarySince = -1;          // -1 while not stationary
    double totalStationary;
    float fuelAtEntry;
    int completedLapsAtEntry;
    bool plannedAtEntry;

    public PitPhase Phase { get; private set; }
    public IReadOnlyList<PitVisit> Visits => visits;
    public int StopsMade => visits.Count(v => v.IsStop);

    public PitVisit? LastVisit => visits.Count > 0 ? visits[^1] : null;

    /// <summary>Stationary time of the current visit so far, including a stretch still running.</summary>
    public double StationaryNow(double t) =>
        totalStationary + (stationarySince >= 0 ? t - stationarySince : 0);

    /// <summary>Feed once per telemetry tick. Returns a visit when one completed.</summary>
    /// <param name="t">A monotonic clock in seconds.</param>
    public PitVisit? Update(bool inPitLane, float speedKmh, float fuel, int completedLaps,
        double t, bool boxCallActive)
    {
        // Entry tick: set up the visit, then fall through so this same tick is also sampled below.
        if (Phase == PitPhase.OnTrack)
        {
            if (!inPitLane) return null;
            Phase = PitPhase.PitLane;
            entryTime = t;
            totalStationary = 0;
            stationarySince = -1;       // currently not stationary
            fuelAtEntry = fuel;
            completedLapsAtEntry = completedLaps;
            plannedAtEntry = boxCallActive;
        }

        if (inPitLane)
        {
            // Keeps the lowest fuel seen in the lane, so fuel burnt before the box doesn't shrink
            // FuelAdded: 20.0 at entry, 19.8 at the box, 60.0 at exit adds 40.2.
            fuelAtEntry = Math.Min(fuelAtEntry, fuel);
            // Hysteresis: the car becomes stationary below 1 km/h but must exceed 3 km/h to count
            // as moving again, so creeping in the box doesn't split one stop into several.
            var stationary = speedKmh < (Phase == PitPhase.Stopped ? 3f : 1f);
            if (stationary && stationarySince < 0) stationarySince = t;
            if (!stationary && stationarySince >= 0)
            {
                totalStationary += t - stationarySince;
                stationarySince = -1;
            }
            Phase = stationary ? PitPhase.Stopped : PitPhase.PitLane;
            return null;
        }

        // Left the pit road.
        if (stationarySince >= 0)
        {
            totalStationary += t - stationarySince;
            stationarySince = -1;
        }

        // A stop needs a real stationary stretch; a long one before the first lap is a garage exit.
        var isStop = totalStationary >= MinStopSeconds &&
                     (completedLapsAtEntry != 0 || totalStationary < GarageSeconds);
        // Under 0.5 L is reported as no refuel.
        var fuelAdded = Math.Max(0f, fuel - fuelAtEntry);
        // StopsMade is read before the Add, so the first stop gets number 1; non-stops get 0 and
        // don't advance it.
        var visit = new PitVisit(isStop ? StopsMade + 1 : 0, completedLapsAtEntry,
            fuelAdded < 0.5f ? 0 : fuelAdded,
            totalStationary, t - entryTime, plannedAtEntry, isStop);
        visits.Add(visit);

        Phase = PitPhase.OnTrack;
        return visit;
    }

    /// <summary>
    /// The per-visit fields are not cleared here because the next pit entry overwrites them.
    /// </summary>
    public void Reset()
    {
        visits.Clear();
        Phase = PitPhase.OnTrack;
        stationarySince = -1;
        totalStationary = 0;
    }
}
