using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// The race debrief: pick a recorded session and see how the race went. It shows the
/// finishing position, the pace, tyre falloff per stint, pit-stop loss, and a ledger of
/// every radio call marked against its lap. It also offers a what-if on the timing of
/// each stop.
/// </summary>
/// <remarks>
/// A very short session gets an explicit "too short" note instead of a noisy fit.
/// </remarks>
public sealed class DebriefViewModel : ObservableObject
{
    private readonly string _logsDir;
    private DebriefResult _result;
    private List<DebriefLap> _laps = new();

    public ObservableCollection<SessionGroup> Sessions => _sessions;
    public event Action? Redraw;
    private readonly ObservableCollection<SessionGroup> _sessions = new();
    private string _coachText = "";
    private string _coachStatus = "";
    private IReadOnlyList<ReplayCall> _callMarks = Array.Empty<ReplayCall>();
    private string _resultText = "";
    private string _paceText = "";
    private string _falloffText = "";
    private string _pitLossText = "";
    private string _notes = "";
    private string _emptyText = "";
    private IReadOnlyList<DebriefStintRow> _stints = Array.Empty<DebriefStintRow>();
    private IReadOnlyList<DebriefCallRow> _calls = Array.Empty<DebriefCallRow>();
    private string _callSummary = "";
    private IReadOnlyList<DebriefStopChoice> _stopChoices = Array.Empty<DebriefStopChoice>();
    private IReadOnlyList<WhatIfPoint> _whatIfCurve = Array.Empty<WhatIfPoint>();
    private string _whatIfText = "";
    private string _whatIfFlag = "";

    /// <remarks>
    /// <paramref name="coach"/> is consumed, not owned: the debrief requests a post-race
    /// summary on it and never disposes it.
    /// </remarks>
    public DebriefViewModel(string logsDir, EngineerWriter? coach = null)
    {
        _logsDir = logsDir;
        Coach = coach;
        // Lists the recordings and selects one at once, so the debrief is filled when the view
        // opens.
        RefreshSessions();
    }

    /// <summary>The shared coach, or null when disabled.</summary>
    public EngineerWriter? Coach { get => _coach; set { if (!ReferenceEquals(_coach, value)) { _coach = value; Raise(nameof(HasCoach)); } } }
    private EngineerWriter? _coach;

    /// <summary>The coaching button only shows when there is both a coach and a debrief
    /// to summarize.</summary>
    public bool HasCoach => Coach != null && HasDebrief;

    /// <summary>The coach's debrief summary text. Cleared whenever you debrief a
    /// different recording so the coach's note can never be read against the wrong race.</summary>
    public string CoachText
    {
        get => _coachText;
        private set { if (Set(ref _coachText, value)) Raise(nameof(HasCoachText)); }
    }
    public bool HasCoachText => _coachText.Length > 0;

    /// <summary>True while the coach is writing the debrief.</summary>
    public bool IsCoaching
    {
        get => _isCoaching;
        private set => Set(ref _isCoaching, value);
    }
    private bool _isCoaching;

    /// <summary>What the coach is doing, or why it said nothing when a request returned
    /// no text.</summary>
    public string CoachStatus
    {
        get => _coachStatus;
        private set { if (Set(ref _coachStatus, value)) Raise(nameof(HasCoachStatus)); }
    }
    public bool HasCoachStatus => _coachStatus.Length > 0;

