using System;
using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Tracks competitor pit stops lap by lap, predicts each rival's next stop and clusters
/// the predicted stops into pit-rush windows. Deliberately dependency-free; the UI layer
/// renders the output.
/// </summary>
/// <remarks>
/// A pit-rush window opens when at least <see cref="PitRushMinRivals"/> rivals are
/// predicted to stop within <see cref="PitRushWindowLaps"/> laps of each other. Predictions
/// come from each rival's mean observed stop spacing; without one, the player's prior
/// stint length stands in and the prediction counts as estimated.
/// </remarks>
public sealed class OpponentStrategyTracker
{
    public const int PitRushMinRivals = 3;
    public const int PitRushWindowLaps = 2;

    private readonly Dictionary<string, OpponentTrack> tracks = new();
    private float playerBestLapSeconds;

    public IReadOnlyList<OpponentPrediction> Predictions { get; private set; } = Array.Empty<OpponentPrediction>();
    public IReadOnlyList<PitRushWindow> PitRushWindows { get; private set; } = Array.Empty<PitRushWindow>();

    /// <summary>One poll. The frames list is rebuilt by the caller; the tracker owns the
    /// per-car state across calls. <paramref name="priorStintLaps"/> stands in for a rival's
    /// stint length until its own stop spacing is known; 0 when unknown.</summary>
    public void Update(
        IReadOnlyList<OpponentFrame> frames,
        int raceTotalLaps,
        float playerBestLapSeconds = 0f,
        int priorStintLaps = 0)
    {
        // Keeps the lowest positive best lap across polls; a zero or negative argument never
        // overwrites it. Player frames below also lower it.
        if (playerBestLapSeconds > 0f)
            this.playerBestLapSeconds = this.playerBestLapSeconds <= 0f
                ? playerBestLapSeconds : Math.Min(this.playerBestLapSeconds, playerBestLapSeconds);

        // Every opponent row seen this poll. Tracks that are no longer on the frame hold
        // nothing back once they go stale — we prune them at the end.
        var seen = new HashSet<string>(frames.Count);
        foreach (var frame in frames)
        {
            if (frame.IsPlayer)
            {
                if (frame.BestLapSeconds > 0f)
                    this.playerBestLapSeconds = this.playerBestLapSeconds <= 0f
                        ? frame.BestLapSeconds : Math.Min(this.playerBestLapSeconds, frame.BestLapSeconds);
                continue;
            }

            // Key by car id where the simulator reports one. Opponents without one fall
            // back to their name (plus race number), then to their index.
            string key = frame.CarId >= 0 ? $"c{frame.CarId}"
                : frame.Name.Length > 0 ? frame.RaceNumber > 0 ? $"{frame.Name} #{frame.RaceNumber}" : frame.Name
                : $"p{frame.Index}";
            seen.Add(key);

            // A new track takes the frame's current pit status as its last status, so a car first
            // seen already in the completed status does not count a stop.
            if (!tracks.TryGetValue(key, out var track))
            {
                track = new OpponentTrack
                {
                    Name = frame.Name,
                    RaceNumber = frame.RaceNumber,
                    CarId = frame.CarId,
                    Position = frame.Position,
                    Laps = frame.Laps,
                    LastPitStatus = frame.PitStatus,
                };
                tracks[key] = track;
            }

            if (track.Name.Length == 0 && frame.Name.Length > 0) track.Name = frame.Name;
            track.Index = frame.Index;
            track.Position = frame.Position;
            if (frame.BestLapSeconds > 0f)
                track.BestLapSeconds = track.BestLapSeconds <= 0f
                    ? frame.BestLapSeconds : Math.Min(track.BestLapSeconds, frame.BestLapSeconds);

            // A pit stop is the rising edge into the completed status.
            if (frame.PitStatus == FrameTelemetry.PitStatusCompleted &&
                track.LastPitStatus != FrameTelemetry.PitStatusCompleted)
            {
                track.CompletedStops++;
                // Laps since the previous stop, or since the start for the first one, and at least
                // 1. Example: stops at laps 18 and 35 give gaps 18 and 17, so the mean is 17.5.
                var gap = Math.Max(1f, frame.Laps - (track.LastStopLap ?? 0));
                track.GapLapsSum += gap;
                track.MeanFuelResetGap = track.GapLapsSum / track.CompletedStops;
                track.LastStopLap = frame.Laps;
            }
            // Stored after the edge test so the next poll compares against this one. Staying in
            // the completed status counts one stop, not one per poll.
            track.LastPitStatus = frame.PitStatus;
            track.Laps = frame.Laps;
        }

        // Drop cars the UI stopped polling (retirements, mid-session swaps).
        foreach (var key in tracks.Keys.Where(k => !seen.Contains(k)).ToList())
            tracks.Remove(key);

        var list = tracks.Values
            .Select(t => new OpponentPrediction
            (
                Index: t.Index,
                Name: t.Name,
                RaceNumber: t.RaceNumber,
                CarId: t.CarId,
                Position: t.Position,
                Laps: t.Laps,
                ObservedStints: t.CompletedStops,
                PredictedPitLap: PredictLap(t) ?? EstimatePitLap(t, priorStintLaps, raceTotalLaps),
                StopsLeft: StopsRemaining(t, priorStintLaps, raceTotalLaps),
                PaceGapToPlayerSeconds: BestLapSeconds(t),
                InPitRush: false,
                Estimated: PredictLap(t) is null,
                StrategyClass: StrategyLabel(t, raceTotalLaps - (t.LastStopLap ?? 0))
            ))
            .OrderBy(t => t.Position)
            .ToList();

        // Only measured predictions feed pit-rush detection. Estimated ones from the prior stint
        // never open a window.
        PitRushWindows = DetectPitRushWindows(list.Where(t => !t.Estimated && t.PredictedPitLap is > 0).ToList());
        // Membership is matched by Name, not by the track key.
        var rushed = new HashSet<string>(PitRushWindows.SelectMany(w => PitRushMemberNames(list, w)));
        Predictions = list
            .Select(t => t with { InPitRush = rushed.Contains(t.Name) })
            .ToList();
    }

