using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// PIT WALL "Tyres" page — per-corner wear/life/temps, a lap-gain trace, and the
/// compound projection flag. Wear numbers derive from the TyreWearTracker;
/// the view only formats. Throttled to ~4 Hz.
/// </summary>
public sealed class TyresViewModel : ObservableObject, System.IDisposable
{
    public const float LifeFloor = 0.30f;   // below this a tyre is "heavier"
    private static readonly string[] CornerNames = { "FL", "FR", "RL", "RR" };

    private readonly AppTelemetryHub hub;
    private readonly LiveStrategyEngine tracker;
    private readonly TyreWearTracker wear;
    private long lastPushUtc;
    private int refreshing;

    public TyresViewModel(AppTelemetryHub hub, LiveStrategyEngine engine, TyreWearTracker wear)
    {
        this.hub = hub; tracker = engine; this.wear = wear;
        hub.SnapshotPublished += OnSnapshot;
    }

    public IReadOnlyList<TyreCorner> Corners
    {
        get => corners;
        private set => Set(ref corners, value);
    }
    IReadOnlyList<TyreCorner> corners = System.Array.Empty<TyreCorner>();

    public string LapsOfLife { get => lapsOfLife; private set => Set(ref lapsOfLife, value); }
    string lapsOfLife = "—";

    public string ToFlag { get => toFlag; private set => Set(ref toFlag, value); }
    string toFlag = "—";

    public string ToFlagColor { get => toFlagColor; private set => Set(ref toFlagColor, value); }
    string toFlagColor = "#8F98A8";

    public string Worst { get => worst; private set => Set(ref worst, value); }
    string worst = "—";

    public string SetAge { get => setAge; private set => Set(ref setAge, value); }
    string setAge = "—";

    public string Note { get => note; private set => Set(ref note, value); }
    string note = "";          // projection footer text

    public string Compound { get => compound; private set => Set(ref compound, value); }
    string compound = "";

    /// <summary>Recently completed laps (most recent last), for the trace canvas.</summary>
    public IReadOnlyList<TyreWearLap> History { get => history; private set => history = value; }

    IReadOnlyList<TyreWearLap> history = System.Array.Empty<TyreWearLap>();

    /// <summary>Fired on the UI thread when the history changes, so the
    /// lap-gain trace redraws.</summary>
    public event System.Action Redraw;

    /// <summary>
    /// Per-corner life as 0..1 from the first four wear entries, or null when
    /// the game gives no usable reading. Two games report life as 0..1, one as
    /// a percentage; every other game is null rather than guessed.
    /// </summary>
    internal static float[] PerCornerLife(string gameId, float[] d)
    {
        if (d == null || d.Length < 4) return null;
        // Take(4).ToArray builds a new array, so the result never shares storage with the
        // snapshot's array.
        var v = d.Take(4).ToArray();
        // One out-of-range corner voids all four. The 1.0001 margin lets a full tyre that rounds
        // slightly above 1 pass.
        if (gameId is GameIds.Forza or GameIds.Project21)
            return v.All(x => x > 0 && x <= 1.0001f) ? v : null;        // unusable sentinels
        if (gameId is GameIds.PredatorBsr)
            return v.All(x => x > 1f && x <= 100.01f) ? v.Select(x => x / 100f).ToArray() : null;
        return null;
    }

    /// <summary>
    /// Temperature colour zone: &lt;60 F5F5F5 · 60–75 2979FF · 75–100 00E676 ·
    /// 100–110 FF1744 · &gt;110 AA00FF.
    /// </summary>
    internal static string TempBandColor(float t) => t <= 0 ? "#8F98A8"
        : t < 60 ? "#F5F5F5"     // cold — black legend label, near-white marker
        : t < 75 ? "#2979FF"     // working
        : t <= 100 ? "#00E676"   // prime
        : t <= 110 ? "#FF1744"   // over
        : "#AA00FF";             // dead

    /// <summary>Temp with the user's unit suffixed.</summary>
    internal static string FormatTemp(float c) => UnitService.ToTemp(c).ToString("0.#") + UnitService.TempSuffix;

