using Minotra.Domain.Localization;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Minotra.Domain.Strategy;

/// <summary>
/// The engine behind the post-race debrief (doc/19-post-race-debrief.md). Given the lap times, the
/// fuel curve and the verbal calls of a finished session it reconstructs, in plain seconds:
/// which laps were pit stops, how long each stint ran and at what pace, and above all — which
/// moments COST TIME. The "what-if" analysis is a deliberately simple counterfactual: it replays
/// the recorded race with different stop timings through the measured fuel burn and the fitted
/// falloff, no simulation, just arithmetic. The numbers are honest at one lap of resolution.
///
/// Everything here is a pure function of recorded data: reviewing a session never consults the
/// live car.
/// </summary>
public static class RaceDebrief
{
    /// <summary>
    /// Analyse a recorded session. <paramref name="raw"/>: every lap completion as a flat record
    /// (pits included). <paramref name="calls"/>: the verbal clerk transcript.
    /// </summary>
    public static DebriefResult Analyse(IReadOnlyList<DebriefLap> raw, IReadOnlyList<DebriefCall> calls)
    {
        var notes = new List<string>();
        // The live clerk can log the same completed lap twice — keep the later record per lap number.
        var laps = raw.Where(l => l.Lap > 0).GroupBy(l => l.Lap).Select(g => g.Last()).OrderBy(l => l.Lap).ToList();
        // With fewer than three distinct laps there is nothing to analyse, but the calls are still
        // reviewed, against no stops and with no what-if.
        if (laps.Count < 3)
            return new DebriefResult(Array.Empty<DebriefStop>(), Array.Empty<DebriefStint>(), 0, 0, null, ReviewCalls(calls, Array.Empty<int>(), _ => null), new[] { Strings.DebriefTooFewLaps });

        var laneStops = FindStops(laps);
        var laneByLap = IndexStintLanes(laps, laneStops);
        var laneLaps = FilterToMainLane(laps, laneStops, laneByLap);
        // A reference of 0 makes every stop loss below NaN, so stops are still listed but carry no
        // cost.
        var refSeconds = laneLaps.Count > 0 ? Median(laneLaps.Select(l => l.Seconds)) : 0.0;
        if (laneLaps.Count < 3)
            notes.Add(Strings.DebriefTooFewPaceLaps);
        double pace = ComputePace(laneLaps, laneByLap);
        // A negative slope is clamped to 0, so the what-if never rewards running older tyres.
        if (pace < 0)
        {
            notes.Add(Strings.DebriefPaceLineCounterPositive);
            pace = 0;
        }

        // Stop loss: how many seconds were the stop laps worse than the reference lap?
        var detected = new List<DebriefStop>();
        foreach (var s in laneStops)
        {
            // The lap range runs from the first pit lap through the out-lap. For a stop on laps
            // 12–13 it counts laps 12, 13 and 14.
            var lapsOfStop = laps.Where(l => l.Lap >= s.Lap && l.Lap <= s.LastPitLap + 1).ToList(); // out-lap included
            // The loss is the excess over the reference for each lap. Laps of 95, 88 and 82 s
            // against an 80 s reference give 265 − 240 = 25 s. One untimed lap makes the whole
            // loss NaN.
            double loss = refSeconds > 0 && lapsOfStop.Count > 0 && lapsOfStop.All(l => l.Seconds > 0)
                ? lapsOfStop.Sum(l => l.Seconds) - lapsOfStop.Count * refSeconds
                : double.NaN;
            detected.Add(s with { LossSeconds = loss });
        }

        // NaN losses and losses of zero or below are left out, so a stop faster than reference
        // never lowers the figure.
        var losses = detected.Where(s => !double.IsNaN(s.LossSeconds) && s.LossSeconds > 0).Select(s => s.LossSeconds).ToList();
        double? medianLoss = losses.Count > 0 ? Median(losses) : null;

        var stints = BuildStints(laps, laneStops, laneLaps);
        var stopLaps = laneStops.Select(s => s.Lap).ToList();
        var reviews = ReviewCalls(calls, stopLaps, whatIf: lap =>
        {
            if (stopLaps.Count == 0) return null;                                  // nothing to reschedule
            // The call is tied to the first stop at or after its lap. A call after the last stop
            // moves the last stop.
            int i = stopLaps.FindIndex(s => s >= lap);
            if (i < 0) i = stopLaps.Count - 1;
            var curve = WhatIfCurve(laps, stopLaps, i, pace);
            var best = curve.FirstOrDefault(p => p.Lap == lap);
            // A lap outside the stop's window has no point, so it also yields null.
            return best is { OutOfFuel: false } ? best.DeltaSeconds : null; // out of fuel reads as "does not fit"
        });

        if (laneStops.Count == 0)
            notes.Add(Strings.DebriefNoStopDetected);
        return new DebriefResult(detected, stints, refSeconds, pace, medianLoss, reviews, notes);
    }

