using System.Collections.ObjectModel;
using System.Globalization;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;

namespace Minotra.Desktop.ViewModels;

/// <summary>One stint segment, drawn as a chart bar.</summary>
public sealed record SimSegment(string Label, double Width, string Color, string Tip);

/// <summary>One candidate strategy in the comparison table.</summary>
public sealed record SimRow(
    string Name,
    string Total,
    string Delta,
    string DeltaColor,
    string Detail,
    IReadOnlyList<SimSegment> Segments,
    bool IsBest,
    bool IsCaution);

/// <summary>
/// The interactive strategy simulator. It pre-fills every input from the engine's live
/// strategy readout, lets the engineer override any of them, and re-runs the candidate set
/// on each change.
/// </summary>
public sealed class SimulatorViewModel : ObservableObject
{
    public const double BarWidth = 560; // chart width in px — bars are scaled against it

    private static readonly string[] Palette =
    {
        "#FF5B6EE1", "#FF17B26A", "#FFF79009", "#9B1FE8", "#00D9FF",
    };

    private readonly LiveStrategyEngine engine;
    private readonly ObservableCollection<SimRow> rows = new();
    private bool pulling;
    private float fuelOnBoard;
    private bool refuelAllowed = true;
    private float minStops;
    private float maxStint;

    public SimulatorViewModel(LiveStrategyEngine engine)
    {
        this.engine = engine;
        PullLive();
    }

    public ObservableCollection<SimRow> Rows => rows;

    /// <summary>Laps left when the race ends — the quantity the strategy is actually being planned inside.</summary>
    public double LapsRemaining { get => laps; set { if (Set(ref laps, Math.Round(value))) Run(); } }
    public double ReferenceLap { get => refLap; set { if (Set(ref refLap, Math.Round(value, 1))) Run(); } }
    public double FuelPerLap { get => burn; set { if (Set(ref burn, Math.Round(value, 2))) Run(); } }
    public double TankCapacity { get => tank; set { if (Set(ref tank, Math.Round(value))) Run(); } }
    public double PitLoss { get => pitLoss; set { if (Set(ref pitLoss, Math.Round(value, 1))) Run(); } }
    public double Falloff { get => falloff; set { if (Set(ref falloff, Math.Round(value, 2))) Run(); } }
    public double FuelEffect { get => fuelEff; set { if (Set(ref fuelEff, Math.Round(value, 3))) Run(); } }

    public bool Caution { get => caution; set { if (Set(ref caution, value)) Run(); } }
    public double CautionLap { get => cautionLap; set { if (Set(ref cautionLap, Math.Round(value))) Run(); } }

    /// <summary>What share of the pit stop is still lost under caution (%).</summary>
    public double CautionLossPct { get => cautionLoss; set { if (Set(ref cautionLoss, Math.Round(value))) Run(); } }

    /// <summary>Where the prefilled inputs came from, shown above the table.</summary>
    public string Source { get => source; private set => Set(ref source, value); }

    /// <summary>One-line reading of the comparison, shown under the table.</summary>
    public string Summary { get => summary; private set => Set(ref summary, value); }

    private double laps = 30, refLap = 100, burn = 3, tank = 100, pitLoss = 25, falloff = 0.5, fuelEff;
    private bool caution;
    private double cautionLap = 10, cautionLoss = 50;
    private string source = "", summary = "";