    /// <summary>Free-text prompt the coach summarizes: the report's numbers first, then
    /// up to 15 calls and what came of them, then the best what-if.</summary>
    public static string BuildCoachPrompt(string result, string pace, string falloff,
        string pitLoss, string callSummary, IReadOnlyList<DebriefCallRow> calls, string whatIf)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"The driver has finished the session and is going through it with her coach. The debrief report reads:\n" +
            $"Finish: {result}. Pace: {pace}. Tyre falloff: {falloff}. Pit-stop loss: {pitLoss}.");
        sb.AppendLine(callSummary);
        // Only the first 15 calls go into the prompt, which keeps it bounded on long races.
        foreach (var c in calls.Take(15))
            sb.AppendLine($"Lap {c.Laps}: {c.Kind} — \"{c.Message}\" → {c.Outcome}{(c.Verdict.Length > 0 ? $" ({c.Verdict})" : "")}");
        if (whatIf.Length > 0)
            sb.AppendLine($"Best stop taken out of its range: {whatIf}");
        sb.Append("Write the coaching summary now, in first-person chat voice, from these numbers alone: " +
            "what went right, what to fix or watch, and one concrete thing to try next time. Do not invent anything that is not in the report.");
        return sb.ToString();
    }

    public void RequestCoachSummary()
    {
        // One request at a time. Without a debrief there is nothing to summarize, since the prompt
        // would be built from empty texts.
        if (Coach == null || IsCoaching || !HasDebrief) return;
        var prompt = BuildCoachPrompt(ResultText, PaceText, FalloffText, PitLossText, CallSummary, Calls, WhatIfText);
        // A local copy, so a Coach swap mid-request still reads LastStatus from the writer that
        // actually ran.
        var coach = Coach;
        // Captured before the task starts so Finish can tell whether the user has picked another
        // session while the coach was writing.
        var forSession = _selected;
        IsCoaching = true;
        CoachStatus = "The coach is writing this debrief...";
        Task.Run(() =>
        {
            string? summary = null;
            try
            {
                summary = coach.TrySummarize(prompt, TimeSpan.FromSeconds(30), false);
            }
            catch
            {
                // A failed request reads as no text.
            }
            // The result has to reach the bound properties on the UI thread. When there is no
            // application dispatcher, or this is already its thread, Finish runs inline.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => Finish(summary, coach, forSession)));
                return;
            }
            Finish(summary, coach, forSession);
        });
    }

    /// <summary>
    /// Accepts the coach's note only if it's still about the recording this task was
    /// started for — writing the AI text onto a newly picked session would put coaching
    /// about one race under the numbers of another.
    /// </summary>
    private void Finish(string? summary, EngineerWriter coach, SessionGroup? forSession)
    {
        // Cleared even for a stale result, so the button comes back after a session change.
        IsCoaching = false;
        // A summary for a session that is no longer selected is dropped without touching the
        // current texts.
        if (!ReferenceEquals(forSession, _selected)) return;
        if (summary == null)
            CoachStatus = coach.LastStatus.Length > 0 ? coach.LastStatus : "Couldn't write the debrief this time.";
        else
        {
            CoachText = summary;
            CoachStatus = "";
        }
    }

    /// <summary>The recorded session being debriefed; picking one analyses it.</summary>
    public SessionGroup? Selected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value))
                Analyse();
        }
    }
    private SessionGroup? _selected;

    /// <summary>Per-lap series for the pace chart, one point per lap.</summary>
    public IReadOnlyList<DebriefLap> Laps => _laps;

    /// <summary>Radio calls/alerts placed on the pace curve by lap — the ledger in one glance.</summary>
    public IReadOnlyList<ReplayCall> CallMarks => _callMarks;

    /// <summary>
    /// Empty until a session has been analysed.
    /// </summary>
    public IReadOnlyList<int> StopLaps
        => _result?.Stops.Select(s => s.Lap).ToList() ?? new List<int>();

    public string ResultText { get => _resultText; private set => Set(ref _resultText, value); }
    public string PaceText { get => _paceText; private set => Set(ref _paceText, value); }
    public string FalloffText { get => _falloffText; private set => Set(ref _falloffText, value); }
    public string PitLossText { get => _pitLossText; private set => Set(ref _pitLossText, value); }
    public string Notes { get => _notes; private set => Set(ref _notes, value); }
    public string EmptyText { get => _emptyText; private set { if (Set(ref _emptyText, value)) Raise(nameof(HasDebrief)); } }

    public bool HasDebrief => _emptyText.Length == 0;
    public IReadOnlyList<DebriefStintRow> Stints { get => _stints; private set => Set(ref _stints, value); }
    public IReadOnlyList<DebriefCallRow> Calls { get => _calls; private set => Set(ref _calls, value); }
    public string CallSummary { get => _callSummary; private set => Set(ref _callSummary, value); }

    public IReadOnlyList<DebriefStopChoice> StopChoices { get => _stopChoices; private set => Set(ref _stopChoices, value); }
    public DebriefStopChoice? SelectedStop { get => _selectedStop; set { if (Set(ref _selectedStop, value)) ComputeWhatIf(); } }
    private DebriefStopChoice? _selectedStop;
    public IReadOnlyList<WhatIfPoint> WhatIfCurve { get => _whatIfCurve; private set => Set(ref _whatIfCurve, value); }
    public string WhatIfText { get => _whatIfText; private set => Set(ref _whatIfText, value); }
    public string WhatIfFlag { get => _whatIfFlag; private set => Set(ref _whatIfFlag, value); }
    public bool HasStops => _stopChoices.Count > 0;

    /// <summary>Re-scan the folder after a fresh drive. Find a fresh session in one
    /// click, then debrief it in place.</summary>
    public void RefreshSessions()
    {
        Sessions.Clear();
        if (Directory.Exists(_logsDir))
        {
            // Sessions come from LapRecorder's lap logs; the calls log is read per session in
            // Analyse.
            foreach (var path in Directory.GetFiles(_logsDir, "laps-*.jsonl"))
            {
                // Sessions with fewer than 2 laps are never listed.
                foreach (var g in ReplayParser.GroupSessions(path).Where(x => x.LapCount >= 2))
                    Sessions.Add(g);
            }
            // The collection has no in-place sort, so it is rebuilt newest first.
            var sorted = Sessions.OrderByDescending(g => g.Started).ToList();
            Sessions.Clear();
            foreach (var g in sorted) Sessions.Add(g);
        }

        // The regrouped sessions are new objects, so the previous pick is found again by file and
        // start time rather than by reference.
        var match = Sessions.FirstOrDefault(g =>
            _selected != null && g.File == _selected.File && g.Started == _selected.Started);
        // Fallback order: the same session, then the newest race with at least 3 laps, then the
        // newest session of any kind.
        Selected = match ?? Sessions.FirstOrDefault(g =>
                      g.SessionType.Equals("race", StringComparison.OrdinalIgnoreCase) && g.LapCount >= 3)
                  ?? Sessions.FirstOrDefault();
        // With no sessions, Selected was assigned null. If it was already null the setter reports
        // no change and would not analyse, so the empty note is set here explicitly.
        if (Sessions.Count == 0) Analyse();
    }

    private void Analyse()
    {
        // Reset before the null check, so an empty selection keeps no laps, calls or analysis from
        // the last session.
        _laps = new List<DebriefLap>();
        _callMarks = Array.Empty<ReplayCall>();
        _result = null;
        // The last summary belongs to its race: once the session changes, the note is
        // about somebody else's numbers.
        CoachText = "";
        CoachStatus = "";
        if (_selected == null)
        {
            EmptyText = "Nothing to debrief yet. Race or run a session with the MINOTRA connected (the Jokers' cut is what it reads) and come back; the recording is already there.";
            Empty();
            return;
        }

        var laps = ReplayParser.ParseLaps(_selected);
        // When a lap was recorded more than once, the last record for it wins. The list is then in
        // lap order with one entry per lap.
        _laps = laps
            .Select(l => new DebriefLap(l.Lap, l.LapTimeMs / 1000.0, l.Position, l.GapAhead, l.GapBehind, l.Fuel,
                l.TyreLife.HasValue ? l.TyreLife.Value : null, l.Pit))
            .GroupBy(l => l.Lap)
            .Select(g => g.Last())
            .OrderBy(l => l.Lap)
            .ToList();

        var callsFile = Path.Combine(_logsDir, Minotra.Desktop.Services.CallLogWriter.FileNameFor(_selected.Started));
        // If the name from FileNameFor does not exist, the same name with ".jsonl" added is tried.
        if (!File.Exists(callsFile)) callsFile += ".jsonl";
        var calls = ReplayParser.ParseCalls(callsFile, _selected.Game, _selected.Started, _selected.Ended);
        // The call ledger is for THIS recording. A call is in range only if its lap is
        // inside what we just debriefed (plus the lap before it).
        var firstLap = _laps.FirstOrDefault()?.Lap ?? 0;
        // Calls are kept from the lap before the first debriefed lap up to the last one. With no
        // laps both bounds fall back to 0, so only laps -1 to 0 pass.
        _callMarks = calls.Where(c => c.Lap >= firstLap - 1 && c.Lap <= (_laps.LastOrDefault()?.Lap ?? 0)).ToList();
        // Counts every call dropped by that range, on either side.
        var ignored = calls.Count - _callMarks.Count;

        _result = RaceDebrief.Analyse(_laps, _callMarks.Select(c => new DebriefCall(c.Lap, c.Kind, c.Message)).ToList());
        // Fewer than 3 laps still fills every figure below, but the non-empty note makes
        // HasDebrief false.
        EmptyText = _laps.Count < 3
            ? "Too short to tell anything meaningful from — a few green laps before a stop, or more of the session, is what a trend wants."
            : "";
        // HasCoach depends on HasDebrief, and the EmptyText setter raises only HasDebrief.
        Raise(nameof(HasCoach));

        // Ends and results
        var first = _laps.FirstOrDefault(l => l.Position > 0);
        var last = _laps.LastOrDefault(l => l.Position > 0);
        ResultText = first != null && last != null
            ? (last.Position == first.Position ? $"P{last.Position}" : $"P{first.Position} → P{last.Position} ({(last.Position < first.Position ? "gained " : "fell ")}{Math.Abs(first.Position - last.Position)})")
            : "no position reported";
        // A CleanPace of 0 or below means no clean pace was found, and pace and falloff both show
        // "—".
        PaceText = _result.CleanPace > 0 ? Fmt(_result.CleanPace) : "—";
        FalloffText = _result.CleanPace > 0 ? (_result.FalloffPerLap > 0 ? $"+{_result.FalloffPerLap:0.00}s / lap" : "at pace") : "—";
        PitLossText = _result.PitLoss is { } pl ? $"{pl:0.0}s" : (_result.Stops.Count > 0 ? "not reported" : "no stop in this session");
        Notes = string.Join("; ", _result.Notes) + (ignored > 0 ? $". {ignored} call{(ignored == 1 ? "" : "s")} before this lap are ignored" : "");

        Stints = _result.Stints.Select(s => new DebriefStintRow(
            $"Stint {s.Index}", $"{s.FirstLap}→{s.LastLap}",
            s.AverageSeconds > 0 ? Fmt(s.AverageSeconds) : "—",
            s.BestSeconds > 0 ? Fmt(s.BestSeconds) : "—",
            $"{s.CleanLaps}")).ToList();

        // Calls of kind "regime" or "ownpace" are listed only once their outcome is known. Every
        // other call is listed whatever its outcome.
        Calls = _result.Calls.Where(c => c.Outcome != CallOutcome.Unknown
                                     || c.Kind is not ("regime" or "ownpace")).Select(c => new DebriefCallRow(
            c.FromLap == c.ToLap ? $"{c.FromLap}" : $"{c.FromLap}→{c.ToLap}",
            c.Kind.Replace('_', ' '), c.Message,
            Glyph(c.Outcome), Label(c.Outcome),
            c.Verdict,
            _callMarks.FirstOrDefault(x => x.Lap == c.FromLap && x.Kind == c.Kind)?.Confidence ?? ""))
            .ToList();

        var good = _result.Calls.Count(c => c.Outcome == CallOutcome.Improved);
        // The counts use every analysed call, including the rows hidden above.
        var bad = _result.Calls.Count(c => c.Outcome is CallOutcome.Slower or CallOutcome.Worse);
        CallSummary = good + bad > 0
            ? $"{good} call{(good == 1 ? "" : "s")} tested and paid off, {bad} gave up time"
            : "No call had a resolvable outcome — too few laps after it, or they were issued during a pit/caution.";
        // A NaN loss means the stop's loss is unknown, and the label leaves the figure out.
        StopChoices = _result.Stops.Select((s, i) => new DebriefStopChoice(i, s.Lap,
            $"#{i + 1} — lap {s.Lap}" + (double.IsNaN(s.LossSeconds) ? "" : $" ({s.LossSeconds:0.0} s)")))
            .ToList();
        Raise(nameof(HasStops));

        // Clearing the backing field first makes assigning the first choice always count as a
        // change. Without it, a record equal to the previous session's first stop would leave the
        // old what-if curve in place.
        _selectedStop = null;
        SelectedStop = StopChoices.FirstOrDefault();
        // With no stops SelectedStop stays null and its setter sees no change, so the "no pit
        // stops" text is computed here.
        if (StopChoices.Count == 0) ComputeWhatIf();
        Raise(nameof(StopLaps));
    }

    private void ComputeWhatIf()
    {
        if (_result == null || _selectedStop == null)
        {
            WhatIfCurve = Array.Empty<WhatIfPoint>();
            WhatIfText = _result == null ? "" : "No pit stops in this recording.";
            WhatIfFlag = "";
            Redraw?.Invoke();
            return;
        }
        var stopLaps = _result.Stops.Select(s => s.Lap).ToList();
        WhatIfCurve = RaceDebrief.WhatIfCurve(_laps, stopLaps, _selectedStop.Index, _result.FalloffPerLap);
        // Laps where the car would run out of fuel are never offered. On equal gains the lap
        // nearest the real stop wins.
        var best = WhatIfCurve.Where(p => !p.OutOfFuel).OrderBy(p => p.DeltaSeconds).ThenBy(p => Math.Abs(p.Lap - _selectedStop.Lap)).FirstOrDefault();
        // A gain smaller than 0.05 s is treated as no better than the stop actually taken.
        if (best == null || best.Lap == _selectedStop.Lap || best.DeltaSeconds > -0.05)
        {
            WhatIfText = $"Lap {_selectedStop.Lap} is already the call this data points at (within 0.05 s).";
            WhatIfFlag = "";
        }
        else
        {
            WhatIfText = $"Lap {best.Lap} vs lap {_selectedStop.Lap} is worth {RaceDebrief.Signed(best.DeltaSeconds)} s over the window.";

            var projection = _laps.LastOrDefault();
            // Compares the best gain with the final lap's gaps. For example, at P4, 1.2 s behind,
            // a gain of 1.8 s reads "1.2 s behind P3 — into range".
            WhatIfFlag = projection == null ? "" :
                         projection.GapAhead > 0 && -best.DeltaSeconds > projection.GapAhead && projection.Position > 1
                         ? $"{projection.GapAhead:0.0} s behind P{projection.Position - 1} — into range" +
                           (projection.GapBehind > 0 && -best.DeltaSeconds > projection.GapBehind
                               ? $", {projection.GapBehind:0.0} s back to P{projection.Position}"
                               : "")
                         : projection.GapAhead > 0
                         ? $"{projection.GapAhead:0.0} s behind" +
                           (projection.GapBehind > 0 && -best.DeltaSeconds > projection.GapBehind
                               ? $", {projection.GapBehind:0.0} s back to P{projection.Position}"
                               : "")
                         : "";
        }
        Redraw?.Invoke();
    }

    /// <summary>
    /// Clears every figure so a null selection shows nothing from the previous session.
    /// </summary>
    private void Empty()
    {
        ResultText = PaceText = FalloffText = PitLossText = Notes = CallSummary = WhatIfText = WhatIfFlag = "";
        Stints = Array.Empty<DebriefStintRow>();
        Calls = Array.Empty<DebriefCallRow>();
        StopChoices = Array.Empty<DebriefStopChoice>();
        WhatIfCurve = Array.Empty<WhatIfPoint>();
        Raise(nameof(HasStops));
        Redraw?.Invoke();
    }

    /// <summary>
    /// Any outcome other than Improved, Slower or Worse, Unknown included, reads as no lasting
    /// change.
    /// </summary>
    private static string Label(CallOutcome o) => o switch
    {
        CallOutcome.Improved => "tested: it paid off",
        CallOutcome.Slower or CallOutcome.Worse => "gave up time",
        _ => "no lasting change" };
    private static string Glyph(CallOutcome o) => o switch { CallOutcome.Improved => "✔", CallOutcome.Slower or CallOutcome.Worse => "✖", _ => "" };
    private static string Fmt(double seconds)
    {
        // Minutes and seconds with two decimals. For example, 83.456 s gives "1:23.46".
        return $"{(int)(seconds / 60)}:{seconds % 60:00.00}";
    }
}

/// <summary>One row in the stint table.</summary>
public sealed record DebriefStintRow(string StintLabel, string Laps, string Average, string Best, string Clean);

/// <summary>One row in the call ledger.</summary>
public sealed record DebriefCallRow(string Laps, string Kind, string Message, string GlyphText, string Outcome, string Verdict, string Confidence);

public sealed record DebriefStopChoice(int Index, int Lap, string Label)
{
    /// <summary>
    /// Selectors that display the item's text show the label, not the record's default text.
    /// </summary>
    public override string ToString() => Label;
}
