/*
 * Turns each telemetry snapshot from the hub into the display strings, colours and row lists that
 * the driver dashboard binds to, mixing in the strategy engine's state and the extra live data.
 * The hub handler filters snapshots by page visibility and a 250 ms interval, then queues a single
 * Apply call on the WPF dispatcher. Apply reads the engine and extras state, sets every property,
 * and each setter raises change notifications only when the value differs. The constructor
 * subscribes to the hub, so Dispose must be called to unsubscribe.
 */
using System.Linq;
using Minotra.Desktop.Services;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// Driver Dash's model. Subscribes to the telemetry hub (gated on page visibility), projects the raw snapshot
/// and folds in the strategy engine's advice + stint/tyre/fuel/pit data. Rate-limited and the projection is
/// hopped to the UI thread in one batch.
/// </summary>
public sealed class DriverDashViewModel : ObservableObject, IDisposable {
    private readonly AppTelemetryHub _hub;
    private readonly LiveStrategyEngine _engine;
    private readonly LiveExtras _extras;
    /// <summary>
    /// Stores the DateTime.UtcNow tick count of the last accepted snapshot and is read and written
    /// with Interlocked because the hub may call in from another thread.
    /// </summary>
    private long _lastHopTick;
    /// <summary>
    /// Set to 1 while an Apply call is queued or running, so that at most one dispatcher hop is
    /// pending at any time.
    /// </summary>
    private int _hopping; // 0/1

    /// <summary>
    /// Subscribes immediately, so snapshots may arrive before the caller finishes wiring up the
    /// view model.
    /// </summary>
    public DriverDashViewModel(AppTelemetryHub hub, LiveStrategyEngine engine, LiveExtras extras) {
        _hub = hub;
        _engine = engine;
        _extras = extras;
        hub.SnapshotPublished += OnSnapshot;
    }

    // ---- Surface 1: running order ----
    public string Position { get => field; private set => Set(ref field, value); } = "";
    public string PositionOf { get => field; private set => Set(ref field, value); } = "";
    public string Lap { get => field; private set => Set(ref field, value); } = "";
    public string LapsLeft { get => field; private set => Set(ref field, value); } = "";
    public string GapAhead { get => field; private set => Set(ref field, value); } = "";
    public string GapBehind { get => field; private set => Set(ref field, value); } = "";
    public string LastLap { get => field; private set => Set(ref field, value); } = "";
    public string LastLapColor { get => field; private set => Set(ref field, value); } = "";
    public string BestLap { get => field; private set => Set(ref field, value); } = "";

    // ---- Call strip ----
    public string Call { get => field; private set => Set(ref field, value); } = "";
    public string CallKind { get => field; private set => Set(ref field, value); } = "";
    public string CallColor { get => field; private set => Set(ref field, value); } = "";
    public string Confidence { get => field; private set => Set(ref field, value); } = "";
    public string ConfidenceColor { get => field; private set => Set(ref field, value); } = "";
    /// <summary>
    /// HasBadge is derived from Badge, so its change is raised only when Badge actually changes.
    /// </summary>
    public string Badge { get => field; private set { if (Set(ref field, value)) Raise(nameof(HasBadge)); } } = "";
    public string BadgeColor { get => field; private set => Set(ref field, value); } = "";
    public bool HasBadge => Badge.Length > 0;

    // ---- Yellow strip (hidden when there's no caution and no yellow sector) ----
    public string Yellow { get => field; private set { if (Set(ref field, value)) Raise(nameof(HasYellow)); } } = "";
    public bool HasYellow => Yellow.Length > 0;

    // ---- Strategist advice strip (hidden when there's none for this lap) ----
    public string Strategist { get => field; private set { if (Set(ref field, value)) Raise(nameof(HasStrategist)); } } = "";
    public bool HasStrategist => Strategist.Length > 0;

    // ---- Fuel ----
    public string Fuel { get => field; private set => Set(ref field, value); } = "";
    public double FuelFraction { get => field; private set => Set(ref field, value); }
    public string FuelLaps { get => field; private set => Set(ref field, value); } = "";
    public string FuelFinish { get => field; private set => Set(ref field, value); } = "";
    public string FuelNote { get => field; private set => Set(ref field, value); } = "";

    // ---- Tyres ----
    public System.Collections.Generic.IReadOnlyList<DashTyre> Tyres { get => field; private set { if (!field.SequenceEqual(value)) Set(ref field, value); } } = [];