    /// <summary>
    /// Re-reads the engine's current strategy readout and repopulates every input. This is the
    /// "start from what the car is doing" action — run it when the race state has moved on.
    /// </summary>
    public void PullLive()
    {
        pulling = true;

        var live = engine.Inputs;
        // Without a positive lap count, no input is touched, and the current values or field
        // defaults stay in place.
        if (live != null && live.LapsRemaining > 0)
        {
            LapsRemaining = live.LapsRemaining;
            // A value of zero or less from the feed keeps the current input. Falloff and
            // FuelEffect below are taken as given, because zero is a meaningful value for them.
            ReferenceLap = live.ReferenceLapSeconds > 0 ? live.ReferenceLapSeconds : refLap;
            FuelPerLap = live.FuelPerLap > 0 ? live.FuelPerLap : burn;
            TankCapacity = live.TankCapacity > 0 ? live.TankCapacity : tank;
            PitLoss = live.PitLossSeconds > 0 ? live.PitLossSeconds : pitLoss;
            Falloff = live.FalloffPer10Laps;
            FuelEffect = live.FuelEffectPer10Kg;

            // A middle-of-the-race caution is the default what-if; an engineer wanting the
            // end-of-race case moves it there.
            CautionLap = Math.Max(1, Math.Round(live.LapsRemaining / 3.0));

            // These values have no public setters, so they are written to the fields directly and
            // do not trigger Run.
            fuelOnBoard = live.FuelOnBoard;
            refuelAllowed = live.RefuelAllowed;
            minStops = live.MinStops;
            maxStint = live.MaxStintLaps;

            Source = $"{live.LapsRemaining} laps left · " +
                     $"{(live.PitLossMeasured ? "pit loss measured on track" : "pit loss estimated")}" +
                     (live.FuelOnBoard > 0 ? $" · {live.FuelOnBoard:0.0}L on board" : "") +
                     (live.MinStops > 0 ? $" · minimum {live.MinStops} stop{(live.MinStops == 1 ? "" : "s")}" : "") +
                     (!live.RefuelAllowed ? " · no refuelling" : "") +
                     (live.MaxStintLaps > 0 ? $" · fuel-saves to {live.MaxStintLaps}-lap stints" : "");
        }
        else
            Source = live == null
                ? "No dashboard feed — using standard endurance defaults"
                : "No laps left in the session — using standard endurance defaults";

        pulling = false;
        Run();
    }

    private SimulationInput BuildInput() => new(
        LapsRemaining: (float)laps,
        TimeRemainingSeconds: 0f,
        ReferenceLapSeconds: (float)refLap,
        FuelPerLap: (float)burn,
        TankCapacity: (float)tank,
        PitDeltaSeconds: (float)pitLoss,
        FuelEffectPer10Kg: (float)fuelEff,
        TyreFalloffPer10Laps: (float)falloff,
        SafetyFuelLiters: 2f,
        DamagePenaltySeconds: engine.Inputs?.DamagePenaltySeconds ?? 0f,
        FuelOnBoard: fuelOnBoard,
        RefuelAllowed: refuelAllowed,
        MinStops: (int)minStops,
        0f,
        0f,
        0f,
        0f,
        2f,
        0,
        (int)maxStint,
        0f,
        0f,
        0f);

    private void Run()
    {
        // PullLive sets several properties in a row, and each setter calls Run. This early return
        // lets the simulation run once on the full set of inputs instead of on every partly
        // updated state.
        if (pulling) return;

        var input = BuildInput();
        var result = RaceSimulator.Simulate(input);

        // Candidates that cover no laps are dropped. If every candidate is dropped and no caution
        // option is added, the table empties and shows the race-over message.
        var ranked = result.Candidates
            .Where(c => c.Stints.Sum(s => s.Laps) > 0)
            .Select(c => (Label: c.Stops == 0 ? "No stop — finish on one tank" : $"{c.Stops} stop",
                          Candidate: c, Caution: false))
            .ToList();

        // Under a caution, options that take a stop on the caution lap are added to the menu,
        // costed with the reduced pit loss.
        if (caution)
        {
            // For example, a 25 s pit loss at 50 % costs 12.5 s under caution.
            var lossSeconds = (float)(pitLoss * cautionLoss / 100.0);
            for (var stops = 1; stops <= 3; stops++)
            {
                // A null result means that stop count cannot be built around the caution lap, and
                // it is skipped.
                var c = RaceSimulator.WithCautionStop(stops, (int)cautionLap, lossSeconds, input);
                if (c != null)
                    ranked.Add(($"{stops} stop · under caution lap {(int)cautionLap}", c, true));
            }
        }

        if (ranked.Count == 0)
        {
            Rows.Clear();
            Summary = "The race is already over, so there is nothing to plan.";
            return;
        }

        // Winner is decided by race time across the whole menu, caution options included.
        var winner = ranked.Min(r => r.Candidate.TotalTimeSeconds);
        // Rows are built in ascending race time, so built[0] is always the winner, with a delta of
        // 0.
        var built = new List<SimRow>();

        foreach (var (label, c, isCaution) in ranked.OrderBy(r => r.Candidate.TotalTimeSeconds))
            built.Add(Row(label, c, c.TotalTimeSeconds - winner, isCaution));

        // The full list is built before the table is cleared, so an error in Row leaves the
        // previous rows in place.
        Rows.Clear();
        foreach (var r in built) Rows.Add(r);

        // State the comparison in plain terms rather than leaving ranked rows to be compared by eye.
        var first = built[0];
        // This is the fastest non-caution option. A caution-specific summary is written only when
        // a caution option wins and a plain option exists to compare it with.
        var plain = built.FirstOrDefault(r => !r.IsCaution);
        Summary = !first.IsCaution || plain == null
            ? $"{first.Name} wins this simulation: {first.Total} race time. " +
              $"{(built.Count > 1 ? built[1].Delta : "No alternative found")} slower for the next best option."
            : $"Under caution on lap {(int)cautionLap}, {first.Name} beats " +
              $"{plain.Name} ({plain.Delta}) — the late-race pit loss is cheaper, " +
              "and there are fewer laps left to protect for it.";
    }