    /// <summary>
    /// The money chart (doc/20): a pure counterfactual over the same laps in which only this
    /// stop is moved, lap by lap, through the window between its neighbours (never onto the lap
    /// right after another stop). Each point is the CHANGE in total race time against the actual
    /// schedule: the falloff per lap times the change in summed stint age. A point is flagged out
    /// of fuel when the stop would come later than the tank, at the median fuel burn per lap,
    /// could last.
    /// </summary>
    public static List<WhatIfPoint> WhatIfCurve(IReadOnlyList<DebriefLap> laps, IReadOnlyList<int> stopLaps, int stopIndex, double falloff)
    {
        var points = new List<WhatIfPoint>();
        if (stopIndex < 0 || stopIndex >= stopLaps.Count || laps.Count == 0)
            return points;
        int first = laps[0].Lap, last = laps[^1].Lap;
        // The stop stays at least two laps clear of each neighbour. With stops on 10, 25 and 40,
        // moving the middle one spans laps 12–38.
        int from = stopIndex > 0 ? stopLaps[stopIndex - 1] + 2 : first + 1;   // clear of the stop before
        int to = stopIndex < stopLaps.Count - 1 ? stopLaps[stopIndex + 1] - 2 : last - 1;
        int actual = stopLaps[stopIndex];            // the counterfactual is RELATIVE: every point reads as saving/losing
        int? burnWindow = null;                      // laps the fuel at the in-lap could still have run
        // Only fuel drops above 0.05 count as burn. Refuels show as rises and idle laps as
        // near-zero, and both are excluded.
        var bw = laps.Zip(laps.Skip(1), (a, b) => a.Fuel - b.Fuel).Where(d => d > 0.05).ToList(); // refuels and idle laps left out
        var lastCompleted = laps.LastOrDefault(l => l.Lap == actual - 1);  // the lap before the actual stop
        if (bw.Count >= 2 && lastCompleted is { Fuel: > 0 })
            burnWindow = (int)Math.Floor(lastCompleted.Fuel / Median(bw));
        double baseCost = CostOf(first, last, stopLaps);
        for (int lap = from; lap <= to; lap++)
        {
            var shifted = stopLaps.ToList();
            shifted[stopIndex] = lap;
            // A positive delta means a slower race than the actual schedule, and a negative one
            // means faster.
            double delta = falloff * (CostOf(first, last, shifted) - baseCost);
            // The check reduces to lap − actual ≥ window. With a window of 4 and the actual stop
            // on lap 20, lap 24 is flagged and lap 23 is not.
            bool outOfFuel = burnWindow is int win && lap - actual > win - 1;    // the tank had emptied first
            points.Add(new WhatIfPoint(lap, delta, outOfFuel));
        }
        return points;
    }

    /// <summary>The counterfactual's cost of a schedule: every lap's age in its stint, summed.
    /// Times the fitted falloff per lap this is the time lost to degradation.</summary>
    private static double CostOf(int from, int to, IReadOnlyList<int> stopLaps)
    {
        double cost = 0;
        int excessCarry = 0;                       // the lap after a stop starts the age over
        for (int lap = from; lap <= to; lap++)
        {
            // Laps 1–6 with a stop on lap 3 have ages 1,2,3,1,2,3, a cost of 12. Moving the stop
            // to lap 2 gives 1,2,1,2,3,4, a cost of 13.
            excessCarry = stopLaps.Contains(lap - 1) ? 1 : excessCarry + 1;
            cost += excessCarry;
        }
        return cost;
    }