    /// <summary>
    /// Gap of the rival's best lap to the player's best. Positive means slower. Null until both are
    /// known.
    /// </summary>
    private float? BestLapSeconds(OpponentTrack t) =>
        t.BestLapSeconds > 0f && playerBestLapSeconds > 0f ? t.BestLapSeconds - playerBestLapSeconds : null;

    private static IReadOnlyList<PitRushWindow> DetectPitRushWindows(IReadOnlyList<OpponentPrediction> ranked)
    {
        var pit = ranked
            .Where(t => t.PredictedPitLap is > 0)
            .Select(t => (t.Name, t.PredictedPitLap!.Value))
            .OrderBy(t => t.Item2)
            .ToList();
        // Fewer than PitRushMinRivals predicted stops cannot form a window.
        if (pit.Count < PitRushMinRivals) return Array.Empty<PitRushWindow>();

        var windows = new List<PitRushWindow>();
        // Predicted laps 20, 21, 22, 25: the first three span 2 laps, so a window 20–22 with 3
        // rivals opens. Lap 25 is more than 2 laps past its opening lap, so it stays out.
        for (int i = 0; i + PitRushMinRivals - 1 < pit.Count; i++)
        {
            if (pit[i + PitRushMinRivals - 1].Item2 - pit[i].Item2 > PitRushWindowLaps) continue;

            int end = i + PitRushMinRivals;
            while (end < pit.Count && pit[end].Item2 - pit[i].Item2 <= PitRushWindowLaps) end++;
            windows.Add(new PitRushWindow(pit[i].Item2, pit[end - 1].Item2, end - i));
            // Resumes after the window's last member, so windows never share a rival.
            i = end - 1;
        }
        return windows;
    }

    private static IEnumerable<string> PitRushMemberNames(
        IReadOnlyList<OpponentPrediction> ranked,
        PitRushWindow window) =>
        ranked.Where(t => t.PredictedPitLap is { } lap && lap >= window.OpenLap && lap <= window.CloseLap)
              .Select(t => t.Name);

    private static int? PredictLap(OpponentTrack t)
    {
        // A rival in the completed status is predicted to pit on its current lap.
        if (t.LastPitStatus == FrameTelemetry.PitStatusCompleted) return t.Laps;
        if (t.MeanFuelResetGap is { } mean)
            return Math.Max(t.Laps, (t.LastStopLap ?? 0) + (int)Math.Round(mean));
        return null;
    }

    // No observed stop spacing yet: the player's prior stint length stands in, counted
    // from the rival's last stop (or the start). Stops at or past the finish are dropped.
    private static int? EstimatePitLap(OpponentTrack t, int priorStintLaps, int totalLaps)
    {
        // Fills in only where no measured spacing exists and a positive prior stint is given. A
        // rival in the completed status gets no estimate.
        if (t.MeanFuelResetGap.HasValue || priorStintLaps <= 0 ||
            t.LastPitStatus == FrameTelemetry.PitStatusCompleted) return null;
        int pit = (t.LastStopLap ?? 0) + priorStintLaps;
        // A race length of 0 or less means no finish cutoff.
        if (totalLaps > 0 && pit >= totalLaps) return null;
        return Math.Max(t.Laps, pit);
    }

    private static int? StopsRemaining(OpponentTrack t, int priorStintLaps, int totalLaps)
    {
        float stint = t.MeanFuelResetGap ?? priorStintLaps;
        if (stint <= 0f || totalLaps <= 0) return null;
        float lapsLeft = totalLaps - (t.LastStopLap ?? 0);
        // The last stint needs no stop, hence the −1. Example: 60 laps, last stop 20, stint 17.5:
        // 40 / 17.5 = 2.29, rounded up to 3, gives 2 stops.
        return Math.Max(0, (int)Math.Ceiling(lapsLeft / stint) - 1);
    }

    private static string StrategyLabel(OpponentTrack t, int remainingLaps)
    {
        if (t.MeanFuelResetGap is { } mean && mean > 0f && remainingLaps > 0)
        {
            // Same count as StopsRemaining, but only from measured spacing.
            int stops = Math.Max(0, (int)Math.Ceiling(remainingLaps / mean) - 1);
            return $"{stops}";
        }
        // Without a measured spacing the label is the count of stops seen, or empty before the
        // first one.
        return t.CompletedStops <= 0 ? "" : $"{t.CompletedStops}";
    }

    public void Reset()
    {
        tracks.Clear();
        playerBestLapSeconds = 0f;
        Predictions = Array.Empty<OpponentPrediction>();
        PitRushWindows = Array.Empty<PitRushWindow>();
    }

    /// <summary>
    /// Per-car state carried across polls, keyed in tracks.
    /// </summary>
    private sealed class OpponentTrack
    {
        public int Index;
        public int RaceNumber;
        public int Position;
        public int Laps;
        public int? LastStopLap;
        public float GapLapsSum;
        public int CompletedStops;
        public float? MeanFuelResetGap;
        public float BestLapSeconds;
        public string Name = "";
        public int CarId = -1;
        public string LastPitStatus = "";
    }
}
