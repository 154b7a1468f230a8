/*
 * Turns each connected, non-stale hub snapshot into the live map, traffic forecast, rejoin line
 * and caution-pit advice, while it learns a per-circuit outline that pairs the player's lap
 * fraction with world X/Z position. The snapshot handler feeds the caution-pace tracker on every
 * snapshot and swaps outlines when the circuit key changes. It adds outline points, and rebuilds
 * State and raises Changed at most once per quarter second. The outline and the pace tracker are
 * shared with Build and the save path, so every access to them locks that object. Outlines are
 * written on session change, on circuit switch, on dispose and about once a minute after a
 * publish, but only once coverage reaches 0.2.
 */
using System.IO;
using Minotra.Desktop.ViewModels;
using Minotra.Domain.Strategy;
using Telemetry.Core;
using Telemetry.Core.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>Turns hub snapshots into <see cref="LiveExtrasState"/>: the track
/// map, the traffic forecast, the rejoin prediction and the caution-pit
/// advice. The learned track outline is saved per circuit and reloaded on the
/// next visit.</summary>
public sealed class LiveExtras : IDisposable
{
    private readonly AppTelemetryHub _hub;
    private readonly LiveStrategyEngine _engine;
    private readonly CautionPaceTracker _cautionPace = new();
    private readonly string _tracksDir;

    /// <summary>
    /// Outline of the current circuit. It is null until a snapshot with a non-empty track key
    /// arrives, and it is saved and replaced whenever that key changes.
    /// </summary>
    private TrackOutline? _outline;
    /// <summary>
    /// Set by every Persist call, even one that writes nothing, so the one-minute autosave counts
    /// from the last attempt.
    /// </summary>
    private DateTime _lastSave = DateTime.MinValue;
    /// <summary>
    /// UTC ticks of the last State rebuild, read and written through Interlocked.
    /// </summary>
    private long _lastPublishTicks;

    /// <summary>Latest extras; <see cref="LiveExtrasState.Empty"/> when unavailable.</summary>
    public LiveExtrasState State { get; private set; } = LiveExtrasState.Empty;
    public event Action? Changed;

    /// <summary>Subscribes to the hub; <see cref="Dispose"/> detaches again.</summary>
    public LiveExtras(AppTelemetryHub hub, LiveStrategyEngine engine, string? tracksDir = null)
    {
        _hub = hub;
        _engine = engine;
        _tracksDir = tracksDir ?? Path.Combine(AppPaths.Root, UiStrings.minotra_tracks);
        hub.SnapshotPublished += Snapshot;
        hub.SessionChanged += Persist;
    }

    private void Snapshot(TelemetrySnapshot snap)
    {
        if (snap.Status != GameStatus.Connected || snap.IsStale) return;
        var player = snap.Player;

        // Every snapshot, not the throttled publish below.
        lock (_cautionPace)
            _cautionPace.Update(snap.Session.Caution, player.SpeedKmh, player.InPitLane,
                Environment.TickCount64 / 1000.0);

        // Empty when both name and configuration are blank, which keeps the current outline. For
        // example, "Spa" with an empty configuration gives "Spa".
        var key = (snap.Session.TrackName + " " + snap.Session.TrackConfiguration).Trim();
        if (key.Length > 0 && _outline?.Track != key)
        {
            Persist();                   // save the outgoing circuit first
            _outline = LoadOutline(key);
        }

        var cars = PitWallViewModel.SmoothedRaceOrder(PitWallViewModel.RaceOrder(snap), snap);
        var me = cars.FirstOrDefault(c => c.IsPlayer);
        // Points are taken only while the player is out of the pits with a positive lap position.
        // The percent becomes a 0–1 fraction, so 37.5 becomes 0.375.
        if (_outline is not null && me is { InPit: false, TrackPercent: > 0 })
        {
            // Skip the (0,0) the wire sends before its first position report.
            if (Math.Abs(player.PosX) > 0.1 || Math.Abs(player.PosZ) > 0.1)
                lock (_outline) _outline.Add(me.TrackPercent / 100.0, player.PosX, player.PosZ);
        }

        var now = DateTime.UtcNow.Ticks;
        // A snapshot arriving 100 ms after the last publish returns here. It has still updated the
        // pace tracker and the outline.
        if (now - Interlocked.Read(ref _lastPublishTicks) < TimeSpan.FromSeconds(0.25).Ticks) return;
        Interlocked.Exchange(ref _lastPublishTicks, now);

        // A failing Build is logged and leaves the previous State, with no autosave and no
        // Changed.
        try { State = Build(snap, cars, me); }
        catch (Exception e) { AppLog.Warn(UiStrings.minotra_extras + e.Message); return; }
        if (DateTime.UtcNow - _lastSave > TimeSpan.FromMinutes(1))
            Persist();   // periodic autosave
        Changed?.Invoke();
    }

