/*
 * Keeps the fuel tab's bound values current from live telemetry. Each snapshot the hub publishes
 * is filtered by page visibility, a time throttle and a pending-refresh flag, then queued onto the
 * UI thread. There the tank gauge, per-lap burn figures and race fuel strategy are rebuilt from
 * the snapshot, the strategy engine's inputs and a copy of the shared lap tracker. The chart
 * learns of new laps through the Redraw event, and Dispose detaches from the hub.
 */
using System.Windows;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// Fuel tab: tank gauge, per-lap burn + last/best, and the "can you make it?" strategy
/// (laps left / stops / to add / at flag / what mix to save). Pure MVVM — the page binds
/// these props, not code-behind writes. Computed from the live snapshot + the shared
/// <see cref="FuelLapTracker"/>.
/// </summary>
public sealed class FuelViewModel : ObservableObject, IDisposable
{
    private readonly AppTelemetryHub hub;
    private readonly LiveStrategyEngine engine;
    private readonly FuelLapTracker laps;

    /// <summary>
    /// UTC ticks of the last accepted snapshot; it is read and written through Interlocked because
    /// the handler runs off the UI thread.
    /// </summary>
    private long lastPublishTicks;
    /// <summary>
    /// Set to 1 while a refresh is queued or running and cleared in the dispatched callback's
    /// finally block, so at most one refresh is ever pending.
    /// </summary>
    private int publishing;
    private double fuelFraction;
    private bool hasTank;
    private float? average;
    private float? target;
    /// <summary>
    /// Starts at -1 so the first refresh always raises Redraw, even when the tracker has no laps
    /// yet (0 differs from -1).
    /// </summary>
    private int lastHistoryCount = -1;
    private string fuelText = "--";
    private string tankNote = "";
    private string lapsLeft = "--";
    private string avgText = "--";
    private string lastText = "--";
    private string bestText = "--";
    private string engineFpl = "--";
    private string stops = "--";
    private string toAdd = "--";
    private string atFlag = "--";
    private string save = "";
    private string atFlagColor = "#9AA0A6";
    private string energyNote = "";
    private IReadOnlyList<FuelLap> history = Array.Empty<FuelLap>();

    public FuelViewModel(AppTelemetryHub hub, LiveStrategyEngine engine, FuelLapTracker laps)
    {
        this.hub = hub;
        this.engine = engine;
        this.laps = laps;
        hub.SnapshotPublished += OnSnapshot;
    }

    public string FuelText
    {
        get => fuelText;
        private set => Set(ref fuelText, value, nameof(FuelText));
    }

    public double FuelFraction
    {
        get => fuelFraction;
        private set => Set(ref fuelFraction, value, nameof(FuelFraction));
    }

    public bool HasTank
    {
        get => hasTank;
        private set => Set(ref hasTank, value, nameof(HasTank));
    }

    public string TankNote
    {
        get => tankNote;
        private set => Set(ref tankNote, value, nameof(TankNote));
    }

    public string LapsLeft
    {
        get => lapsLeft;
        private set => Set(ref lapsLeft, value, nameof(LapsLeft));
    }

    public string AvgText
    {
        get => avgText;
        private set => Set(ref avgText, value, nameof(AvgText));
    }

    public string LastText
    {
        get => lastText;
        private set => Set(ref lastText, value, nameof(LastText));
    }

    public string BestText
    {
        get => bestText;
        private set => Set(ref bestText, value, nameof(BestText));
    }

    public string EngineFpl
    {
        get => engineFpl;
        private set => Set(ref engineFpl, value, nameof(EngineFpl));
    }

    public string Stops
    {
        get => stops;
        private set => Set(ref stops, value, nameof(Stops));
    }

    public string ToAdd
    {
        get => toAdd;
        private set => Set(ref toAdd, value, nameof(ToAdd));
    }

    public string AtFlag
    {
        get => atFlag;
        private set => Set(ref atFlag, value, nameof(AtFlag));
    }

    public string Save
    {
        get => save;
        private set => Set(ref save, value, nameof(Save));
    }