    /// <summary>
    /// The verbal clerk review: every call, judged against the race as it played out. Pure over
    /// the transcript. A run of back-to-back records of the SAME kind is one decision, reviewed
    /// once — a recorder that logs an event every lap shouldn't mint a new verdict for each entry.
    /// </summary>
    public static List<CallReview> ReviewCalls(IReadOnlyList<DebriefCall> calls, IReadOnlyList<int> stopLaps, Func<int, double?> whatIf)
    {
        // Collapse repeated calls into one logical decision whose first recorded lap anchors the
        // verdict and whose last closes the window.
        var decisions = new List<(int First, int Last, string Kind, string Message)>();
        foreach (var c in calls.Where(c => c.Lap > 0))
        {
            // Same-kind records on the same lap or the next lap merge into one decision. A gap of
            // two laps starts a new one. The merged decision keeps the latest message.
            if (decisions.Count > 0 && decisions[^1].Kind == c.Kind && c.Lap - decisions[^1].Last <= 1)
                decisions[^1] = (decisions[^1].First, c.Lap, c.Kind, c.Message);
            else
                decisions.Add((c.Lap, c.Lap, c.Kind, c.Message));
        }

        var reviews = new List<CallReview>();
        foreach (var d in decisions)
        if (_positioningKinds.Contains(d.Kind))
        {
            var (openLap, closeLap) = CallWindow(d.Kind, d.Message, d.First, d.Last);
            // A stop on the lap just before the first record still counts as the answer to that
            // call.
            int? nextStop = stopLaps.Where(s => s >= d.First - 1).Select(s => (int?)s).FirstOrDefault();
            if (nextStop is int s1 && s1 >= openLap - 1 && s1 <= closeLap)
                reviews.Add(new CallReview(d.First, d.Last, d.Kind, d.Message, CallOutcome.Confirmed,
                    $"Stop on lap {s1}", null));
            else if (nextStop is int s2 && s2 > closeLap)
            {
                // The what-if is asked at the window opening, but never before the call itself.
                var w = whatIf(Math.Max(openLap, d.First));
                reviews.Add(new CallReview(d.First, d.Last, d.Kind, d.Message, CallOutcome.Early,
                    $"Stop came on lap {s2}" + (w is double v ? " — the call was early; the same-lap what-if: " + Signed(v) : "n/a"),
                    w));
            }
            else
                reviews.Add(new CallReview(d.First, d.Last, d.Kind, d.Message, CallOutcome.Miscalled,
                    nextStop is int s3 ? $"Stop on lap {s3}, before the call" : "No stop came in the session.", null));
        }
        else if (d.Kind == DebriefCallKind.PitReady)
        {
            bool stopped = stopLaps.Any(s => s >= d.First && s <= d.Last);
            reviews.Add(new CallReview(d.First, d.Last, d.Kind, d.Message,
                stopped ? CallOutcome.Confirmed : CallOutcome.Miscalled, stopped ? "The stop came in while he was ready." : "Stop came late — no data.", null));
        }
        else
        {
            reviews.Add(new CallReview(d.First, d.Last, d.Kind, d.Message, CallOutcome.Info, "n/a", null));
        }

        return reviews;
    }