    private LiveExtrasState Build(TelemetrySnapshot snap, List<CarTiming> cars, CarTiming? me)
    {
        var inputs = _engine.Inputs;
        // Circuit-target pace first, the car's own best lap only as a fallback.
        double reference = inputs?.ReferenceLapSeconds is > 0 ? inputs.ReferenceLapSeconds
                      : me?.BestLapSeconds is > 0 ? me.BestLapSeconds : 0f;
        // Falls back to 25 s of pit loss when the strategy engine has no inputs.
        double pitLoss = inputs?.PitLossSeconds ?? 25f;
        // The car's lap fraction minus the pit loss as a share of a lap, wrapped into 0–1. The
        // double modulo keeps negatives in range: at 10 % with 25 s loss and a 100 s reference,
        // 0.1 − 0.25 = −0.15, which gives 0.85.
        double? entryArc = me is { TrackPercent: > 0 } && reference > 0
            ? ((me.TrackPercent / 100.0 - pitLoss / reference) % 1 + 1) % 1 : null;
        var entryNote = entryArc is not null
            ? $"pit entry (pit lane assumed to rejoin {pitLoss:F1} s later"
              + (inputs?.PitLossMeasured == true ? ")" : ", the default — not yet measured)")
            : "pit entry unknown (no track position or reference pace yet)";

        // Keeps the first non-empty flag per car id. Without opponent data it is an empty
        // dictionary.
        var opponentFlags = snap.Opponents?.Entries
            .Where(e => e.Flag.Length > 0)
            .GroupBy(e => e.CarId)
            .ToDictionary(g => g.Key, g => g.First().Flag) ?? new Dictionary<int, string>();
        // Labels use the car number, or the position when the number is not positive. The player
        // shows its own flag only when it is Blue or YellowFake, and otherwise takes it from the
        // opponent flags. Cars with a negative id get an AI role.
        var onTrack = cars.Where(c => c.TrackPercent > 0)
            .Select(c => new MapCar(
                c.Number > 0 ? "#" + c.Number : "P" + c.Position,
                string.IsNullOrEmpty(c.ClassColor) ? SessionInfo.Unknown : c.ClassColor,
                c.TrackPercent / 100.0, c.IsPlayer, c.InPit, c.Position, c.Name, c.ClassName,
                c.IsPlayer && snap.Player.Flag is Talredex.Telemetry.Player.PlayerFlags.Blue or Talredex.Telemetry.Player.PlayerFlags.YellowFake
                    ? snap.Player.Flag
                    : opponentFlags.GetValueOrDefault(c.CarId) ?? "",
                c.IsPlayer ? LiveExtrasState.SelfRole
                    : c.CarId >= 0 ? "opponent #" + c.CarId
                    : $"AI #{c.Number} {c.Name}"))
            .ToList();

        // A local copy, so a concurrent outline swap cannot change the object between the lock and
        // the reads.
        TrackOutline? ol = _outline;
        List<(double, double)> outline;
        bool usable;
        double coverage;
        if (ol is null) { outline = []; usable = false; coverage = 0; }
        else lock (ol) { outline = ol.Points(); usable = ol.IsUsable; coverage = ol.Coverage; }

        return new LiveExtrasState(_outline?.Track ?? snap.Session.TrackName, outline, usable, coverage,
            onTrack, entryArc, entryNote,
            TrafficForecast.Forecast(cars, 5, 8, PitWallViewModel.IsRaceSession(snap)),
            Caution(snap, inputs, reference, pitLoss), Rejoin(snap, cars, pitLoss),
            snap.Session.YellowSectors);
    }

    private static string Rejoin(TelemetrySnapshot snap, List<CarTiming> cars, double pitLoss)
    {
        // Rejoin text exists only in race sessions. Fewer than two cars, or no prediction, gives
        // the unknown text.
        if (!PitWallViewModel.IsRaceSession(snap)) return UiStrings.minotra_needsApproach;
        RejoinPrediction? p = cars.Count >= 2 ? RaceAnalytics.PredictRejoin(cars, (float)pitLoss) : null;
        if (p is null) return UiStrings.minotra_rejoinUnknown;
        var ahead = p.Ahead is { } a ? $"+{a.GapSeconds:F1} s behind {Ident(a.Car)}" : UiStrings.minotra_rejoinAhead;
        var behind = p.Behind is { } b ? $"  {b.GapSeconds:F1} s ahead of {Ident(b.Car)}" : "";
        // Position is capped at the car count. The result reads like "P4+1.2 s behind #7 Name  3.4
        // s ahead of …".
        return $"P{Math.Min(p.Position, cars.Count)}{ahead}{behind}";
    }