    // ---- Incidents ----
    public string CarDamage { get => field; private set => Set(ref field, value); } = "";
    public string CarTemps { get => field; private set => Set(ref field, value); } = "";
    public string CarIncidents { get => field; private set => Set(ref field, value); } = "";
    public string Stops { get => field; private set => Set(ref field, value); } = "";

    // ---- Cars around (player + up to 3 ahead + 3 behind), in running order ----
    public System.Collections.Generic.IReadOnlyList<DashCar> Cars { get => field; private set { if (!field.SequenceEqual(value)) Set(ref field, value); } } = [];
    public string Traffic { get => field; private set => Set(ref field, value); } = "";

    private void OnSnapshot(TelemetrySnapshot o) {
        if (!IsPageVisible) return;                                    // off-screen: don't even project
        var now = DateTime.UtcNow.Ticks;
        // 250_0000 ticks of 100 ns are 250 ms, so snapshots arriving within 250 ms of the last
        // accepted one are dropped.
        if (now - Interlocked.Read(ref _lastHopTick) < 250_0000) return; // ≤ 4 Hz
        // The timestamp is only advanced after the busy flag is won, so a snapshot rejected as
        // busy does not restart the interval.
        if (Interlocked.Exchange(ref _hopping, 1) == 1) return;          // previous hop still running
        Interlocked.Exchange(ref _lastHopTick, now);

        // Apply runs on the UI thread because its setters raise binding notifications, and the
        // finally clears the busy flag even if Apply throws.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => {
            try { Apply(o); }
            finally { Interlocked.Exchange(ref _hopping, 0); }
        });
    }

    // ----- Engineer mute control -----

    public string MuteText { get => field; private set => Set(ref field, value); } = "";

    /// <summary>
    /// Mutes when nothing is muted and unmutes otherwise, then refreshes the label straight away
    /// rather than waiting for the next snapshot.
    /// </summary>
    public void ToggleMute() {
        if (_engine.EngineerMutedFor > TimeSpan.Zero) _engine.UnmuteEngineer();
        else _engine.MuteEngineer(30);
        UpdateMuteLabel();
    }

    /// <summary>
    /// The remaining time is rounded up, so 12.3 s shows as "13s", and the label is empty once the
    /// mute has expired.
    /// </summary>
    private void UpdateMuteLabel() {
        var rem = _engine.EngineerMutedFor;
        MuteText = rem > TimeSpan.Zero ? $"Muted — {Math.Ceiling(rem.TotalSeconds):0}s — click to resume" : "";
    }

    /// <summary>
    /// Named playerAhead but holds whether the session is a race, which decides whether gaps come
    /// from race gaps or from best-lap differences.
    /// </summary>
    private void Apply(TelemetrySnapshot o) {
        var p = o.Player;
        var st = _engine.State;
        UpdateMuteLabel();
        var inputs = _engine.Inputs;
        var ex = _extras.State;
        var playerAhead = PitWallViewModel.IsRace(o);

        // Surface 1
        Position = p.Position > 0 ? $"P{p.Position}" : "";
        PositionOf = p.TotalDrivers > 0 ? $"/ {p.TotalDrivers}" : "";
        // Shows the lap in progress, one more than the completed count.
        Lap = $"{p.CompletedLaps + 1}";
        // Remaining laps take priority, then session time. For example, 3725 s left gives "1:02:05
        // left".
        LapsLeft = st.LapsRemaining > 0 ? $"{st.LapsRemaining}L left" : o.Session.SessionTimeLeft > 0 ? TimeLabel(o.Session.SessionTimeLeft) + " left" : "";
        GapAhead = p.Position == 1 ? "leader" : GapLabel(p.GapAhead);
        GapBehind = GapLabel(p.GapBehind);
        LastLap = LapTimeLabel(p.LastLapTimeMs);
        BestLap = LapTimeLabel(p.BestLapTimeMs);
        // Highlights the last lap only when it equals the best lap, meaning the driver just set a
        // personal best.
        LastLapColor = p.LastLapTimeMs > 0 && p.LastLapTimeMs == p.BestLapTimeMs ? "#f59e0b" : "";

        // Call strip
        Call = st.CallMessage;
        // An active override always shows "PIT NOW" in place of the engine's call kind.
        CallKind = st.OverrideActive ? "PIT NOW" : CallLabels.For(st.CallKind);
        CallColor = st.CallColor;
        Confidence = st.ConfidenceText.Length > 0 ? "Conf " + st.ConfidenceText : "";
        ConfidenceColor = st.ConfidenceColor;
        // A car alert takes priority over pit status. The colour is "#f59e0b" for pit status or a
        // "CHEQUERED" alert and "#ef4444" for any other alert.
        Badge = st.CarAlertText.Length > 0
            ? st.CarAlertText
            : (st.PitStatusText.Length > 0 ? st.PitStatusText : "");
        BadgeColor = string.IsNullOrEmpty(st.CarAlertText)
            ? (st.PitStatusText.Length > 0 ? "#f59e0b" : "#ef4444")
            : (st.CarAlertText == "CHEQUERED" ? "#f59e0b" : "#ef4444");
        var caution = ex.Caution;
        // A caution headline takes priority. Otherwise yellow sectors [1,3] give "Yellow: S1,3",
        // and an empty result hides the strip.
        Yellow = caution is not null
            ? caution.Headline
            : (o.Session.YellowSectors is { Length: > 0 } ys ? "Yellow: S" + string.Join(",", ys) : "");
        // Advice is shown only on the lap it was issued for, so it disappears once another lap
        // completes.
        Strategist = st.StrategistText.Length > 0 && st.StrategistLap == st.CompletedLaps ? st.StrategistText : "";

        // Fuel
        var cap = inputs?.TankCapacity is > 0 ? inputs.TankCapacity : p.MaxFuel;
        Fuel = p.Fuel > 0 || cap > 0 ? $"{p.Fuel:0.0}L" : "";
        FuelFraction = cap > 0 ? Math.Clamp(p.Fuel / cap, 0, 1) : 0;
        var perLap = inputs?.FuelPerLap ?? 0;
        // For example, 45 L at 2.50 L/lap gives "18.0 laps left · 2.50 L/lap".
        FuelLaps = perLap > 0 ? $"{p.Fuel / perLap:0.0} laps left · {perLap:0.00} L/lap" : "";
        // A null result or missing per-lap and laps-remaining data leaves this blank. 0 stops
        // gives "Makes it" and 2 gives "2 stops after this one".
        FuelFinish = perLap > 0 && st.LapsRemaining > 0
            ? Minotra.Domain.Strategy.RaceAnalytics.ComputeFuelSave(st.LapsRemaining, p.Fuel, perLap, cap, 2f) is { } sv
                ? sv.StopsNeeded == 0 ? "Makes it" : $"{sv.StopsNeeded} stop{(sv.StopsNeeded > 1 ? "s" : "")} after this one"
                : ""
            : "";
        // The fraction is formatted as a whole percentage, and a negative value or zero capacity
        // hides the reading.
        var ers = (p.EnergyLeft >= 0 && p.EnergyCapacity > 0) ? $"ERS {p.EnergyLeft / p.EnergyCapacity:P0}" : "";
        FuelNote = ers;

        var wear = TyresViewModel.PerCornerLife(o.GameId, p.Tyres.TyreWear);
        var temp = p.Tyres.TyreTemp ?? p.Tyres.TyreTempM;
        var press = p.Tyres.WheelsPressure;
        string[] pos = [Talredex.I18n.Strings.TyreFL, Talredex.I18n.Strings.TyreFR, Talredex.I18n.Strings.TyreRL, Talredex.I18n.Strings.TyreRR]; // index → FL, FR, RL, RR
        // Wear below 0.50 is red, below 0.75 amber, otherwise green. Pressures above 60 are
        // multiplied by 0.145038 before being labelled psi, and smaller values are shown as they
        // are.
        Tyres = Enumerable.Range(0, 4).Select(i => new DashTyre(
            pos[i],
            wear is null ? "" : $"{wear[i] * 100f:0}%",
            wear is null ? Thresholds.Neutral : (wear[i] < 0.50f ? Thresholds.Red : wear[i] < 0.75f ? Thresholds.Amber : Thresholds.Green),
            temp is { Length: > 3 } tt && tt[i] > 0 ? $"{tt[i]:0}°C" : "",
            temp is { Length: > 3 } tt2 ? TyresViewModel.TempBandColor(tt2[i]) : Thresholds.Neutral,
            press is { Length: > 3 } pp && pp[i] > 0
                ? (pp[i] > 60f ? $"{pp[i] * 0.145038:0.0} psi" : $"{pp[i]:0.0} psi")
                : "")).ToList();

        // Incidents
        var flags = st.CarStatusText.Split(" · ");
        // The engine's status text is split on " · ", and only the first damage entry is kept
        // while oil and water entries and penalty and flag entries are each rejoined.
        CarDamage = flags.FirstOrDefault(f => f.StartsWith("Engine dmg") || f == "Gearbox dmg") ?? "";
        CarTemps = string.Join(" · ", flags.Where(f => f.StartsWith("Oil") || f.StartsWith("Water")));
        CarIncidents = string.Join(" · ", flags.Where(f => f.StartsWith("Penalty") || f.StartsWith("Flag")));
        Stops = st.LastStopText;

        // Cars around — running order ahead + behind the player, with gap, delta and last lap per row.
        var running = PitWallViewModel.SmoothedRaceOrder(PitWallViewModel.RaceOrder(o), o).OrderBy(c => c.Position).ToList();
        var playerCar = running.FirstOrDefault(c => c.IsPlayer);
        // With no player row, or a field of fewer than two cars, the list is cleared.
        if (playerCar is null || running.Count < 2) Cars = [];
        else {
            var pi = running.IndexOf(playerCar);
            // The window starts up to three places before the player and takes seven rows. With
            // the player at index 1 it shows one car ahead and up to five behind.
            Cars = running
                .Skip(Math.Max(0, pi - 3)).Take(7)
                .Select(c => {
                    // In a race this is the gap-to-leader difference, so a car 10.9 s behind the
                    // leader seen from the player at 12.4 s gives −1.5. Otherwise it is the
                    // best-lap difference, or NaN when either best lap is missing.
                    var gapToPlayer = c.IsPlayer ? 0f : (playerAhead ? c.GapToLeader - playerCar.GapToLeader : (c.BestLapSeconds > 0 && playerCar.BestLapSeconds > 0 ? c.BestLapSeconds - playerCar.BestLapSeconds : float.NaN));
                    var label = $"P{c.Position}";
                    var gapLabel = c.IsPlayer ? "you" : (float.IsNaN(gapToPlayer) ? "–" : (gapToPlayer >= 0 ? "+" : "−") + Math.Abs(gapToPlayer).ToString(playerAhead ? "0.0" : "0.00", System.Globalization.CultureInfo.InvariantCulture));
                    var delta = c.IsPlayer || float.IsNaN(gapToPlayer)
                        ? ""
                        : (Math.Abs(gapToPlayer) < 1f && playerAhead ? "BATTLE" : "");
                    return new DashCar(label, c.Name, gapLabel, delta,
                        c.LastLapSeconds > 0 ? LapTimeLabel((int)(c.LastLapSeconds * 1000)) : "–",
                        c.IsPlayer, string.IsNullOrEmpty(c.ClassColor) ? Thresholds.Teal : c.ClassColor);
                })
                .ToList();
            // In a race, take the gaps either side of the player from the neighbours' gap to the leader.
            if (playerAhead && playerCar is not null) {
                // These replace the snapshot's own gaps from earlier in this method with values
                // from the smoothed running order. GapLabel blanks the result when it is not
                // positive.
                var ahead = running.FirstOrDefault(c => c.Position == playerCar.Position - 1);
                if (ahead is not null) GapAhead = GapLabel(playerCar.GapToLeader - ahead.GapToLeader);
                var behind = running.FirstOrDefault(c => c.Position == playerCar.Position + 1);
                if (behind is not null) GapBehind = GapLabel(behind.GapToLeader - playerCar.GapToLeader);
            }
        }

        // Only the first traffic entry is shown, as its text and timing joined by " · ".
        var te = ex.Traffic.FirstOrDefault();
        Traffic = te is not null ? PitWallViewModel.ToTrafficRow(te).Text + " · " + PitWallViewModel.ToTrafficRow(te).When : "";
    }

    /// <summary>
    /// Zero, negative and values of 999 or more give an empty label.
    /// </summary>
    private static string GapLabel(float s) => s > 0 && s < 999 ? $"+{s:0.0}" : "";
    /// <summary>
    /// For example, 83456 ms is shown as "1:23.456".
    /// </summary>
    private static string LapTimeLabel(int ms) => ms > 0 ? $"{ms / 60000}:{ms % 60000 / 1000.0:00.000}" : "";
    private static string TimeLabel(float s) {
        // Under an hour the format is m:ss, so 125 becomes "2:05". From an hour up it is h:mm:ss.
        if (s < 3600) return $"{(int)(s / 60)}:{(int)(s % 60):00}";
        return $"{(int)(s / 3600)}:{(int)(s % 3600 / 60):00}:{(int)(s % 60):00}";
    }

    /// <summary>
    /// Removes the handler added in the constructor, so the hub no longer holds this view model or
    /// queues Apply calls.
    /// </summary>
    public void Dispose() => _hub.SnapshotPublished -= OnSnapshot;
}
