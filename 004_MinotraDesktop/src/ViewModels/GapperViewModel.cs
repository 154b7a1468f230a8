/*
 * Builds the gap chart and the list of closing threats from a shared gap history. A one-second
 * timer calls Refresh while IsPageVisible is true. Refresh skips work unless the latest lap or the
 * car count has changed, or unless a CarCount or ShowProjection change forces it. Otherwise it
 * ranks cars by their absolute latest gap, keeps the first CarCount of them and gives each a
 * colour, a data series and a trend. It then rebuilds Threats and Status and raises Redraw so the
 * view repaints from Cars.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Minotra.Domain.Strategy;

namespace Minotra.Desktop.ViewModels;

public sealed class GapperViewModel : ObservableObject, IDisposable
{
    public const int ProjectionLaps = 8;

    private readonly GapHistory _history;
    private readonly DispatcherTimer _timer;

    private static readonly string[] Palette =
    {
        "#378ADD", "#0F977B", "#DA5A24", "#B35241", "#535AF2",
        "#4D7C0F", "#A16207", "#7C3AED", "#BE185D", "#0E7490",
    };

    /// <summary>
    /// These start values can never match a real lap and car count, so the first timer-driven
    /// Refresh always builds.
    /// </summary>
    private int _lastProcessedLap = int.MinValue;
    private int _lastCarCount = -1;

    public GapperViewModel(GapHistory history)
    {
        _history = history;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
        _timer.Tick += (_, _) => { if (IsPageVisible) Refresh(); };
        _timer.Start();
    }

    public event Action? Redraw;

    public int[] CarCountOptions { get; } = { 4, 6, 10 };

    private int _carCount = 6;

    public int CarCount
    {
        get => _carCount;
        set { if (Set(ref _carCount, value)) Refresh(force: true); }
    }

    private bool _showProjection = true;

    public bool ShowProjection
    {
        get => _showProjection;
        set { if (Set(ref _showProjection, value)) Refresh(force: true); }
    }

    private IReadOnlyList<GapperCar> _cars = Array.Empty<GapperCar>();

    public IReadOnlyList<GapperCar> Cars
    {
        get => _cars;
        private set => _cars = value;
    }

    public ObservableCollection<string> Threats { get; } = new();

    private string _status = "v1 · gap history in memory only — v1.1 persists across app restarts";

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public void Refresh(bool force = false)
    {
        var lap = _history.LastLap;
        var names = _history.Cars;
        // An unforced call returns early only when both the lap and the car count are unchanged,
        // so a newly seen car triggers a rebuild even mid-lap.
        if (!force && lap == _lastProcessedLap && names.Count == _lastCarCount) return;

        _lastProcessedLap = lap;
        _lastCarCount = names.Count;

        // Cars with no gaps are dropped. The rest are sorted by the absolute gap at their highest
        // recorded lap: for gaps {3: 1.2, 4: -0.8}, lap 4 is used and the key is 0.8.
        var ranked = names
            .Select(Data)
            .Where(d => d.Gaps.Count > 0)
            .OrderBy(d => Math.Abs(d.Gaps[d.Gaps.Keys.Max()]))
            .Take(CarCount)
            .ToList();

        var built = new List<GapperCar>();
        for (var i = 0; i < ranked.Count; i++)
        {
            var (name, gaps, pitLaps) = ranked[i];
            // Colour follows rank, not the car, and wraps after ten. A car's colour can therefore
            // change when the ranking changes.
            var color = Palette[i % Palette.Length];

            var actual = gaps.Select(kv => (kv.Key, kv.Value)).ToList();
            // Projected holds only the actual points whose lap is one of the car's pit laps.
            var projected = actual.Where(p => pitLaps.Contains(p.Item1)).ToList();
            var trend = GapTrend.Compute(name, gaps, pitLaps, 5);

            built.Add(new GapperCar(name, color, actual, projected, trend));
        }

        // Assigning Cars raises no change notification. The view learns of new data only through
        // Redraw.
        Cars = built;
        RefreshThreats(built);
        Status = built.Count > 0
            ? $"{built.Count} cars · lap {lap}"
            : "Gap history built lap by lap. Needs a race session with cars on track.";

        Redraw?.Invoke();
    }

    private void RefreshThreats(IEnumerable<GapperCar> cars)
    {
        Threats.Clear();

        // Cars with no trend, or a trend that is not closing, are skipped. The rest are listed
        // soonest contact first.
        foreach (var car in cars.Where(c => c.Trend is { IsClosing: true })
                                .OrderBy(c => c.Trend!.LapsToContact))
        {
            var t = car.Trend!;
            var rate = Math.Abs(t.RatePerLap);

            // The sign of CurrentGap picks the wording: a positive gap reports this car closing,
            // otherwise the phrasing is reversed around its name.
            Threats.Add(t.CurrentGap > 0
                ? $"{car.Name} closing at {rate:F2}s/lap ({t.LapsToContact:F1} laps to contact)"
                : $"{rate:F2}s/lap closing on {car.Name} ({t.LapsToContact:F1} laps to contact)");
        }

        // The fallback line is added only when some car was ranked. With no cars, Threats stays
        // empty.
        if (Threats.Count == 0 && cars.Any())
            Threats.Add("no 26tyre+ car is closing the pace");
    }

    public void Dispose() => _timer.Stop();

    private (string Name, IReadOnlyDictionary<int, float> Gaps, IReadOnlySet<int> PitLaps) Data(string name)
    {
        return (name, _history.GapsFor(name), _history.PitLapsFor(name));
    }
}
