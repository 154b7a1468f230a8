/*
 * Turns a BrainCall into one line of plain wording. Message picks a base sentence from the call's
 * Reason, filling in laps, seconds, rival names and fuel or pace figures from the call's facts. It
 * then appends clauses for compounds, repairs, spent tyre sets and overrides. The small helpers
 * format optional values so that most missing numbers drop their clause instead of printing a
 * blank. Advisory reuses Message for most reasons under a "Heads up:" prefix, OwnsWording and
 * OwnsEventuality test a call against listed reason and fact cases, and Replan words a change of
 * stop count on its own.
 */
namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Plain wording for a call: one sentence, the why behind it, with the timing
/// when there is one.
/// </summary>
public static class BrainCallText
{
    /// <summary>
    /// Builds the sentence in two stages: a reason-specific base text, then a fixed order of extra
    /// clauses that depend on the call's Kind and facts rather than its Reason.
    /// </summary>
    public static string Message(BrainCall c)
    {
        var f = c.FactsOrNone;
        // The limiter is placed raw into several sentences and is also compared with
        // Connect.LimiterPace to choose between pace wording and fuel wording.
        var lim = f.Limiter;
        // Any reason not listed falls to the last arm, which gives "Pit in lap t" when a target
        // lap exists and "Wait on this set" otherwise. Some arms test thresholds. ReasonShort with
        // LapsOfFuel 3 gives "Only 3 laps of ... left", while 0 or null gives the generic
        // sentence. ReasonNotEnough with GainSeconds 6.2 gives "Strategy is worth 6s here", while
        // 4.9 gives "We cannot win on strategy". The Window arm tries open plus close (adding
        // clean air when known), then open only, then close only.
        string what = c.Reason switch
        {
            Connect.ReasonMust => f.Compound == Connect.CompoundWet
                ? "Rules force a stop, wet tyres on"
                : "Rules force a stop",
            Connect.ReasonCrossover => f.Compound switch
            {
                Connect.CompoundWet => "Switch to wets",
                Connect.CompoundInter => "Switch to intermediates",
                _ => "Switch to slicks",
            },
            Connect.ReasonDrying => "Switch to slicks",
            Connect.ReasonShort => f.LapsOfFuel is { } r and > 0
                ? r == 1
                    ? $"Only one lap of {lim} left, it will not see the flag"
                    : $"Only {r} laps of {lim} left, it will not see the flag"
                : $"The {lim} will not see the flag",
            Connect.ReasonRunsOut => c.TargetLap is { } t
                ? $"Box in lap {t}, the {lim} runs out before the flag"
                : $"The {lim} runs out before the flag",
            Connect.ReasonDamage => "Box for damage",
            Connect.ReasonLoses => "A stop now loses time",
            Connect.ReasonDeadline => $"The stop has to be made by lap {c.TargetLap}",
            Connect.ReasonSets => f.GainSeconds is { } g
                ? $"A {String(f.Detail)} stop now is worth {g:0}s"
                : "The stop is not timed",
            Connect.ReasonRisk => f.Detail switch
            {
                Connect.DetWarnings => "Cut warnings are piling up",
                Connect.DetLimits => "Track limits are at risk",
                Connect.DetKeep => "Keep it clean",
                _ => "The call carries risk",
            },
            Connect.ReasonWatch => "Watch the gap, it is not a call to act on",
            Connect.Clear => $"Box into clear track in lap {c.TargetLap}",
            Connect.ReasonSave => f.SavePerLap is { } h
                ? lim == Connect.LimiterPace
                    ? $"The pace margin is {h:0.00} a lap"
                    : $"Save {h:0.0} of fuel a lap to reach the flag"
                : (lim == Connect.LimiterPace ? "We save the pace" : "We save the fuel") + " and reach the flag",
            Connect.ReasonRuns => f.LapsToGo is { } k
                ? k == 1 ? "To the flag" : $"Plenty to the flag, {k} laps"
                : "Plenty left",
            Connect.ReasonWins or Connect.ReasonRain => Wins(c, f),
            Connect.ReasonCaution => "Cheap stop under caution",
            Connect.ReasonConfirm => c.Kind switch
            {
                BrainCallKind.BoxThisLap => "Box this lap",
                BrainCallKind.BoxNextLap => $"Box next lap, lap {c.TargetLap}",
                _ => $"Box in lap {c.TargetLap}",
            },
            Connect.ReasonUndercut => $"Box in {Pos(c.TargetLap)} to get ahead of {Person(f.RivalName, "the car ahead")} on fresh tyres{Num(f.GainSeconds)}",
            Connect.Window => f.WindowOpenLap is { } open && f.WindowCloseLap is { } close
                ? f.CleanAirLap is { } clean
                    ? $"The window is open, laps {open} to {close} in clean air from lap {clean}"
                    : $"The window is open, laps {open} to {close}"
                : f.WindowOpenLap is { } o ? $"The window is open from lap {o}"
                : f.WindowCloseLap is { } cl ? $"The window is open until lap {cl}"
                : "The window is open",
            Connect.ReasonCover => $"Box in {Pos(c.TargetLap)} to cover {Person(f.RivalName, "the car behind")}, we come out in front"
                + (f.GainSeconds is { } i ? $" by {i:0.0}s" : ""),
            Connect.ReasonOvercut => $"Stay out while {Person(f.RivalName, "the car ahead")} boxes, we go in {Pos(c.TargetLap)}"
                + (f.GainSeconds is { } j ? $", {j:0.0}s to gain" : ""),
            Connect.ReasonWindowCloses => c.TargetLap is { } lap && f.WindowCloseLap is { } shut
                ? $"Box from lap {lap} to {shut}"
                : c.TargetLap is { } onlyLap ? $"Box from lap {onlyLap}"
                : f.WindowCloseLap is { } onlyShut ? $"Box by lap {onlyShut}"
                : "Box before the window closes",
            Connect.ReasonSaves => Saves(f, lim),
            Connect.ReasonClearTrack => f.ClearTrackLaps is { } laps
                ? $"Clear track after {laps} laps on the window"
                : "Clear track on the window",
            Connect.ReasonNoChange => "No change to the plan",
            Connect.ReasonTalk => Word(f.Detail) is { } detail ? "Box, " + detail : "Box on the plan",
            Connect.ReasonFork => Word(f.Detail) is { } why ? "Stay out, " + why : "Stay out on the plan",
            Connect.ReasonRow => "The order holds, the field is bunched",
            Connect.ReasonMonaco => "Track position is worth more than tyres here",
            Connect.ReasonNotEnough => f.GainSeconds is { } n and >= 5f
                ? $"Strategy is worth {n:0}s here, enough to act on"
                : "We cannot win on strategy",
            Connect.ReasonLast => f.SavePerLap is { } save
                ? f.Repair is true
                    ? $"Save {save:0.0} a lap and repair at the stop"
                    : $"Save {save:0.0} a lap to make the flag without another stop"
                : f.Repair is true ? "Repair at the stop" : "Save to make the flag",
            Connect.ReasonMew => "We reach the flag",
            Connect.ReasonFull => "Full tank to the flag",
            Connect.ReasonDelay => "Delay the stop",
            Connect.ReasonProtect => "Protect the tyres",
            Connect.ReasonWait => "Wait for the window",
            Connect.ReasonFire => "Box, the tyres are gone",
            Connect.ReasonTransfer => "Transfer first",
            Connect.ReasonRelief => "The pressure is off",
            Connect.ReasonRaced => "Race the cars around us",
            Connect.ReasonFinish => "To the flag, " + Run(f),
            Connect.ReasonStay => "We can hold the lap" + Minutes(f.MinutesLeft),
            Connect.ReasonFloor => "Every lap from here punishes the cars",
            Connect.ReasonStretch => "Stretch this set" + Num(f.RunsLeft),
            Connect.ReasonRun => "Run to the flag" + Num(f.RunsLeft) + Minutes(f.MinutesLeft),
            Connect.ReasonPenalty => f.PenaltySeconds is { } p and > 0f
                ? $"Serve the {p:0}s penalty with the stop, it costs nothing extra"
                : "Serve the penalty with the stop",
            Connect.ReasonOverlap => f.PenaltySeconds is { } pen
                ? f.GainSeconds is { } gain
                    ? $"{pen:0}s penalty to serve, and the stop still gains {gain:0.0}s"
                    : $"{pen:0}s penalty to serve with the stop"
                : "A penalty to serve with the stop",
            Connect.ReasonGo => f.WarningsLeft switch
            {
                null => "Watch the track limits",
                0 => "The cut warnings are used up",
                1 => "One cut warning left",
                _ => $"{f.WarningsLeft} cut warnings on board",
            },
            Connect.ReasonLimits => f.WarningsLeft switch
            {
                null => "Keep it within track limits",
                0 or 1 => "Track limits are close, keep it clean",
                _ => $"{f.WarningsLeft} warnings in hand on track limits",
            },
            Connect.ReasonBet => "The safe call is to stay out",
            Connect.ReasonEnough => f.MinutesLeft is { } m
                ? $"Done within the window, {m:0} min to spare"
                : "Done within the window",
            Connect.ReasonQuit => f.MinutesLeft is { } q
                ? $"The clock ends it in {q:0} min, stay out"
                : "The clock ends it, stay out",
            Connect.ReasonLimiter => $"The {lim} decides the race",
            _ => c.TargetLap is { } t ? $"Pit in lap {t}" : "Wait on this set",
        };
        // Clauses are added in this order: compounds, then suspension repair, then no set left,
        // with the override note always last.
        var s = what;
        // Only a MandatoryStop call whose facts explicitly set ChangeTyres to true gets the
        // compound reminder. A null ChangeTyres does not match.
        if (c.Kind == BrainCallKind.MandatoryStop && f.ChangeTyres is true) s += ", two different compounds";
        // The repair clause is only added for stop-type kinds, as decided by Gap, so a stay-out
        // call with Repair set is not told to repair.
        if (f.Repair is true && Gap(c)) s += ", repair suspension";
        // All three must hold. A null TyreSetsLeft or a null ChangeTyres does not match these
        // patterns, so the clause is skipped.
        if (f.TyreSetsLeft is 0 && f.ChangeTyres is false && Gap(c)) s += ", no set left to run out";
        return !c.IsOverride ? s : s + ", hit the override";
    }
    /// <summary>
    /// With lap 24 this gives "lap 24". With no target lap it gives "the next laps", which still
    /// reads correctly after "Box in".
    /// </summary>
    static string Pos(int? lap) => lap is { } n ? $"lap {n}" : "the next laps";
    /// <summary>
    /// A blank or whitespace-only rival name falls back to the supplied phrase, such as "the car
    /// ahead".
    /// </summary>
    static string Person(string name, string b)
        => !string.IsNullOrWhiteSpace(name) ? name.Trim() : b;
    /// <summary>
    /// Returns null for blank input so that the caller's `is { }` test fails and the "on the plan"
    /// wording is used instead.
    /// </summary>
    static string Word(string b) => !string.IsNullOrWhiteSpace(b) ? b.Trim() : null;
    /// <summary>
    /// RunsLeft 1 gives "one run left", null gives "runs not counted", and any other value,
    /// including 0, is printed as a count, such as "3 runs left".
    /// </summary>
    static string Run(BrainFacts b) => b.RunsLeft switch
    {
        1 => "one run left" + Minutes(b.MinutesLeft),
        null => "runs not counted" + Minutes(b.MinutesLeft),
        var x => $"{x} runs left" + Minutes(b.MinutesLeft),
    };
    /// <summary>
    /// Counts of runs: 1 gives ", one more run", 4 gives ", 4 more runs", and null, zero or a
    /// negative value adds nothing.
    /// </summary>
    static string Num(int? num) => num switch
    {
        1 => ", one more run",
        > 1 => $", {num} more runs",
        _ => "",
    };
    /// <summary>
    /// Values under half a minute, NaN or infinity add nothing. 12.4 gives ", 12 min left" and 12.6
    /// rounds to ", 13 min left".
    /// </summary>
    static string Minutes(float? minutes) => minutes is { } m && float.IsFinite(m) && m >= 0.5f
        ? $", {m:0} min left"
        : "";
    /// <summary>
    /// The float overload prints seconds to one decimal, so 2.36 gives ", 2.4s to gain". A null
    /// value adds nothing.
    /// </summary>
    static string Num(float? gain) => gain is { } g
        ? $", {g:0.0}s to gain"
        : "";
    /// <summary>
    /// Shared by ReasonWins and ReasonRain. A blank Detail is replaced with "The delta to there".
    /// </summary>
    static string Wins(BrainCall b, BrainFacts c)
    {
        string detail = string.IsNullOrWhiteSpace(c.Detail) ? "The delta to there" : c.Detail;
        // A BoxNextLap kind is checked first, so a rain call of that kind still reads "Box next
        // lap, ..." and not the rain wording.
        return b.Kind != BrainCallKind.BoxNextLap
            ? b.Reason == Connect.ReasonRain ? "Rain is forecast, so " + detail + " is worth that"
            : "Box now, " + detail + " is worth that"
            : "Box next lap, " + detail + " is worth that";
    }
    /// <summary>
    /// Pace figures are printed to two decimals and fuel figures to one. With fuel, SavePerLap 0.34
    /// and target 0.5, the result is "It is 0.3 of fuel a lap, against a target of 0.5 l a lap".
    /// </summary>
    static string Saves(BrainFacts b, string limiter)
    {
        float gap;
        if (b.SavePerLap is { } s)
        {
            gap = s;
        }
        else
        {
            // Without a SavePerLap value there is no number to report, so the target is ignored as
            // well.
            return "What the call saves is not reported";
        }
        string limit = limiter == Connect.LimiterPace ? "pace margin" : "fuel";
        string num = limiter == Connect.LimiterPace ? $"{gap:0.00}" : $"{gap:0.0}";
        // The target clause is optional. Only the fuel target carries the "l" unit.
        string target = b.SaveTargetPerLap is { } n
            ? ", against a target of " + (limiter == Connect.LimiterPace ? $"{n:0.00}" : $"{n:0.0} l") + " a lap"
            : "";
        return $"It is {num} of {limit} a lap{target}";
    }
    /// <summary>
    /// True for the kinds listed below that involve a stop. All other kinds return false.
    /// </summary>
    static bool Gap(BrainCall b)
    {
        BrainCallKind k = b.Kind;
        switch (k)
        {
            case BrainCallKind.BoxNow:
            case BrainCallKind.BoxThisLap:
            case BrainCallKind.BoxNextLap:
            case BrainCallKind.BoxSoon:
            case BrainCallKind.BoxWindowOpen:
            case BrainCallKind.Undercut:
            case BrainCallKind.Cover:
            case BrainCallKind.CautionStop:
            case BrainCallKind.MandatoryStop:
                // A box-type call whose reason is Connect.Clear still returns false, so it gets no
                // repair or no-set clause.
                return b.Reason != Connect.Clear;
            default:
                return false;
        }
    }
    /// <summary>
    /// Maps the three known detail words to lower case. Any other value, including null, becomes
    /// "right". For example, "Slipping" with a gain of 4 gives "A slipping stop now is worth 4s".
    /// </summary>
    static string String(string kind)
    => kind switch
    {
        "Compromised" => "compromised",
        "Slipping" => "slipping",
        "Correct" => "correct",
        _ => "right"
    };
    /// <summary>
    /// True when the call matches any of the direct fact cases, one of the listed reasons, a
    /// ReasonSets call with a known gain, or an OwnsEventuality reason.
    /// </summary>
    public static bool OwnsWording(BrainCall c)
    {
        // The tyre-set test here checks only TyreSetsLeft == 0 together with Gap. It does not look
        // at ChangeTyres as Message does.
        bool direct = c.IsOverride || c.FactsOrNone.CleanAirLap is not null || c.FactsOrNone.Repair is true
            || (c.FactsOrNone.TyreSetsLeft == 0 && Gap(c))
            || c.Reason is Connect.ReasonWins or Connect.ReasonRain or Connect.ReasonCrossover
            || (c.Reason == Connect.ReasonMust && c.FactsOrNone.Compound == Connect.CompoundWet);
        var r = c.Reason;
        var by_name = r == Connect.ReasonConfirm || r == Connect.ReasonRisk
                      || r == Connect.ReasonWatch || r == Connect.Clear
                      || r == Connect.ReasonSave || r == Connect.ReasonRuns;
        // A ReasonSets call counts only when GainSeconds is present. That is the same case in
        // which Message prints a worth figure rather than "The stop is not timed".
        return direct || by_name || (r == Connect.ReasonSets && c.FactsOrNone.GainSeconds is not null) || OwnsEventuality(r);
    }
    /// <summary>
    /// A plain membership test on the reason string. Any reason outside this list returns false.
    /// </summary>
    public static bool OwnsEventuality(string reason) => reason is Connect.ReasonMew or Connect.ReasonWait or Connect.ReasonFloor
                 or Connect.ReasonPenalty or Connect.ReasonTalk or Connect.ReasonRow or Connect.ReasonFull
                 or Connect.ReasonFire or Connect.ReasonFork or Connect.ReasonBet or Connect.ReasonMonaco
                 or Connect.ReasonProtect or Connect.ReasonRaced or Connect.ReasonNotEnough or Connect.ReasonDelay
                 or Connect.ReasonFinish or Connect.ReasonStretch or Connect.ReasonQuit or Connect.ReasonLast
                 or Connect.ReasonRun or Connect.ReasonOverlap or Connect.ReasonGo or Connect.ReasonTransfer
                 or Connect.ReasonRelief or Connect.ReasonStay or Connect.ReasonLimits or Connect.ReasonEnough
                 or Connect.ReasonLimiter;
    /// <summary>
    /// Advisory text is lowercased and ends with a full stop. It never carries the "Heads up"
    /// wording more than once, because the fallback calls Message, not Advisory.
    /// </summary>
    public static string Advisory(BrainCall c)
    {
        var f = c.FactsOrNone;
        // The dedicated arms format nullable values directly, so a null lap or gain prints as an
        // empty gap. The fallback rebuilds the call with IsAdvisory cleared, runs Message on it,
        // and lowercases the whole result, rival names included.
        string line = c.Reason switch
        {
            Connect.ReasonUndercut => $"An undercut on {Person(f.RivalName, "the car ahead")} in lap {c.TargetLap} gains {f.GainSeconds:0.0}s",
            Connect.ReasonSaves => f.Limiter == Connect.LimiterPace
                ? $"It is {f.SavePerLap:0.00} of pace margin a lap"
                : $"It is {f.SavePerLap:0.0} of fuel a lap",
            Connect.Window => $"The window is open until lap {f.WindowCloseLap}",
            Connect.ReasonCover => $"{Person(f.RivalName, "the car behind")} may box in lap {c.TargetLap}, be ready to cover",
            Connect.ReasonOvercut => $"{Person(f.RivalName, "the car ahead")} is in and we are not, lap {c.TargetLap}",
            Connect.ReasonWindowCloses => $"The window closes at lap {f.WindowCloseLap}",
            _ => Message(c with { IsAdvisory = false }).ToLowerInvariant(),
        };
        return "Heads up: " + line + ".";
    }
    /// <summary>
    /// Words a change in the number of stops. The applied flag only switches between the two
    /// sentence forms.
    /// </summary>
    public static string Replan(int toStops, float gainSeconds, bool applied, float? winShare = null)
    {
        // winShare is printed to two decimals. For example, 0.42 gives ", and it holds 0.42 of the
        // race out". A null value leaves the share clause out.
        string share = winShare is { } w ? $", and it holds {w:0.00} of the race out" : "";
        // With applied false, 2 stops and a gain of 7.6, the seconds round to 8: "...would be for
        // 2 stops, at 8s, not applied".
        if (!applied) return $"This change does not wait: the change call would be for {toStops} stops, at {gainSeconds:0}s{share}, not applied";
        return $"This change rebooks the end, it is for {toStops} stops at {gainSeconds:0}s{share}";
    }
}