    private static (int Open, int Close) CallWindow(string kind, string message, int firstLap, int lastLap)
    {
        if (kind == DebriefCallKind.PitWindow)
        {
            // Lap bounds read from the message are accepted in either order. If they don't parse,
            // the window falls back to the record span.
            var match = Regex.Match(message, Strings.DebriefPositionPitWindowPattern);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var open) && int.TryParse(match.Groups[2].Value, out var close))
                return (Math.Min(open, close), Math.Max(open, close));
        }
        // A defend call stays open two laps past its last record, and every other kind one lap.
        return kind == DebriefCallKind.Defend ? (firstLap, lastLap + 2) : (firstLap, lastLap + 1);
    }

    private static readonly string[] _positioningKinds = { DebriefCallKind.Attacking, DebriefCallKind.Defend, DebriefCallKind.PitWindow, DebriefCallKind.Pitting, DebriefCallKind.Push };

    /// <summary>A time mark with its sign, or the no-gain text below 0.05 s.</summary>
    public static string Signed(double seconds) => Math.Abs(seconds) < 0.05 ? Strings.DebriefNoGain
        : (seconds < 0 ? Strings.DebriefPlus : Strings.DebriefMinus) + Math.Abs(seconds).ToString("0.0", CultureInfo.InvariantCulture) + Strings.DebriefSecondUnit;

    private static double Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(x => x).ToList();
        if (v.Count == 0) return 0;
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2.0;
    }

    /// <summary>Every pit stop in a recorded lap list: a run of consecutive pit laps is one stop,
    /// from its first to its last pit lap.</summary>
    public static List<DebriefStop> FindStops(IReadOnlyList<DebriefLap> laps)
    {
        var stops = new List<DebriefStop>();
        for (int i = 0; i < laps.Count; i++)
        {
            if (!laps[i].Pit) continue;
            int last = i;
            // Pit laps join one stop only while lap numbers are consecutive, so a gap in the
            // record splits them.
            while (last + 1 < laps.Count && laps[last + 1].Pit && laps[last + 1].Lap == laps[last].Lap + 1)
                last++;
            stops.Add(new DebriefStop(laps[i].Lap, laps[last].Lap, double.NaN));
            i = last;
        }
        return stops;
    }

    /// <summary>Lap → its age in the current stint: 1 on the lap after a stop, counting up from
    /// there.</summary>
    private static Dictionary<int, int> IndexStintLanes(IReadOnlyList<DebriefLap> laps, IReadOnlyList<DebriefStop> stops)
    {
        var stintOf = new Dictionary<int, int>();
        int stint = 0;
        foreach (var l in laps)
        {
            // The age restarts on the lap right after a stop's first pit lap.
            stint = stops.Any(s => s.Lap == l.Lap - 1) ? 1 : stint + 1;
            stintOf[l.Lap] = stint;
        }
        return stintOf;
    }

    private static List<DebriefLap> FilterToMainLane(IReadOnlyList<DebriefLap> laps, IReadOnlyList<DebriefStop> stops, Dictionary<int, int> stintOf)
    {
        // Use only racing laps for pace calibration: timed, past the first lap, no pit lap and
        // no out-lap; then drop laps more than 7 % slower than the median.
        var main = laps.Where(l => l.Seconds > 0 && l.Lap > 1
            && !l.Pit && !stops.Any(s => l.Lap == s.LastPitLap + 1)).ToList();
        if (main.Count == 0) return main;
        double typical = Median(main.Select(l => l.Seconds));
        // With a median of 80 s the cutoff is 85.6 s, which drops traffic and incident laps.
        return main.Where(l => l.Seconds <= typical * 1.07).ToList();
    }

    /// <summary>Degradation per lap, in seconds: the least-squares slope of lap time against each
    /// lap's OWN age in its stint, with every stint centred on its own mean age and mean time, so
    /// stints run at different pace don't tilt the fit.</summary>
    private static double ComputePace(IReadOnlyList<DebriefLap> laps, Dictionary<int, int> stintOf)
    {
        double sum = 0, weight = 0;
        foreach (var stintLaps in Stints(laps, stintOf))
        {
            if (stintLaps.Count < 2) continue;
            // Each stint is centred on its own means, so a faster stint does not bias the slope.
            double meanAge = stintLaps.Average(l => stintOf[l.Lap]), meanSeconds = stintLaps.Average(l => l.Seconds);
            foreach (var l in stintLaps)
            {
                sum += (stintOf[l.Lap] - meanAge) * (l.Seconds - meanSeconds);
                weight += (stintOf[l.Lap] - meanAge) * (stintOf[l.Lap] - meanAge);
            }
        }
        // When no stint has two distinct ages there is no slope to fit, and the falloff reads as
        // 0.
        return weight > 0 ? sum / weight : 0;
    }

    /// <summary>The laps split into runs of rising stint age, in lap order: a new run starts
    /// wherever the age does not rise.</summary>
    private static IEnumerable<List<DebriefLap>> Stints(IReadOnlyList<DebriefLap> laps, Dictionary<int, int> stintOf)
    {
        var stints = new List<DebriefLap>();
        int prev = int.MaxValue;
        foreach (var l in laps)
        {
            // A new run starts when the age fails to rise. Laps dropped by the filter leave gaps,
            // but the age still rises within a stint.
            if (stintOf[l.Lap] <= prev && stints.Count > 0)
                yield return stints;
            if (stintOf[l.Lap] <= prev) stints = new List<DebriefLap>();
            stints.Add(l);
            prev = stintOf[l.Lap];
        }
        if (stints.Count > 0) yield return stints;
    }

    private static List<DebriefStint> BuildStints(IReadOnlyList<DebriefLap> laps, IReadOnlyList<DebriefStop> stops, IReadOnlyList<DebriefLap> paceLaps)
    {
        var bounds = new List<(int From, int To)>();
        // Laps is never empty here, because Analyse returns early below three laps.
        int start = laps[0].Lap;
        foreach (var s in stops)
        {
            bounds.Add((start, s.Lap));
            // With stops on 15 and 30 in a 45-lap race, the stints are 1–15, 16–30 and 31–45.
            start = s.Lap + 1;          // the stop lap ends the previous stint, the next lap starts a new one
        }
        if (start <= laps[^1].Lap)
            bounds.Add((start, laps[^1].Lap));

        return bounds.Select((b, stint) =>
        {
            var lapsForPace = paceLaps.Where(l => l.Lap >= b.From && l.Lap <= b.To).ToList();
            // A stint with no pace laps reports 0 for both average and best.
            double avgPace = lapsForPace.Count > 0 ? lapsForPace.Average(l => l.Seconds) : 0;
            double best = lapsForPace.Count > 0 ? lapsForPace.Min(l => l.Seconds) : 0;
            return new DebriefStint(stint + 1, b.From, b.To, avgPace, best, lapsForPace.Count);
        }).ToList();
    }
}