    public string AtFlagColor
    {
        get => atFlagColor;
        private set => Set(ref atFlagColor, value, nameof(AtFlagColor));
    }

    public string EnergyNote
    {
        get => energyNote;
        private set => Set(ref energyNote, value, nameof(EnergyNote));
    }

    public IReadOnlyList<FuelLap> History
    {
        get => history;
        // These three setters raise no PropertyChanged; the chart only hears of changes through
        // Redraw.
        private set => history = value;
    }

    public float? Average
    {
        get => average;
        private set => average = value;
    }

    public float? Target
    {
        get => target;
        private set => target = value;
    }

    /// <summary>Raised when the stint-fuel chart needs repainting (history changed).</summary>
    public event Action? Redraw;

    private void OnSnapshot(TelemetrySnapshot s)
    {
        // Snapshots arrive at 10-20 Hz off the UI thread. Throttle the refresh to one per
        // 250 ms, skip while one is still pending, and marshal it onto the UI thread with
        // Dispatcher.BeginInvoke so PropertyChanged is raised there.
        if (!IsPageVisible) return;
        long now = DateTime.UtcNow.Ticks;
        // One tick is 100 ns, so 2,500,000 ticks is the 250 ms window; snapshots inside it are
        // dropped, not queued.
        if (now - Interlocked.Read(ref lastPublishTicks) < 2_500_000) return;
        // Exchange returns the previous value, so a 1 means another refresh already holds the flag
        // and this snapshot is discarded.
        if (Interlocked.Exchange(ref publishing, 1) == 1) return;
        // The timestamp is only advanced after this call has won the flag, so a rejected snapshot
        // does not push the window back.
        Interlocked.Exchange(ref lastPublishTicks, now);

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try { RefreshFromSnapshot(s); }
            finally { Interlocked.Exchange(ref publishing, 0); }
        });
    }

    private void RefreshFromSnapshot(TelemetrySnapshot s)
    {
        var player = s.Player;
        var inputs = engine.Inputs;
        // Engine inputs take priority when they give a positive capacity; a result of 0 means the
        // capacity is unknown and disables the gauge.
        float cap = inputs is not null && inputs.TankCapacity > 0 ? inputs.TankCapacity : player.MaxFuel;

        FuelText = $"{player.Fuel:F1} L" + (cap > 0 ? $"  ·  of {cap:F0} L" : "");
        // For example, 30 L in a 60 L tank gives 0.5; the clamp keeps the bar within 0..1 if the
        // reported fuel exceeds the capacity.
        FuelFraction = cap > 0 ? Math.Clamp(player.Fuel / cap, 0, 1) : 0;
        HasTank = cap > 0;
        TankNote = cap > 0
            ? ""
            : s.GameId == WellKnown.IRacing
                ? "iRacing reports the tank size only after the pace lap — refuel once and it appears."
                : "Tank capacity not reported (the game doesn't always send it).";

        // Per-lap stats — read the shared tracker under its lock (the engine writes it on the
        // game thread). Copy out; the History list is a snapshot we own.
        float? avg;
        FuelLap? last;
        float? best;
        List<FuelLap> history;
        lock (laps)
        {
            avg = laps.Average(5);
            last = laps.LastClean;
            best = laps.BestClean;
            // ToList copies the list, so later writes to the tracker do not change the list the
            // view holds.
            history = laps.Laps.ToList();
        }
        AvgText = avg.HasValue ? $"{avg.Value:F2} L" : "--";
        LastText = last is not null ? $"{last.Used:F2} L" : "--";
        BestText = best.HasValue ? $"{best.Value:F2} L" : "--";

        // The engine's fuel-per-lap wins when set; otherwise the tracker's rolling average.
        float fuelPerLap = inputs is not null && inputs.FuelPerLap > 0 ? inputs.FuelPerLap : avg.GetValueOrDefault();
        EngineFpl = inputs is not null && inputs.FuelPerLap > 0 ? $"{inputs.FuelPerLap:F2} L/lap" : "--";
        // For example, 24 L at 3 L/lap shows "8.0".
        LapsLeft = fuelPerLap > 0 ? $"{player.Fuel / fuelPerLap:F1}" : "--";

        int lapsRemaining = inputs?.LapsRemaining ?? 0;
        // The strategy needs both figures; lapsRemaining is also 0 whenever the engine has no
        // inputs.
        if (fuelPerLap <= 0 || lapsRemaining <= 0)
        {
            bool isRace = PitWallViewModel.IsRaceSession(s);
            Stops = "--";
            ToAdd = "--";
            AtFlag = "--";
            AtFlagColor = "#9AA0A6";
            // Outside races the text names the session type; in a race it asks for a clean lap
            // when burn is unknown, and it is blank when only the laps remaining are missing.
            Save = !isRace
                ? s.Session.SessionType + " — fuel strategy applies in races"
                : fuelPerLap <= 0 ? "Waiting for a clean lap to measure fuel burn" : "";
            Target = null;
        }
        else
        {
            // Worked case: 3 L/lap, 10 laps left, 20 L aboard gives a reserve of 1.5, 31.5 needed
            // and -10 at the flag; the at-flag figure leaves out the reserve.
            float reserve = fuelPerLap * 0.5f;
            float needed = lapsRemaining * fuelPerLap + reserve;
            float atFlagFuel = player.Fuel - lapsRemaining * fuelPerLap;
            // A null result leaves Stops at "--" and Target null.
            FuelSaveTarget? saveTarget = RaceAnalytics.ComputeFuelSave(lapsRemaining, player.Fuel, fuelPerLap, cap, 2f);

            Stops = saveTarget is null
                ? "--"
                : saveTarget.StopsNeeded != 0
                    ? $"{saveTarget.StopsNeeded} stop{(saveTarget.StopsNeeded > 1 ? "s" : "")}"
                    : "none";

            // Continuing the case, 31.5 - 20 = 11.5 L to add; with a 60 L tank the 40 L of room
            // covers it, so the reserve wording is shown.
            float fuelToAdd = Math.Max(0f, needed - player.Fuel);
            ToAdd = fuelToAdd <= 0
                ? "Enough to finish"
                : cap > 0 && fuelToAdd > cap - player.Fuel
                    ? $"{cap - player.Fuel:F1} L (fill the tank, more stops due)"
                    : $"{fuelToAdd:F1} L (incl. half a lap of reserve)";

            // A negative value already carries its minus sign, so only the spare case adds "+";
            // the colour follows the same sign test.
            AtFlag = atFlagFuel >= 0 ? $"+{atFlagFuel:F1} L spare" : $"{atFlagFuel:F1} L short";
            AtFlagColor = atFlagFuel >= 0 ? "#4CAF50" : "#E5484D";

            // The pattern matches only when the result is non-null and SavePerLap has a value,
            // binding it in one step.
            if (saveTarget?.SavePerLap is float savePerLap)
                Save = $"Save {savePerLap:F2} L/lap — target {saveTarget.TargetPerLap:F2} L/lap";
            else
                Save = saveTarget?.StopsNeeded > 0 ? "Too much to save — plan a stop" : "";

            Target = saveTarget?.SavePerLap is not null ? saveTarget.TargetPerLap : null;
        }

        // Energy — for electric cars. A capacity of 1 means the value is already a fraction.
        EnergyNote = player.EnergyLeft < 0
            ? ""
            : player.EnergyCapacity == 1f
                ? $"Energy remaining {player.EnergyLeft:P0}"
                : player.EnergyCapacity > 0
                    ? $"Energy remaining {player.EnergyLeft:F1} / {player.EnergyCapacity:F1} ({player.EnergyLeft / player.EnergyCapacity:P0})"
                    : $"Energy remaining {player.EnergyLeft:0.##}";

        Average = avg;
        History = history;
        // Only the count is compared, so a lap replaced without changing the count raises no
        // Redraw.
        if (history.Count != lastHistoryCount)
        {
            lastHistoryCount = history.Count;
            Redraw?.Invoke();
        }
    }

    /// <summary>
    /// A refresh already queued on the dispatcher can still run after this unsubscribe.
    /// </summary>
    public void Dispose() => hub.SnapshotPublished -= OnSnapshot;
}