    private CautionAdvice? Caution(TelemetrySnapshot snap, StrategyInputs? inputs, double reference, double pitLoss)
    {
        var flag = snap.Session.Caution;
        if (flag.Length == 0) return null;
        double? paced;
        // Read under the same lock the snapshot handler updates it under.
        lock (_cautionPace) paced = _cautionPace.AverageKmh;
        int? skipStops = null;
        // Computed only with positive fuel per lap and laps remaining. It stays null when
        // ComputeFuelSave returns null.
        if (inputs is { FuelPerLap: > 0, LapsRemaining: > 0 })
            skipStops = RaceAnalytics.ComputeFuelSave(inputs.LapsRemaining, snap.Player.Fuel, inputs.FuelPerLap,
                inputs.TankCapacity, 2f)?.StopsNeeded;
        return Advice(flag, paced, pitLoss, reference, snap.Session.TrackLengthM, skipStops);
    }

    internal static CautionAdvice? Advice(string flag, double? pacedKmh, double pitLoss, double reference,
        double trackLength, int? skipStops)
    {
        // The three known caution flags map to labels. Any other flag text is shown as it is.
        var kind = flag switch
        {
            SessionInfo.Caution => UiStrings.minotra_cautionFcy,
            CautionPace.VirtualCaution => UiStrings.minotra_cautionVsc,
            CautionPace.CautionClass => UiStrings.minotra_cautionClass,
            _ => flag,
        };
        // With no pace the note says so. With pace but no estimate it reads as still learning.
        // Neither case is flagged as recommended.
        var est = pacedKmh is { } k ? CautionPit.Estimate(pitLoss, reference, trackLength, k) : null;
        if (est is null)
            return new CautionAdvice(flag, kind + UiStrings.minotra_laps,
                pacedKmh is null ? UiStrings.minotra_noPace : UiStrings.minotra_learning, false);

        var basis = $"{est.CautionLoss:F0} s lost under caution vs {est.GreenLoss:F0} s green — {est.Saving:F0} s saved "
                  + $"at {est.SpeedRatio:P0} of green pace.";
        // Zero stops means the car is fuel-limited and would stop anyway, so it is not flagged. A
        // positive count flags the advice and names the stops. A null or negative count falls to
        // the saving-only case.
        return skipStops switch
        {
            0 => new CautionAdvice(flag, kind + UiStrings.minotra_worthAbout,
                basis + " The car is fuel-limited and would need that stop anyway.", false),
            > 0 => new CautionAdvice(flag,
                $"{kind} — worth about {est.Saving:F0} s",
                $"{basis} The fuel save needs {skipStops} stop{(skipStops > 1 ? UiStrings.minotra_saveStops : "")}.", true),
            _ => new CautionAdvice(flag, $"{kind} — worth about {est.Saving:F0} s", basis, false),
        };
    }

    // Corrupt or foreign file → a fresh outline; the next save replaces it.
    private TrackOutline LoadOutline(string track)
    {
        try
        {
            var path = FilePath(track);
            // A stored outline is used only when its own track matches the key. Otherwise a fresh
            // one starts.
            if (File.Exists(path) && TrackOutline.FromJson(File.ReadAllText(path)) is var ol && ol.Track == track)
                return ol;
        }
        catch (Exception e) { AppLog.Warn($"{UiStrings.minotra_trackSave}{track}{UiStrings.minotra_inEllipsis}{e.Message}"); }
        return new TrackOutline(track);
    }

    /// <summary>Saves the current outline once it has learned enough of the circuit.</summary>
    private void Persist()
    {
        _lastSave = DateTime.UtcNow;
        var ol = _outline;
        // Nothing is written until at least a fifth of the circuit is covered.
        if (ol is null || ol.Coverage < 0.2) return;

        try
        {
            Directory.CreateDirectory(_tracksDir);
            string json;
            // Serialising happens under the outline lock. The file write happens outside it.
            lock (ol) json = ol.ToJson();   // Add may run concurrently
            File.WriteAllText(FilePath(ol.Track), json);
        }
        catch (Exception e) { AppLog.Warn(UiStrings.minotra_trackSave + e.Message); }
    }

    /// <summary>
    /// Every character not allowed in file names becomes '_', so "A/B" is saved as "A_B" plus the
    /// extension.
    /// </summary>
    private string FilePath(string track) =>
        Path.Combine(_tracksDir, new string(track.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())
                          + UiStrings.minotra_trackExtension);

    // Detach from the hub, then save.
    public void Dispose()
    {
        // Unsubscribing first keeps further snapshots from adding to or replacing the outline
        // through this instance before the final save.
        _hub.SnapshotPublished -= Snapshot;
        _hub.SessionChanged -= Persist;
        Persist();
    }

    /// <summary>
    /// Number and name when the number is positive, otherwise the name alone.
    /// </summary>
    internal static string Ident(CarTiming c) => c.Number > 0 ? $"#{c.Number} {c.Name}" : c.Name;
}
