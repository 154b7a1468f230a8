/*
 * Drives an undercut panel from live telemetry. Snapshots from the hub are throttled to one per
 * half second and marshalled onto the UI dispatcher, where Recompute rebuilds the list of nearby
 * cars and chooses a subject. Unless the driver has edited an input, it also reseeds the stop
 * window and fresh-tyre gain from predictions and the degradation fit. Refresh turns the subject's
 * advantage, the window, the gain and the out-lap cost into text, a box-now verdict, a three-point
 * confidence score and a curve of projected gaps, announced through Redraw. The _pinned flag is
 * set by any edited input and cleared when a different subject is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// The Undercut decision panel: pick a nearby car and work out when boxing beats staying out.
/// The gain a fresh set is worth comes from the live degradation fit when there is one, else a
/// 0.8s/lap rule of thumb.
/// </summary>
public sealed class UndercutViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Five tenths: 5 * TicksPerSecond / 10 = 5,000,000 ticks, so at most one recompute starts per
    /// half second.
    /// </summary>
    private const int ThrottleTenthsOfSecond = 5;

    private readonly AppTelemetryHub _hub;
    private readonly LiveStrategyEngine _engine;
    private readonly CarStintTracker _stints;
    /// <summary>
    /// OnSnapshot touches both fields only through Interlocked; _busy is 1 while a recompute is
    /// queued or running.
    /// </summary>
    private long _lastTicksUtc;
    private int _busy;
    /// <summary>
    /// Set once the driver edits a projection input. While set, Recompute stops reseeding the
    /// window and gain, and confidence reports "your gain".
    /// </summary>
    private bool _pinned;

    private string selectedKey = "";
    private IReadOnlyList<UndercutRival> rivals = Array.Empty<UndercutRival>();
    private UndercutRival? selected;
    private double rivalStopsIn = 5d;
    private double freshGain = 0.8;
    private double outLapPenalty = 1.5;
    private int completedLaps;
    private string headline = "";
    private string boxNow = "?";
    private string boxNowColor = "#8A93A2";
    private string latest = "?";
    private string confidence = "?";
    private string confidenceColor = "#8A93A2";
    private string confidenceWhy = "";
    private string note = "";
    private string gainSource = "";
    private bool hasRival;
    private bool fitHasGain;

    public UndercutViewModel(AppTelemetryHub hub, LiveStrategyEngine engine, CarStintTracker stints)
    {
        _hub = hub;
        _engine = engine;
        _stints = stints;
        // Removed again in Dispose.
        hub.SnapshotPublished += OnSnapshot;
    }

    /// <summary>Cars within five places of the player, in position order.</summary>
    public IReadOnlyList<UndercutRival> Rivals
    {
        get => rivals;
        private set => Set(ref rivals, value, nameof(Rivals));
    }

    /// <summary>The rival under the microscope. The picker also sets this.</summary>
    public UndercutRival? Selected
    {
        get => selected;
        set
        {
            // Set returns false when the value is unchanged, so re-picking the same card does
            // nothing.
            if (!Set(ref selected, value, nameof(Selected)))
                return;
            // A null or same-key selection keeps the current inputs; only a different car reseeds
            // them.
            if (value is not null && value.Key != selectedKey)
            {
                selectedKey = value.Key;
                _pinned = false;          // a new subject: seed its stint from the live observation
                Seed(value);
            }
            Refresh();
        }
    }

    /// <summary>Laps until the rival is expected to stop; the projection window.</summary>
    public double RivalStopsIn
    {
        get => rivalStopsIn;
        set
        {
            // Rounded to whole laps before comparing, so a nudge that rounds back to the current
            // value (4.6 onto 5) neither pins nor refreshes.
            if (!Set(ref rivalStopsIn, Math.Round(value), nameof(RivalStopsIn)))
                return;
            _pinned = true;
            Refresh();
        }
    }

    /// <summary>Seconds per lap a fresh set of tyres is worth.</summary>
    public double FreshGain
    {
        get => freshGain;
        set
        {
            // Kept to two decimals; an edit that rounds to the current value is ignored.
            if (!Set(ref freshGain, Math.Round(value, 2), nameof(FreshGain)))
                return;
            _pinned = true;
            Refresh();
        }
    }

    /// <summary>The fixed cost of the out-lap, in seconds.</summary>
    public double OutLapPenalty
    {
        get => outLapPenalty;
        set
        {
            if (!Set(ref outLapPenalty, Math.Round(value, 1), nameof(OutLapPenalty)))
                return;
            _pinned = true;
            Refresh();
        }
    }

    public string Headline { get => headline; private set => Set(ref headline, value); }
    public string BoxNow { get => boxNow; private set => Set(ref boxNow, value); }
    public string BoxNowColor { get => boxNowColor; private set => Set(ref boxNowColor, value); }
    public string Latest { get => latest; private set => Set(ref latest, value); }
    public string Confidence { get => confidence; private set => Set(ref confidence, value); }
    public string ConfidenceColor { get => confidenceColor; private set => Set(ref confidenceColor, value); }
    public string ConfidenceWhy { get => confidenceWhy; private set => Set(ref confidenceWhy, value); }
    public string Note { get => note; private set => Set(ref note, value); }
    public string GainSource { get => gainSource; private set => Set(ref gainSource, value); }
    public bool HasRival { get => hasRival; private set => Set(ref hasRival, value); }

    /// <summary>The advantage curve.</summary>
    public IReadOnlyList<(int Lap, float Gain)> Curve { get; private set; } =
        Array.Empty<(int Lap, float Gain)>();

    /// <summary>Pushed when the curve changes.</summary>
    public event Action? Redraw;

    /// <summary>Stable identity for a prediction across snapshots — CarId when known, else name and number.</summary>
    private static string KeyOf(string name, int number, int carId)
        => carId >= 0 ? carId.ToString() : name + "#" + number;

    private void OnSnapshot(TelemetrySnapshot top)
    {
        // Hidden pages skip the work entirely, including the throttle stamp.
        if (!IsPageVisible)
            return;
        var now = DateTime.UtcNow.Ticks;
        if (now - Interlocked.Read(ref _lastTicksUtc) < ThrottleTenthsOfSecond * TimeSpan.TicksPerSecond / 10)
            return;                       // throttle
        // Exchange returns the previous value; 1 means a recompute is still pending, so this
        // snapshot is dropped rather than queued behind it.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return;

        // Stamped only after both gates pass, so dropped snapshots don't extend the throttle
        // window.
        Interlocked.Exchange(ref _lastTicksUtc, now);
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The finally reopens the gate even if Recompute throws.
            try { Recompute(top); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    private void Recompute(TelemetrySnapshot top)
    {
        // Outside a race the panel clears; assigning Selected null goes through the setter, whose
        // Refresh empties the curve.
        if (!PitWallViewModel.IsRaceSession(top))
        {
            Rivals = Array.Empty<UndercutRival>();
            Selected = null;
            HasRival = false;
            Note = top.Session.SessionType + PitWallViewModel.SessionOnlyNote;
            return;
        }

        var timings = PitWallViewModel.SmoothedRaceOrder(PitWallViewModel.RaceOrder(top), top);
        var relative = RaceAnalytics.Relative(timings);
        if (relative.Count == 0)
        {
            Rivals = Array.Empty<UndercutRival>();
            HasRival = false;
            Note = "Grid hasn't loaded a gap behind us yet.";
            return;
        }

        // Predictions are matched by KeyOf; if two share a key, the first one wins.
        var byKey = _engine.State.Rivals
            .GroupBy(p => KeyOf(p.Name, p.RaceNumber, p.CarId))
            .ToDictionary(g => g.Key, g => g.First());
        var completed = top.Player.CompletedLaps;
        completedLaps = completed;

        // Only cars within five places of the player are candidates.
        CarTiming? player = timings.FirstOrDefault(c => c.IsPlayer);
        var rows = new List<UndercutRival>();
        // Candidates need a player row. Without one the list comes out empty, and gaps of up to
        // five positions either way qualify.
        foreach (var r in relative.Where(r => !r.Car.IsPlayer
                                              && player is not null
                                              && Math.Abs(r.Car.Position - player.Position) <= 5)
                                  .OrderBy(r => r.Car.Position))
        {
            var c = r.Car;
            CarStint stint;
            // The tracker is locked around each lookup.
            lock (_stints)
                stint = _stints.For(c);

            byKey.TryGetValue(KeyOf(c.Name, c.Number, c.CarId), out var pred);
            // Counts down to the predicted pit lap, floored at zero: predicted lap 23 with 20
            // completed gives 3, shown as "~3 laps"; 0 shows "this lap", and a car in the pit lane
            // shows "now" regardless.
            int? pitsIn = pred?.PredictedPitLap is { } p ? Math.Max(0, p - completed) : null;

            // A gap of -1.24 is labelled "1.2 ahead"; 0.5 is labelled "0.5 behind".
            rows.Add(new UndercutRival(
                CarStintTracker.KeyOf(c),
                c.Position, c.Name,
                c.Number > 0 ? "#" + c.Number : "",
                r.GapSeconds,
                r.GapSeconds >= 0f ? $"{r.GapSeconds:0.0} behind" : $"{-r.GapSeconds:0.0} ahead",
                stint.StintLaps, pitsIn,
                stint.InPit ? "now" : pitsIn is not { } n ? "?" : n != 0 ? $"~{n} laps" : "this lap",
                stint.Stops));
        }
        Rivals = rows;
        Note = string.Empty;

        // Keep the current subject while it is still listed; otherwise the closest rival we can
        // already beat, and failing that the first one listed.
        var pick = rows.FirstOrDefault(r => r.Key == selectedKey)
                   ?? rows.Where(r => r.Advantage < 0f).OrderByDescending(r => r.Advantage).FirstOrDefault()
                   ?? rows.FirstOrDefault();
        var target = pick;
        // Writes the backing field to bypass the setter's own reseed and refresh, then raises by
        // hand. A new key reseeds and unpins. The same key reseeds only while unpinned, so seeded
        // values follow live data until the driver edits one.
        selected = target;
        Raise(nameof(Selected));          // the card may not have changed, but the projection has
        if (target is not null && target.Key != selectedKey)
        {
            selectedKey = target.Key;
            _pinned = false;
            Seed(target);
        }
        else if (target is not null && !_pinned)
            Seed(target);
        Refresh();
    }

    /// <summary>
    /// Fill the two seeded fields from the subject and the live degradation fit. The gain is only
    /// seeded; the driver can change it to see what that does.
    /// </summary>
    private void Seed(UndercutRival r)
    {
        // Five laps is the fallback window when no pit prediction exists.
        rivalStopsIn = r.PitsIn ?? 5;
        var fit = _engine.DegradationFit;
        fitHasGain = fit is { HasFit: true, SlopePerLap: > 0f };
        // With a positive fitted slope, the gain is the slope times the stint length (at least 1)
        // clamped to 0.2–3.0. A slope of 0.05 over 12 laps gives 0.6; 0.3 over 20 laps clamps to
        // 3.0.
        freshGain = fitHasGain
            ? Math.Clamp((double)(fit!.SlopePerLap * Math.Max(1, r.StintLaps)), 0.2, 3.0)
            : 0.8;
        freshGain = Math.Round(freshGain, 2);
        // Backing fields were written directly, so seeding never pins; these raises update the
        // bound controls.
        Raise(nameof(RivalStopsIn));
        Raise(nameof(FreshGain));
        Raise(nameof(OutLapPenalty));
    }

    private void Refresh()
    {
        var target = selected;
        HasRival = target is not null;
        if (target is null)
        {
            Curve = Array.Empty<(int, float)>();
            Redraw?.Invoke();
            return;
        }

        // Already rounded to a whole lap by the setter, so the cast only drops the .0.
        var stops = (int)rivalStopsIn;
        var gain = (float)freshGain;
        var penalty = (float)outLapPenalty;
        var adv = target.Advantage;

        // A negative advantage counts as already ahead on pace.
        var winning = adv < 0f;
        Headline = winning
            ? $"{target.Name} is {-adv:0.0}s behind on pace."
            : $"{target.Name} is {adv:0.0}s ahead on pace.";

        var afterNow = UndercutProjection.GapAfterStops(adv, 0, stops, gain, penalty);
        BoxNow = afterNow >= 0f ? $"Gain {afterNow:0.0}s" : $"Lose {-afterNow:0.0}s";
        BoxNowColor = afterNow >= 0f ? "#27AE60" : "#D04F4F";

        if (winning)
        {
            // Searches at most 15 laps of delay.
            var latestWin = UndercutProjection.LatestWinningStop(adv, stops, gain, penalty, 15);
            Latest = latestWin is null
                ? "Staying out keeps winning on this model — push it with a bigger fresh-tyre gain."
                : latestWin == 0
                    ? "Boxing now is the last stop that still wins."
                    : $"Wait up to {latestWin} lap{(latestWin > 1 ? "s" : "")} — last lap worth boxing: " +
                      $"lap {completedLaps + latestWin}, at {stops} laps ahead.";
        }
        else
        {
            var bestWin = -1;
            // Keeps the last delay with a positive projected gap. The scan always covers the
            // window, and past it stops at the first non-positive lap. With stops 5 and gains at n
            // = 0..3 only, bestWin is 3.
            for (var n = 0; n <= stops + 10; n++)
            {
                if (UndercutProjection.GapAfterStops(adv, n, stops, gain, penalty) > 0f)
                    bestWin = n;
                else if (n > stops)
                    break;
            }

            // With 20 laps completed and bestWin 3 inside a 5-lap window, this reads "Box by lap
            // 23".
            Latest = bestWin < 0
                ? "The rival keeps winning on this model."
                : bestWin < stops
                    ? $"Box by lap {completedLaps + bestWin} — {bestWin} laps of pace gained "
                      + $"against a {stops}-lap window."
                    : $"The undercut needs {bestWin - stops} more lap{(bestWin - stops == 1 ? "" : "s")} inside the window.";
        }

        // Confidence counts which inputs are backed by data.
        var rows = new List<string>();
        // One point each for a pit prediction, a fitted unedited gain, and more than 2s at stake;
        // 3 is High, 2 Medium, 0 or 1 Low.
        var conf = 0;

        if (target.PitsIn is not null) { conf++; rows.Add(target.ObservedStops > 0 ? "timing history" : "one-stop est."); }
        else rows.Add("no prediction");

        if (fitHasGain && !_pinned) { conf++; rows.Add("fitted gain"); }
        else rows.Add(_pinned ? "your gain" : "rule of thumb");

        if (Math.Abs(afterNow) > 2f) { conf++; rows.Add($"±{Math.Abs(afterNow):0.0}s at stake"); }
        else rows.Add("call is close");

        (Confidence, ConfidenceColor) = conf switch
        {
            3 => ("Confidence: High", "#27AE60"),
            2 => ("Confidence: Medium", "#3A8DC5"),
            _ => ("Confidence: Low", "#8A93A2"),
        };
        ConfidenceWhy = string.Join(" · ", rows);
        GainSource = fitHasGain ? "fitted" : "resumed-observed";

        // Projects delays 0 through max(stops, 1) + 3: stops 5 gives nine points, n = 0..8.
        Curve = Enumerable.Range(0, Math.Max(stops, 1) + 4)
                         .Select(n => (n, UndercutProjection.GapAfterStops(adv, n, stops, gain, penalty)))
                         .ToList();
        Redraw?.Invoke();
    }

    /// <summary>
    /// Unsubscribes so the hub no longer calls into a disposed panel.
    /// </summary>
    public void Dispose() => _hub.SnapshotPublished -= OnSnapshot;
}
