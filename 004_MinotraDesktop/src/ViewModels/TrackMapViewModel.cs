/*
 * Mirrors the current LiveExtras state into bindable notes, rejoin text and traffic rows for a
 * track map, then raises Redraw. Changed events are merged through an interlocked flag, so only
 * one dispatcher refresh is queued at a time. Each refresh copies the snapshot and recomputes
 * every property. Dispose detaches the handler.
 */
using Minotra.Desktop.Services;

namespace Minotra.Desktop.ViewModels;

public sealed class TrackMapViewModel : ObservableObject, IDisposable
{
    private readonly LiveExtras liveExtras;

    public event Action? Redraw;

    private LiveExtrasState state = LiveExtrasState.Empty;
    /// <summary>
    /// The setter bypasses Set, so no change notification fires for State; Redraw at the end of
    /// Refresh signals the new value.
    /// </summary>
    public LiveExtrasState State
    {
        get => state;
        private set => state = value;
    }

    /// <summary>
    /// 0 when no dispatcher refresh is queued, 1 while one is; only touched through Interlocked.
    /// </summary>
    private int refreshPending;

    private string mapNote = "";
    public string MapNote { get => mapNote; private set => Set(ref mapNote, value); }

    private string ghostNote = "";
    public string GhostNote { get => ghostNote; private set => Set(ref ghostNote, value); }

    private string rejoin = "";
    public string Rejoin { get => rejoin; private set => Set(ref rejoin, value); }

    private string trafficNote = "";
    public string TrafficNote { get => trafficNote; private set => Set(ref trafficNote, value); }

    private IReadOnlyList<TrafficRow> traffic = Array.Empty<TrafficRow>();
    public IReadOnlyList<TrafficRow> Traffic
    {
        get => traffic;
        private set
        {
            // Each Refresh builds a new list, so comparing elements skips Set when the rows are
            // element-wise equal.
            if (!traffic.SequenceEqual(value))
            {
                Set(ref traffic, value);
            }
        }
    }

    public TrackMapViewModel(LiveExtras extras)
    {
        liveExtras = extras;
        extras.Changed += OnExtrasChanged;
        // Fills the properties once synchronously, before any Changed event arrives.
        Refresh();
    }

    private void OnExtrasChanged()
    {
        if (!IsPageVisible)
        {
            return;
        }

        // Exchange returns the old value; 1 means a queued refresh already covers this event.
        if (Interlocked.Exchange(ref refreshPending, 1) == 1)
        {
            return;
        }

        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshOnDispatcher));
    }

    private void Refresh()
    {
        State = liveExtras.State;
        LiveExtrasState current = State;

        MapNote = current.OutlineUsable ? current.Track + alz.asu.aHr() : "";
        GhostNote = current.GhostNote;
        Rejoin = current.RejoinText;

        Traffic = current.Traffic.Select(PitWallViewModel.ToTrafficRow).ToList();
        // Blank when there are no cars or when rows exist; only cars with zero rows yields the
        // other text.
        TrafficNote = current.Cars.Count == 0 ? "" : Traffic.Count == 0 ? alz.asu.adN() : "";

        Redraw?.Invoke();
    }

    public void Dispose() => liveExtras.Changed -= OnExtrasChanged;

    private void RefreshOnDispatcher()
    {
        try
        {
            Refresh();
        }
        finally
        {
            // Clearing in finally keeps a throwing Refresh from leaving the flag at 1 and blocking
            // every later refresh.
            Interlocked.Exchange(ref refreshPending, 0);
        }
    }
}