    private void OnSnapshot(TelemetrySnapshot s)
    {
        // Hidden pages return before the throttle, so the timestamp is not advanced while the page
        // is hidden.
        if (!IsPageVisible) return;
        long now = System.DateTime.UtcNow.Ticks;
        // Samples closer than 250 ms apart (2,500,000 ticks) are dropped. Interlocked.Read keeps
        // this 64-bit read whole against the write below.
        if (now - System.Threading.Interlocked.Read(ref lastPushUtc) < System.TimeSpan.FromMilliseconds(250).Ticks) return;    // 4 Hz
        // Already a refresh queued behind us → drop this one rather than pile
        // up another. Cleared after the refresh runs, so the next sample folds
        // into it — never more than one pending.
        if (System.Threading.Interlocked.Exchange(ref refreshing, 1) == 1) return;
        // The timestamp advances only after this sample wins the refreshing flag, so a dropped
        // sample never restarts the 250 ms window.
        System.Threading.Interlocked.Exchange(ref lastPushUtc, now);
        Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // The finally clears the flag even if Refresh throws, so one bad snapshot cannot block
            // every later refresh.
            try { Refresh(s); }
            finally { System.Threading.Interlocked.Exchange(ref refreshing, 0); }
        }));
    }

    // Brake zones, celsius: <250 F5F5F5 · 250–650 00E676 ·
    // 650–800 FF1744 · >800 AA00FF.
    private static string HeatingColor(float c) => c <= 0 ? "#8F98A8"
        : c < 250 ? "#F5F5F5"
        : c <= 650 ? "#00E676"
        : c <= 800 ? "#FF1744"
        : "#AA00FF";

    private void Refresh(TelemetrySnapshot s)
    {
        var p = s.Player;
        var tyres = p.Tyres;
        var life = PerCornerLife(s.GameId, tyres.TyreWear);                // 0..1, null if unusable

        // Snapshot the tracker under its own lock — it updates on the telemetry
        // thread; the page only reads these copies, never the live object.
        float[] laprate; List<TyreWearLap> hist; int setFitted;
        // All three reads sit inside one lock, so the rate, the laps and the fitted lap come from
        // the same tracker state.
        lock (wear)
        {
            laprate = wear.Rate(5);
            hist = wear.Laps.ToList();
            setFitted = wear.SetFittedLap;
        }

        var cs = new List<TyreCorner>(4);
        for (int i = 0; i < 4; i++)
        {
            float inner = Arr(tyres.TyreTempI, i), mid = Arr(tyres.TyreTempM, i), outer = Arr(tyres.TyreTempO, i);
            // Falls back to the combined temperature, then to core temperature. Inner and outer
            // stay "—".
            if (inner <= 0 && mid <= 0 && outer <= 0) // API only has combined temp — show as mid
                mid = Arr(tyres.TyreTemp, i) > 0 ? Arr(tyres.TyreTemp, i) : Arr(tyres.TyreCoreTemperature, i);
            float pa = Arr(tyres.WheelsPressure, i);
            // Above 60 the reading is kPa, otherwise already PSI.
            string psi = pa <= 0 ? "—" : pa <= 60 ? $"{pa:0} psi" : $"{pa * 0.1450377f:0} psi · {pa:0.#} kPa";
            float? f = life == null ? (float?)null : life[i];
            float brakeC = Arr(p.BrakeTemp, i);
            // Accumulated dirt, 0 clean → 1 fully coated; only for the games
            // that report it.
            float dirt = (s.GameId is Talredex.Telemetry.Snapshot.GameIds.Kunos or Talredex.Telemetry.Snapshot.GameIds.Dirt or Talredex.Telemetry.Snapshot.GameIds.PredatorBsr) ? Arr(tyres.TyreDirtyLevel, i) : 0f;
            cs.Add(new TyreCorner(CornerNames[i], inner > 0 ? FormatTemp(inner) : "—", mid > 0 ? FormatTemp(mid) : "—",
                outer > 0 ? FormatTemp(outer) : "—",
                TempBandColor(inner), TempBandColor(mid), TempBandColor(outer),
                psi,
                f == null ? "—" : $"{f.Value * 100:0} %",
                f ?? 0f,
                f == null ? "#8F98A8" : f < LifeFloor ? "#AA00FF" : f < 0.5f ? "#FF1744" : "#00E676",
                brakeC > 0 ? FormatTemp(brakeC) : "—", HeatingColor(brakeC),
                dirt <= 0.01f ? "" : $"dirty {dirt * 100f:0.#} %",
                laprate == null ? "" : $"{laprate[i] * 100:+0.0;-0.0;0.0} %/lap"));
        }
        Corners = cs;
        Compound = string.IsNullOrWhiteSpace(tyres.Compound) ? "" : $"Compound {tyres.Compound}";

        if (life == null) // no usable reading — never invent one
        {
            LapsOfLife = "—";
            ToFlag = "—";
            Worst = "—";
            SetAge = "—";
            ToFlagColor = "#8F98A8";
            Note = "No usable tyre reading on this build — for the WRC and R3E drivers, please tell us how, and we'll show it here";
        }
        else
        {
        // On a tie IndexOf returns the first corner in FL, FR, RL, RR order.
        int worstI = System.Array.IndexOf(life, life.Min());
        Worst = $"{CornerNames[worstI]} {life[worstI] * 100:0} %";
        // A fitted lap ahead of the completed-lap count shows 0 laps rather than a negative age.
        SetAge = $"{System.Math.Max(0, p.CompletedLaps - setFitted)} laps";

        var llo = TyreWearTracker.LapsToFloor(life, laprate, LifeFloor);
        // A null projection or one above 999 laps shows "∞".
        LapsOfLife = llo is { } lla && lla <= 999 ? $"{lla:0.#} laps" : "∞";

            // tyre change against the fuel window — the whole point of the page
            int lloRemaining = tracker.Inputs?.LapsRemaining ?? 0;   // cached engine decision input
        // With no projection or no laps remaining, no tyre call is made.
        if (llo == null || lloRemaining <= 0)
        {
            ToFlag = PitWallViewModel.RaceOver(s) ? "—" : "no change needed";
            ToFlagColor = "#8F98A8";
        }
        else if (llo >= lloRemaining)
        {
            // Example: 30 laps of life with 12 remaining shows "+ 18.0 laps". The margin is capped
            // at 999.
            ToFlag = $"to flag, + {System.Math.Min(999, llo.Value - lloRemaining):0.#} laps";
            ToFlagColor = "#00E676";                                                         // fuel first
        }
        else
        {
            // The cast truncates. At lap 10 with 5.8 laps of life this shows "by lap 15".
            ToFlag = $"tyre change by lap {p.CompletedLaps + (int)llo.Value}";
            ToFlagColor = "#FF1744";                                                         // tyre first
        }

        Note = laprate != null
            ? $"Projection — straight-line from the last completed laps; corners under {LifeFloor * 100:0}% life are “heavier”."
            : "Needs a completed lap for a projection";
        }

        History = hist;
        // Redraw fires only when the lap count changes, not on every refresh. The -1 start makes
        // the first refresh fire even with an empty history.
        if (hist.Count != prevHistoryCount)
        {
            prevHistoryCount = hist.Count;
            Redraw?.Invoke();
        }
    }

    int prevHistoryCount = -1;

    /// <summary>
    /// Null, shorter than four, NaN or infinite gives 0, which every caller treats as no reading.
    /// </summary>
    static float Arr(float[] a, int i) => a != null && a.Length > 3 && float.IsFinite(a[i]) ? a[i] : 0;

    public void Dispose() => hub.SnapshotPublished -= OnSnapshot;
}

/// <summary>Undercut rival row for the pit wall. Presentation only: the view
/// binds and lays out, no decision logic.</summary>
public sealed record UndercutRival(string Key, int Position, string Name, string Number, float Advantage,
    string GapText, int StintLaps, int? PitsIn, string PitsInText, int ObservedStops);