    private SimRow Row(string name, StrategyCandidate c, float delta, bool isCaution)
    {
        var segments = new List<SimSegment>();
        var lap = 1;
        for (var i = 0; i < c.Stints.Count; i++)
        {
            var s = c.Stints[i];
            // Lap ranges start at 1. For example, stints of 12 and 10 laps cover laps 1–12 and
            // 13–22.
            var last = lap + s.Laps - 1;
            // Each bar is scaled to its share of the laps left, with 2 px subtracted as a gap. For
            // example, 10 of 30 laps gives 560 × 10 / 30 − 2 ≈ 184.7 px. Math.Max keeps the width
            // finite when there are 0 laps left.
            segments.Add(new SimSegment(
                Label: $"{s.Laps} LAPS",
                Width: BarWidth * s.Laps / Math.Max(1, laps) - 2,
                Color: Palette[i % Palette.Length],
                Tip: $"Stint {i + 1} — lap {lap} to {last}" +
                     (s.FuelStart > 0 ? $" · {s.FuelStart:0.0}L" : "") +
                     (isCaution && i == 0 ? " · stop taken under caution" : "")));
            lap = last + 1;
        }

        var gaps = new List<int>();
        var cum = 0;
        // Pit laps are the running lap totals at the end of every stint except the last. For
        // example, stints of 12, 10 and 8 laps give pits at 12 and 22.
        foreach (var s in c.Stints.Take(c.Stints.Count - 1)) { cum += s.Laps; gaps.Add(cum); }

        // Any row within 0.05 s of the winner counts as best, so more than one row can be marked
        // best.
        return new SimRow(
            Name: name,
            Total: Clock(c.TotalTimeSeconds),
            Delta: delta < 0.05f ? "best case · wins outright" : $"+{delta:0.0}s on winner",
            DeltaColor: delta < 0.05f ? "#FF079669" : delta < 5 ? "#FFC33009" : "#FFB42318",
            Detail: gaps.Count == 0
                ? "No pit window needed — one tank covers the whole run."
                : (gaps.Count == 1 ? "Pit at lap " : "Pits at laps ") + string.Join(", ", gaps)
                  + ". Estimated — success depends on stint pace and traffic.",
            Segments: segments,
            IsBest: delta < 0.05f,
            IsCaution: isCaution);
    }

    /// <summary>Formats a duration the way the game's own timing reads it — h:mm:ss over an hour, mm:ss under.</summary>
    private static string Clock(float seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        // For example, 5400 s reads "1:30:00" and 754 s reads "12:34".
        return seconds >= 3600
            ? ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + t.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
            : t.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }
}
