/*
 * Turns race facts into the single sentence the radio speaks. Each public method takes plain
 * values or a small record and builds one line out of MinotraCalls phrase constants. Where a call
 * has alternates, it picks one through Choose, which advances the one static _roll counter shared
 * by every method. Small helpers (NumberWords, SecondsWords, Tenths, SpokenGap, SpokenLapTime,
 * LitresWords) turn numbers into words. The larger builders reuse them: PitTalk, LapReport,
 * RaceStory, SessionBriefing and Radio. Multi-sentence talks gather their pieces in a list and
 * join them with a space. Because the counter is shared, which alternate a call gets depends on
 * how many Choose calls ran before it in any method.
 */
using System.Text.RegularExpressions;
using Minotra.Domain.Strategy;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>
/// Pure line-selection for everything the radio says. No audio, no clock, no
/// UI — just facts in, one line out — so the radio is fully testable without a
/// single driven lap.
/// </summary>
/// <remarks>
/// Most calls offer two or more alternates; one shared counter goes round them
/// so the same call does not sound the same every time.
/// </remarks>
public static class VoiceLines
{
    /// <summary>Shared rotation counter for <see cref="Choose"/>.</summary>
    static int _roll;

    /// <summary>Short pit stops: below this the in-lap talk closes with the
    /// pit target line already in part one.</summary>
    public const float ShortStopSeconds = 15f;

    /// <summary>The kind of the lap read: its lines share their shape lap after lap, so no repeat guard applies.</summary>
    public const string LapReadKind = "lap_report";

    /// <summary>The kinds of the event calls the live engine announces with these lines.</summary>
    public static class EventKeys
    {
        public const string RepairOffer = "repair_offer";
        public const string StintStopComplete = "stint_stop_complete";
    }

    /// <summary>Damage below this is not worth naming a part for.</summary>
    const float DamageWorthNaming = 0.03f;

    /// <summary>The next of the alternates for one call.</summary>
    static string Choose(params string[] options)
    {
        // Returns options[counter mod length] and then bumps the shared counter. Two-option calls
        // therefore alternate only when no other Choose call runs in between. The mask clears the
        // sign bit: once _roll wraps from int.MaxValue to int.MinValue, the masked value is 0, so
        // the index is never negative. Example: _roll 7 with three options gives index 1 and
        // leaves _roll at 8. Callers must pass at least one option, since a zero length divides by
        // zero. Every alternate is formatted by the caller before this runs, whichever one is
        // returned.
        return options[(_roll++ & int.MaxValue) % options.Length];
    }

    /// <summary>
    /// Only these are spoken aloud in a race.
    /// </summary>
    public static bool IsRaceOnly(string kind) =>
        kind == RadioKinds.Penalty
            || kind == RadioKinds.Flag
            || kind == RadioKinds.Unsafe
            || kind == RadioKinds.Steward
            || kind == RadioKinds.Accident
            || kind == RadioKinds.Overtake
            || kind == RadioKinds.Traffic
            || kind == RadioKinds.Defend
            || kind == RadioKinds.Attack
            || kind == RadioKinds.Rejoin
            || kind == RadioKinds.GapAhead
            || kind == RadioKinds.GapBehind
            || kind == RadioKinds.GapLeader
            || kind == RadioKinds.Pits;

    /// <summary>One line per alternation, with the laps of fuel left when
    /// there is at least one.</summary>
    public static string LapNotCounted(float? fuelLaps)
    {
        // Choose runs before the fuel check, so the counter advances once whether or not the fuel
        // tail is added.
        var voice = Choose(MinotraCalls.LapNotCounted1, MinotraCalls.LapNotCounted2);
        // The pattern is false for null and for any value under one lap; both give the bare line.
        // Otherwise the laps are floored, so 2.9 is spoken as 2.
        return fuelLaps is >= 1
            ? $"{voice}{MinotraCalls.LapNotCountedFuel}{(int)Math.Floor(fuelLaps.Value)}{MinotraCalls.LapsLeftTail}"
            : voice;
    }

    /// <summary>
    /// The impact flag overrides severity. Worst and Heavy name the area and the lap cost. Any
    /// other severity value, not only a light one, takes the light wording, which has no cost.
    /// </summary>
    public static string ContactCall(
        string severity,
        string area,
        float lapCostSeconds,
        bool impact)
    {
        // Both this and costPart are computed before the impact check, though the impact lines use
        // neither.
        var where = SpokenArea(area);
        // A cost under a tenth of a second is dropped. From 0.1 up it goes through SecondsWords,
        // so 0.44 is rounded to 0.4 and spoken as whole zero and tenth four.
        var costPart = lapCostSeconds >= 0.1f
            ? MinotraCalls.CostingYou + SecondsWords(lapCostSeconds) + MinotraCalls.PerLapTail
            : MinotraCalls.Empty;
        // Returning here skips the switch, so only the impact alternates advance the counter for
        // this call.
        if (impact) return Choose(MinotraCalls.ImpactCall1, MinotraCalls.ImpactCall2);

        string line;
        switch (severity)
        {
            // Worst and Heavy share one shape: opening, area, join, optional cost, tail. Any
            // SplitMarker in the built line becomes a space, and the ends are trimmed so an empty
            // cost leaves no blank at the start or end.
            case CarMotionChecks.Worst:
                line = Choose($"{MinotraCalls.ContactWorst1}{where}{MinotraCalls.ContactJoin}{costPart}{MinotraCalls.ContactWorst1Tail}", $"{MinotraCalls.ContactWorst2}{where}{MinotraCalls.ContactJoin}{costPart}{MinotraCalls.ContactWorst2Tail}")
                    .Replace(MinotraCalls.SplitMarker, MinotraCalls.Space).Trim();
                break;
            // Same shape as Worst with its own openings and tails, and the same SplitMarker
            // replacement and trim.
            case CarMotionChecks.Heavy:
                line = Choose($"{MinotraCalls.ContactHeavy1}{where}{MinotraCalls.ContactJoin}{costPart}{MinotraCalls.ContactHeavy1Tail}", $"{MinotraCalls.ContactHeavy2}{where}{MinotraCalls.ContactJoin}{costPart}{MinotraCalls.ContactHeavy2Tail}")
                    .Replace(MinotraCalls.SplitMarker, MinotraCalls.Space).Trim();
                break;
            default:
                // The default branch leaves out the cost and does no SplitMarker replacement, only
                // a trim of the ends.
                line = Choose(MinotraCalls.ContactLight1 + where + MinotraCalls.ContactLight1Tail, MinotraCalls.ContactLight2 + where + MinotraCalls.ContactLight2Tail)
                    .Trim();
                break;
        }

        return line;
    }

    /// <summary>
    /// Four alternates each for the limiter on and off. Only the branch taken calls Choose, so the
    /// counter advances once.
    /// </summary>
    public static string PitEntryCall(bool limiterOn)
    {
        return limiterOn
            ? Choose(MinotraCalls.PitEntryLimiter1, MinotraCalls.PitEntryLimiter2, MinotraCalls.PitEntryLimiter3, MinotraCalls.PitEntryLimiter4)
            : Choose(MinotraCalls.PitEntryNoLimiter1, MinotraCalls.PitEntryNoLimiter2, MinotraCalls.PitEntryNoLimiter3, MinotraCalls.PitEntryNoLimiter4);
    }

    /// <summary>Position only: the driver has gaps on their own dashboard.</summary>
    public static string FormationCall(int position) => Choose(
        position > 0 ? $"{MinotraCalls.FormationPosition}{position}{MinotraCalls.FormationPositionTail}" : MinotraCalls.FormationNoPosition,
        MinotraCalls.Formation2,
        MinotraCalls.Formation3);

    /// <summary>
    /// Each of these draws one of three fixed lines through the shared counter.
    /// </summary>
    public static string LightsCall() => Choose(MinotraCalls.Lights1, MinotraCalls.Lights2, MinotraCalls.Lights3);
    public static string GreenCall() => Choose(MinotraCalls.Green1, MinotraCalls.Green2, MinotraCalls.Green3);

    /// <summary>A flag already out for the leader opens the line.</summary>
    public static string LastLapCall(int position, bool leaderFinished)
    {
        // pos is built only for a known position. tag goes in front of every alternate, so the
        // leader-finished phrase always opens the line when it applies.
        var pos = position > 0 ? $"{MinotraCalls.PositionLetter}{position}" : MinotraCalls.Empty;
        var tag = leaderFinished ? MinotraCalls.LeaderFinished : MinotraCalls.Empty;
        // A zero or negative position uses the two no-position alternates instead of the three
        // with a number; the counter still advances once.
        if (position <= 0) return Choose(tag + MinotraCalls.LastLapNoPosition1, tag + MinotraCalls.LastLapNoPosition2);

        return Choose(tag + MinotraCalls.LastLap1 + pos + MinotraCalls.LastLap1Tail, tag + MinotraCalls.LastLap2 + pos + MinotraCalls.LastLap2Tail, tag + MinotraCalls.LastLap3 + pos + MinotraCalls.LastLap3Tail);
    }

    /// <summary>Minutes left in a timed session: 10, 20, else five.</summary>
    public static string MinutesToGo(int minutes) => minutes switch
    {
        10 => Choose(MinotraCalls.TenMinutesLeft, MinotraCalls.TenMinutesToGo),
        20 => Choose(MinotraCalls.TwentyMinutesLeft, MinotraCalls.TwentyMinutesToGo),
        _ => Choose(MinotraCalls.FiveMinutesLeft, MinotraCalls.FiveMinutesToGo),
    };

    /// <summary>
    /// Only 10 has its own wording. Any other value, for example 20 or 3, falls to the five-laps
    /// lines.
    /// </summary>
    public static string LapsToGo(int laps) => laps switch
    {
        10 => Choose(MinotraCalls.TenLapsLeft, MinotraCalls.TenLapsToGo),
        _ => Choose(MinotraCalls.FiveLapsLeft, MinotraCalls.FiveLapsToGo),
    };

    /// <summary>Fuel in the tank against the average use, over the laps left.
    /// Silent without a consumption average.</summary>
    public static string FuelVerdict(float fuel, float fuelPerLap, int lapsRemaining)
    {
        // A zero or negative consumption, laps-left or fuel value returns empty, because there is
        // nothing to compare against.
        if (fuelPerLap <= 0 || lapsRemaining <= 0 || fuel <= 0) return MinotraCalls.Empty;

        // surplus is the fuel left at the flag. Example: 30 litres at 2.5 a lap over 10 laps gives
        // 30 − 25 = 5. That is at least half a lap (1.25), so the reach-home line is chosen.
        var surplus = fuel - fuelPerLap * lapsRemaining;
        if (surplus >= fuelPerLap * 0.5f)
            return Choose($"{MinotraCalls.FuelToHome}", $"{MinotraCalls.FuelToHome2}");
        // From zero up to half a lap over, the fuel is enough but close. Example: 26 litres at 2.5
        // over 10 laps leaves 1.
        if (surplus >= 0)
            return Choose($"{MinotraCalls.FuelCutCloser}", $"{MinotraCalls.FuelCutCloser2}");

        // More than a lap short and a saving call is no use.
        if (surplus < -fuelPerLap)
            return MinotraCalls.Empty;

        // The shortfall is spread over the laps left. Example: 24 litres at 2.5 over 10 laps gives
        // a surplus of −1. That is not below −2.5, so the save is 0.1 litres a lap, passed to
        // Fuel.
        var save = -surplus / lapsRemaining; // litres a lap
        return Choose($"{MinotraCalls.FuelSave1}{Fuel(save)}{MinotraCalls.PerLapTail}", $"{MinotraCalls.FuelSave2}{Fuel(save)}{MinotraCalls.FuelSave2Tail}");
    }

    /// <summary>Litres to one decimal, the decimal point spoken as a word.</summary>
    static string Fuel(float litres)
    {
        // Under a tenth no number is spoken; LowFuelCall is returned in its place.
        if (litres < 0.1f) return MinotraCalls.LowFuelCall;
        // InvariantCulture keeps the separator the same on every machine before every Dot in the
        // text is replaced by Point.
        return $"{litres.ToString(MinotraCalls.OneDecimal, System.Globalization.CultureInfo.InvariantCulture)}{MinotraCalls.LitresTail}".Replace(MinotraCalls.Dot, MinotraCalls.Point);
    }

    /// <summary>A faster class closing in. A blank class name falls back to
    /// a plain car word.</summary>
    public static string FasterClassCall(string className, int count, float seconds)
    {
        // An empty class name falls back to CarWord. className must not be null, since Length is
        // read directly.
        var cls = className.Length > 0 ? className : MinotraCalls.CarWord;
        // Exactly one car gets the singular phrase. Any other count, zero included, gets CountWord
        // plus the plural ending, so 2 becomes a word and 4 stays a digit.
        var carsPhrase = count == 1
            ? MinotraCalls.ClassCarSingle + cls
            : CountWord(count) + MinotraCalls.Space + cls + MinotraCalls.PluralS;
        // Under 1.5 seconds the gap collapses to the right-behind phrase. From 1.5 up SpokenGap
        // speaks it, so 2.3 is read in seconds.
        var gapPhrase = seconds < 1.5f
            ? MinotraCalls.RightBehind
            : SpokenGap(seconds) + MinotraCalls.BehindTail;

        // The third alternate uses the class name alone, without the count phrase.
        return Choose(
            $"{MinotraCalls.FasterClass1}{carsPhrase}{MinotraCalls.Comma}{gapPhrase}{MinotraCalls.FasterClass1Tail}",
            carsPhrase + MinotraCalls.FasterClass2 + gapPhrase + MinotraCalls.FasterClass2Tail,
            $"{MinotraCalls.HeadsUp}{cls}{MinotraCalls.FasterClass3}{gapPhrase}{MinotraCalls.FasterClass3Tail}");
    }

    /// <summary>An opponent pitting, by the class relation of the car.</summary>
    public static string OpponentPitCall(string who, string driverName)
    {
        // The radio names the surname only.
        var last = driverName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? MinotraCalls.Empty;
        // A name that is empty or only spaces leaves last empty, because LastOrDefault gives null
        // and the ?? turns it into Empty. The line is then built with no name.
        var named = last.Length > 0 ? MinotraCalls.NamePrefix + last : MinotraCalls.Empty;

        string line;
        // who is compared with the OpponentEvents keys. Anything other than own or faster class, a
        // slower class included, takes the generic wording.
        if (who == OpponentEvents.OwnClass)
            line = Choose(MinotraCalls.OwnClassPit1 + named + MinotraCalls.OwnClassPit1Tail, MinotraCalls.OwnClassPit2 + named + MinotraCalls.OwnClassPit2Tail);
        else if (who == OpponentEvents.FasterClass)
            line = Choose(MinotraCalls.FasterClassPit1 + named + MinotraCalls.FasterClassPit1Tail, MinotraCalls.FasterClassPit2 + named + MinotraCalls.Dot);
        else
            line = Choose(MinotraCalls.OtherPit1 + named + MinotraCalls.Dot, MinotraCalls.OtherPit2 + named + MinotraCalls.Dot);
        return line;
    }

    /// <summary>
    /// By the branch order, a negative delta takes the SplitUp alternates and a positive one the
    /// down lines. The race flag only changes the wording of the down lines.
    /// </summary>
    public static string SplitCall(float delta, bool isRace)
    {
        var abs = Math.Abs(delta);

        // Within a tenth either way counts as level. This is checked before the sign, so −0.05 and
        // 0.05 give the same call.
        if (abs < 0.1f) return Choose(MinotraCalls.SplitLevel1, MinotraCalls.SplitLevel2);
        // All three alternates call SpokenGap with the absolute value, so −0.5 reaches Tenths as
        // 0.5 and gives PointFive.
        if (delta < 0)
            return Choose(MinotraCalls.SplitUp1 + SpokenGap(abs) + MinotraCalls.SplitUp1Tail,
                          MinotraCalls.YouAre + SpokenGap(abs) + MinotraCalls.SplitUp2Tail,
                          MinotraCalls.SplitUp3 + SpokenGap(abs) + MinotraCalls.SplitUp3Tail);

        // Outside a race the down lines use their own tails. The race branch follows with its own
        // pair.
        if (!isRace)
            return Choose(SpokenGap(abs) + MinotraCalls.SplitDown1Tail, MinotraCalls.SplitDown2 + SpokenGap(abs) + MinotraCalls.SplitDown2Tail);
        return Choose(SpokenGap(abs) + MinotraCalls.SplitDownRace1Tail, MinotraCalls.SplitDownRace2 + SpokenGap(abs) + MinotraCalls.SplitDownRace2Tail);
    }

    /// <summary>The session result, then position and best lap where known.</summary>
    public static string SessionEndCall(bool qualifying, int position, int bestMs)
    {
        // The head is the qualifying phase word or the race head.
        var head = qualifying ? SessionPhases.Qualifying : MinotraCalls.SessionEndRaceHead;
        // A position is spoken only after qualifying and only when it is known.
        var pos = qualifying && position > 0 ? $"{MinotraCalls.SessionEndPosition}{position}" : MinotraCalls.Empty;
        // best has three outcomes. With a best lap it adds the lap time, led by NameBreak when a
        // position comes before it, and ends with Dot. With no best lap but a position, only a Dot
        // closes the position. With neither it is empty. Example: qualifying P3 with 92,400 ms
        // gives position 3, NameBreak, then the spoken one minute thirty-two point four.
        var best = bestMs > 0 ? (pos.Length > 0 ? MinotraCalls.NameBreak : MinotraCalls.Empty) + MinotraCalls.SessionEndBestLap + SpokenLapTime(bestMs) + MinotraCalls.Dot : pos.Length > 0 ? MinotraCalls.Dot : MinotraCalls.Empty;
        // The third alternate drops the head and keeps only the position and best lap.
        return Choose(
            $"{MinotraCalls.SessionEnd1}{head}{MinotraCalls.Dot}{pos}{best}{MinotraCalls.SessionEnd1Tail}",
            $"{MinotraCalls.SessionEnd2}{head}{MinotraCalls.SessionEnd2Mid}{pos}{best}{MinotraCalls.SessionEnd2Tail}",
            MinotraCalls.SessionEnd3 + pos + best + MinotraCalls.SessionEnd3Tail);
    }

    /// <summary>
    /// Three alternates for qualifying and two for a race; only one Choose runs per call.
    /// </summary>
    public static string SessionLastLapCall(bool qualifying) =>
        qualifying
            ? Choose(MinotraCalls.QualifyingFinal1, MinotraCalls.QualifyingFinal2, MinotraCalls.QualifyingFinal3)
            : Choose(MinotraCalls.RaceFinal1, MinotraCalls.RaceFinal2);

    /// <summary>The distance is rounded to fifty metres, never below fifty.</summary>
    public static string SlowCarAhead(float metres, bool stopped)
    {
        // Rounds to the nearest fifty, then raises anything lower to 50. Math.Round rounds exact
        // halves to even. Examples: 120 m gives 2.4, then 2, then 100. 125 m gives 2.5, then 2,
        // then 100. 20 m gives 0 and is raised to 50.
        var shown = Math.Max(50, (int)(Math.Round(metres / 50f) * 50));
        if (!stopped)
            return Choose($"{MinotraCalls.SlowCarAhead1}{shown}{MinotraCalls.SlowCarMetresTail}", $"{MinotraCalls.SlowCarAhead2}{shown}{MinotraCalls.SlowCarAhead2Tail}");
        return Choose($"{MinotraCalls.StoppedCarAhead1}{shown}{MinotraCalls.SlowCarMetresTail}", $"{MinotraCalls.StoppedCarAhead2}{shown}{MinotraCalls.StoppedCarAhead2Tail}");
    }

    /// <summary>The work ordered for the stop, as words.</summary>
    public static string PitWorkWords(PitWork? work)
    {
        // Null returns empty; otherwise w holds the unwrapped flags.
        if (work is not { } w) return MinotraCalls.Empty;
        // Items are added in a fixed order: refuel, driver change, brakes, then tyres, then
        // repairs.
        var items = new List<string>();
        if (w.HasFlag(PitWork.Refuel)) items.Add(MinotraCalls.RefuelWord);
        if (w.HasFlag(PitWork.DriverChange)) items.Add(MinotraCalls.DriverChangeWord);
        if (w.HasFlag(PitWork.Brakes)) items.Add(MinotraCalls.BrakesWord);
        // Both tyre flags together collapse into the single four-tyre word instead of two entries.
        bool frontPair = w.HasFlag(PitWork.FrontTyres), rearPair = w.HasFlag(PitWork.RearTyres);
        if (frontPair && rearPair) items.Add(MinotraCalls.FourTyres);
        else if (frontPair) items.Add(MinotraCalls.FrontTyresWord);
        else if (rearPair) items.Add(MinotraCalls.RearTyresWord);

        // Repairs are gathered on their own and added as one RepairPrefix item with its own inner
        // list. Example: Refuel, FrontTyres, RepairAero and RepairEngine give three items:
        // RefuelWord, FrontTyresWord, and RepairPrefix followed by AeroWord, And and EngineWord.
        var fixes = new List<string>();
        if (w.HasFlag(PitWork.RepairAero)) fixes.Add(MinotraCalls.AeroWord);
        if (w.HasFlag(PitWork.RepairSuspension)) fixes.Add(MinotraCalls.SuspensionWord);
        if (w.HasFlag(PitWork.RepairEngine)) fixes.Add(MinotraCalls.EngineWord);
        if (w.HasFlag(PitWork.RepairBodywork)) fixes.Add(MinotraCalls.BodyworkWord);
        if (fixes.Count > 0) items.Add(MinotraCalls.RepairPrefix + Natural(fixes));

        // With no flags set, Natural returns empty, which PitWorkLine reads as no work.
        return Natural(items);
    }

    /// <summary>"a and b", or "a, b and c", or a alone.</summary>
    static string Natural(List<string> words) => words.Count switch
    {
        0 => MinotraCalls.Empty,
        1 => words[0],
        _ => string.Join(MinotraCalls.Comma, words.Take(words.Count - 1)) + MinotraCalls.And + words[^1],
    };

    /// <summary>Empty when there is nothing worth saying.</summary>
    public static string PitWorkLine(PitWork? work, float stopSeconds)
    {
        // PitWorkLine combines the work words with a stop time; either part may be missing.
        var tyres = PitWorkWords(work);
        // The stop time is spoken only from 3 seconds up, rounded to whole seconds, so 12.6
        // becomes thirteen. The default −1 of PitTalkFacts.StopSeconds stays silent.
        var time = stopSeconds >= 3f ? MinotraCalls.StopTimePrefix + NumberWords((int)Math.Round(stopSeconds)) + MinotraCalls.StopTimeTail : MinotraCalls.Empty;
        // With no work and no time there is nothing to say; PitTalk drops the empty result when
        // joining.
        if (tyres.Length == 0 && time.Length == 0) return MinotraCalls.Empty;
        if (tyres.Length == 0)
        {
            // With time alone, its first letter is upper-cased and the line ends with Dot. time is
            // not empty here, so index 0 exists.
            return char.ToUpperInvariant(time[0]) + time[1..] + MinotraCalls.Dot;
        }
        // tyres is known to be non-empty here, so its first character can be upper-cased safely.
        var s = $"{char.ToUpperInvariant(tyres[0])}{tyres[1..]}";
        // With a time, the work and time are joined by WorkTimeJoin. Without one, WorkOnlyTail
        // closes the work.
        return time.Length > 0 ? s + MinotraCalls.WorkTimeJoin + time + MinotraCalls.Dot : s + MinotraCalls.WorkOnlyTail;
    }

    /// <summary>Everything the pit-in talk needs, as plain numbers, so the
    /// vocabulary stays testable without a pit box.</summary>
    public sealed record PitTalkFacts(
        string Phase,
        int Position,
        int LapsLeft,
        int MinutesLeft,
        int StopNumber,
        int StopsAfterThis,
        float FuelToAdd,
        bool RefuelAllowed,
        float RacePaceS,
        float BestLapS,
        float FallOffPer10Laps,
        int RunLaps,
        float FuelPerLap,
        int OffLapsLeftOut,
        string Compound,
        string Forecast)
    {
        /// <summary>
        /// Null means nothing ordered, which PitWorkLine turns into empty.
        /// </summary>
        public PitWork? Work { get; init; }
        /// <summary>
        /// −1 means no stop time. PitWorkLine needs 3 or more, and the short-stop check needs a
        /// value above zero.
        /// </summary>
        public float StopSeconds { get; init; } = -1f;
        /// <summary>
        /// These default to 0, below PitTalk's 0.2-second threshold, so the gaps stay silent unless
        /// set.
        /// </summary>
        public float GapAhead { get; init; }
        public float GapBehind { get; init; }
        /// <summary>
        /// −1 means no wear reading; PitTalk speaks wear only for values from 0 to 1.
        /// </summary>
        public float WorstTyreWorn { get; init; } = -1f;
        /// <summary>
        /// The default of 0 is below the 5-degree floor PitTalk needs, so no track temperature is
        /// spoken unless set.
        /// </summary>
        public float TrackC { get; init; }
    }

    /// <summary>
    /// The in-lap conversation in two parts. Part one: the work being done,
    /// where the driver stands and the fuel plan. Part two: pace, tyres,
    /// track and forecast, closed by the pit target line.
    /// </summary>
    public static string PitTalk(PitTalkFacts f, int part = 1)
    {
        // Any part other than 1 builds part two; the list is shared by both branches but filled by
        // only one.
        var lines = new List<string>();
        // Only the Race phase counts as a race. Every other phase takes the run-and-session branch
        // in part one and the practice checks in part two.
        bool inRace = f.Phase == SessionPhases.Race;

        if (part == 1)
        {
            lines.Add(Choose(MinotraCalls.PitTalkOpen1, MinotraCalls.PitTalkOpen2, MinotraCalls.PitTalkOpen3));
            // PitWorkLine may return empty; the Where filter in the join removes it so no double
            // space appears.
            lines.Add(PitWorkLine(f.Work, f.StopSeconds));
            if (inRace)
            {
                // pos is added only for a known position. ends prefers laps left to minutes left;
                // with neither it is empty.
                var pos = f.Position > 0 ? $"{MinotraCalls.PitTalkPosition}{f.Position}" : MinotraCalls.Empty;
                var ends = f.LapsLeft > 0 ? NumberWords(f.LapsLeft) + MinotraCalls.LapsToGoTail
                    : f.MinutesLeft > 0 ? NumberWords(f.MinutesLeft) + MinotraCalls.MinutesToGoTail
                    : MinotraCalls.Empty;
                // Position and remainder are joined when both exist. Otherwise whichever one
                // exists is closed with Dot and trimmed.
                if (pos.Length > 0 && ends.Length > 0) lines.Add(pos + MinotraCalls.PitTalkPositionJoin + ends + MinotraCalls.Dot);
                else if (pos.Length + ends.Length > 0) lines.Add((pos + ends + MinotraCalls.Dot).Trim());

                // Gaps under 0.2 s are dropped. With only one gap, concatenating both still works,
                // because the other is empty.
                string ahead = f.GapAhead >= 0.2f ? SecondsWords(f.GapAhead) + MinotraCalls.AheadTail : MinotraCalls.Empty;
                string behind = f.GapBehind >= 0.2f ? SecondsWords(f.GapBehind) + MinotraCalls.GapBehindTail : MinotraCalls.Empty;
                if (ahead.Length > 0 && behind.Length > 0)
                    lines.Add($"{MinotraCalls.GapsOpen}{ahead}{MinotraCalls.And}{behind}{MinotraCalls.WhenYoureOut}");
                else if (ahead.Length + behind.Length > 0)
                    lines.Add(MinotraCalls.GapsOpen + ahead + behind + MinotraCalls.WhenYoureOut);

                // Order matters. A refuel ban wins. On the last stop, fuel over half a litre is
                // rounded up, so 3.2 becomes four. One or more later stops are counted. A negative
                // StopsAfterThis adds nothing.
                if (!f.RefuelAllowed) lines.Add(MinotraCalls.NoRefuel);
                else if (f.StopsAfterThis == 0)
                    lines.Add(f.FuelToAdd > 0.5f
                        ? MinotraCalls.FuelToTheEnd + NumberWords((int)Math.Ceiling(f.FuelToAdd)) + MinotraCalls.FuelToTheEndTail
                        : MinotraCalls.NoFuelNeeded);
                else if (f.StopsAfterThis > 0)
                    lines.Add(MinotraCalls.StopsAfter + (f.StopsAfterThis == 1 ? MinotraCalls.OneMoreStop : NumberWords(f.StopsAfterThis) + MinotraCalls.MoreStops) + MinotraCalls.StopsAfterTail);
            }
            else
            {
                // Outside a race the run length is spoken, with lap or laps chosen by the count.
                if (f.RunLaps > 0)
                {
                    var note = MinotraCalls.RunOpen + NumberWords(f.RunLaps) + MinotraCalls.Space + (f.RunLaps == 1 ? MinotraCalls.LapWord : MinotraCalls.LapsWord);
                    // BestLapS is converted to milliseconds for SpokenLapTime. The cast truncates,
                    // so 92.45 s becomes 92,450 ms.
                    if (f.BestLapS > 0) note += MinotraCalls.RunBest + SpokenLapTime((int)(f.BestLapS * 1000));
                    // ahead is the average minus the best. It is spoken only from 0.3 up to under
                    // 10 seconds, so a tiny or implausible difference stays out. Example: 93.1
                    // against 92.5 gives about 0.6.
                    var ahead = f.RacePaceS - f.BestLapS;
                    if (f.RacePaceS > 0 && f.BestLapS > 0 && ahead >= 0.3f && ahead < 10f)
                        note += MinotraCalls.RunAverageOff + SecondsWords(ahead) + MinotraCalls.RunAverageOffTail;
                    lines.Add(note + MinotraCalls.Dot);
                }
                // Minutes left in the session are spoken in words; zero or less adds nothing.
                if (f.MinutesLeft > 0) lines.Add(NumberWords(f.MinutesLeft) + MinotraCalls.SessionMinutesLeft);
            }
            // A short stop gets the closing line in part one already.
            if (f.StopSeconds > 0 && f.StopSeconds < ShortStopSeconds) lines.Add(PitTargetLine());
            // Part one returns here. The empty pieces are filtered out, so the join leaves no
            // stray spaces.
            return string.Join(MinotraCalls.Space, lines.Where(l => l.Length > 0));
        }

        // Race pace is spoken only in a race and only when a pace is known.
        if (inRace && f.RacePaceS > 0)
        {
            // The pace in seconds is converted to milliseconds for SpokenLapTime.
            var pace = MinotraCalls.RacePace + SpokenLapTime((int)(f.RacePaceS * 1000));
            // A fall-off of 0.3 s or more per ten laps is spoken. Above zero but under 0.3 gets
            // the no-fall-off phrase. Zero or negative simply closes the pace.
            if (f.FallOffPer10Laps >= 0.3f) lines.Add(pace + MinotraCalls.FallOff + SecondsWords(f.FallOffPer10Laps) + MinotraCalls.FallOffTail);
            else if (f.FallOffPer10Laps > 0) lines.Add(pace + MinotraCalls.NoFallOff);
            else lines.Add(pace + MinotraCalls.Dot);
        }
        // Silent below a few percent: a fresh set has nothing to report.
        if (f.WorstTyreWorn is >= 0 and <= 1)
        {
            // The wear fraction becomes a percentage. Example: 0.634 gives 63, which takes the
            // high-wear wording (60 and up). 5 to 59 takes the normal wording, and below 5 gives
            // empty.
            int worn = (int)Math.Round(f.WorstTyreWorn * 100);
            lines.Add(worn >= 60 ? MinotraCalls.TyresWornHigh + NumberWords(worn) + MinotraCalls.TyresWornHighTail
                : worn >= 5 ? MinotraCalls.TyresWorn + NumberWords(worn) + MinotraCalls.TyresWornTail
                : MinotraCalls.Empty);
        }
        // Outside a race the burn rate is spoken only in Practice, not in Qualifying; the off laps
        // remaining follow.
        if (!inRace)
        {
            if (f.FuelPerLap > 0.1f && f.Phase == SessionPhases.Practice) lines.Add(MinotraCalls.BurnPrefix + LitresWords(f.FuelPerLap) + MinotraCalls.PerLapTail);
            if (f.OffLapsLeftOut > 0) lines.Add($"{MinotraCalls.OffLapsLeft}{NumberWords(f.OffLapsLeftOut)}{MinotraCalls.Space}{(f.OffLapsLeftOut == 1 ? MinotraCalls.LapWord : MinotraCalls.LapsWord)}{MinotraCalls.OffLapsLeftTail}");
        }
        // Track temperature is spoken from 5 degrees up, rounded to a whole number.
        if (f.TrackC >= 5)
            lines.Add(MinotraCalls.TrackTemp + NumberWords((int)Math.Round(f.TrackC)) + MinotraCalls.TrackTempTail);
        // The forecast text is added as given, without any rewording.
        if (f.Forecast.Length > 0) lines.Add(f.Forecast);
        // The compound is named only in a race, lower-cased inside the phrase.
        if (f.Compound.Length > 0 && inRace) lines.Add(MinotraCalls.CompoundOpen + f.Compound.ToLowerInvariant() + MinotraCalls.CompoundTail);
        // Part two always ends with the target line, whatever the stop length.
        lines.Add(PitTargetLine());
        return string.Join(MinotraCalls.Space, lines.Where(l => l.Length > 0));
    }

    /// <summary>The pit talk closer.</summary>
    static string PitTargetLine() => Choose(MinotraCalls.PitTarget1, MinotraCalls.PitTarget2, MinotraCalls.PitTarget3);

    /// <summary>The corner at a lap fraction, or the last corner before it.</summary>
    public static string WhereOnLap(float frac, IReadOnlyList<CoachCorner> corners)
    {
        // No corners, or a fraction outside 0 to 1, gives empty.
        if (corners.Count == 0 || frac < 0 || frac > 1) return MinotraCalls.Empty;
        // The first corner whose span contains frac wins, ends inclusive. A fraction on a shared
        // boundary goes to the corner listed first.
        foreach (var corner in corners)
        {
            if (frac >= corner.StartFrac && frac <= corner.EndFrac)
                return MinotraCalls.InTurn + NumberWords(corner.Number);
        }
        // Otherwise this takes the last corner in list order that ends before frac, so the list
        // must be sorted along the lap. Example: corners 0.1–0.2 and 0.4–0.5 with frac 0.3 give
        // after the first. frac 0.05 has none ending before it, so it gives before the first.
        var before = corners.LastOrDefault(c => c.EndFrac < frac);
        if (before is null) return MinotraCalls.BeforeTurn + NumberWords(corners[0].Number);
        return MinotraCalls.AfterTurn + NumberWords(before.Number);
    }

    /// <summary>The worst damaged part as the radio says it.</summary>
    static string WorstPartWord(string part)
    {
        // Exact part names are checked first, then prefixes. The prefix slices skip a fixed 6 and
        // 5 characters, so changing either prefix means changing its offset too.
        if (part == MinotraCalls.PartAero) return MinotraCalls.AeroDamageWord;
        if (part == MinotraCalls.PartEngine) return MinotraCalls.EngineDamageWord;
        if (part == MinotraCalls.PartGearbox) return MinotraCalls.GearboxDamageWord;
        if (part == MinotraCalls.PartBodywork) return MinotraCalls.BodyworkWord;
        if (part == MinotraCalls.PartSuspension) return MinotraCalls.SuspensionDamageWord;
        if (part.StartsWith(MinotraCalls.PartLongPrefix)) return MinotraCalls.PartNamed + part[6..] + MinotraCalls.PartLongTail;
        if (part.StartsWith(MinotraCalls.PartShortPrefix)) return MinotraCalls.PartNamed + part[5..] + MinotraCalls.PartShortTail;
        // Any part name that matches nothing, empty included, is spoken as PartUnknown.
        return MinotraCalls.PartUnknown;
    }

    /// <summary>An incident of the player's own car, by kind of impact.</summary>
    public static string IncidentCall(Incident i, string where, float lapCostSeconds, bool isRace, string? car = null)
    {
        // A blank where adds nothing; otherwise where is placed after a space.
        var at = where.Length > 0 ? MinotraCalls.Space + where : MinotraCalls.Empty;
        var part = WorstPartWord(i.WorstPart);
        // The cost is spoken only from a tenth of a second up, in SecondsWords.
        var cost = lapCostSeconds >= 0.1f ? MinotraCalls.IncidentCost + SecondsWords(lapCostSeconds) + MinotraCalls.PerLapTail : MinotraCalls.Empty;
        var spun = i.Spun ? MinotraCalls.AndSpun : MinotraCalls.Empty;
        // Only the Heavy and default-adjacent lines use the race tail; Severe and Light lines
        // never include it.
        var race = isRace ? MinotraCalls.IncidentRaceTail : MinotraCalls.Empty;

        string line;
        // Case order matters. The two Heavy cases with a car carry when guards and must stay above
        // plain Heavy. Damage below DamageWorthNaming (0.03) is not named. Example: Heavy with a
        // car and WorstDamage 0.02 takes the no-damage line.
        switch (i.Impact)
        {
            // Severe ignores car and isRace. Its first alternate capitalises the part word because
            // the part starts a new sentence there.
            case ImpactKind.Severe:
                line = Choose(
                    $"{MinotraCalls.SevereImpact1}{at}{spun}{MinotraCalls.ContactJoin}{Capitalised(part)}{MinotraCalls.DamageTail}{cost}{MinotraCalls.CheckItTail}",
                    $"{MinotraCalls.SevereImpact2}{at}{spun}{MinotraCalls.Comma}{part}{MinotraCalls.DamageOnTail}{cost}{MinotraCalls.ContactWorst2Tail}");
                break;
            case ImpactKind.Heavy when car != null && i.WorstDamage >= DamageWorthNaming:
                line = Choose(
                    $"{MinotraCalls.ContactWith}{car}{at}{spun}{MinotraCalls.DamageTo}{part}{MinotraCalls.Dot}{cost}{race}",
                    $"{MinotraCalls.ContactWith2}{car}{at}{spun}{MinotraCalls.Comma}{part}{MinotraCalls.DamageToTail}{cost}{race}");
                break;
            case ImpactKind.Heavy when car != null:
                line = Choose(
                    $"{MinotraCalls.ContactWith}{car}{at}{spun}{MinotraCalls.NoDamage}{race}",
                    $"{MinotraCalls.ContactWith3}{car}{at}{spun}{MinotraCalls.NoDamageTail}{race}");
                break;
            // Heavy without a car names the part only when the damage reaches the threshold;
            // otherwise it takes the clean wording.
            case ImpactKind.Heavy:
                line = i.WorstDamage >= DamageWorthNaming
                    ? Choose(
                        $"{MinotraCalls.HeavyHit1}{at}{spun}{MinotraCalls.DamageTo}{part}{MinotraCalls.Dot}{cost}{race}",
                        $"{MinotraCalls.HeavyHit2}{at}{spun}{MinotraCalls.Comma}{part}{MinotraCalls.DamageToTail}{cost}{race}")
                    : Choose(
                        $"{MinotraCalls.HeavyHitClean1}{at}{spun}{MinotraCalls.HeavyHitCleanTail}{race}",
                        $"{MinotraCalls.HeavyHitClean2}{at}{spun}{MinotraCalls.NoDamageTail}{race}");
                break;
            // Light contact names the car when one is given. It never mentions damage or cost.
            case ImpactKind.Light:
                line = car != null
                    ? Choose(MinotraCalls.LightTouchCar1 + car + at + MinotraCalls.LightTouchTail, MinotraCalls.LightTouchCar2 + car + at + MinotraCalls.LightTouchCar2Tail)
                    : Choose(MinotraCalls.LightTouch1 + at + MinotraCalls.LightTouchTail, MinotraCalls.LightTouch2 + at + MinotraCalls.LightTouch2Tail);
                break;
            // Any other impact kind is treated as leaving the track, with race and practice
            // wordings.
            default:
                line = isRace
                    ? Choose(MinotraCalls.OffLine + at + MinotraCalls.OffRaceTail, MinotraCalls.OffRace2 + at + MinotraCalls.OffRace2Tail)
                    : Choose(MinotraCalls.OffPractice1 + at + MinotraCalls.OffPractice1Tail, MinotraCalls.OffLine + at + MinotraCalls.OffPractice2Tail);
                break;
        }
        // The SplitMarker replacement and trim apply to every branch, so an empty at or spun
        // leaves no blank at the ends.
        return line.Replace(MinotraCalls.SplitMarker, MinotraCalls.Space).Trim();
    }

    /// <summary>The repair advice, with the time lost a lap and to the flag.</summary>
    public static string RepairCall(RepairAdvice a, float lossPerLapS)
    {
        // Both losses are turned into words up front, though each branch uses only what it needs.
        var perLap = SecondsWords(lossPerLapS);
        var toFlag = SecondsWords(a.LossToFlagS);
        // Kind is compared with the MinotraCalls keys. An unknown kind falls to the final line,
        // which speaks only the loss to the flag.
        if (a.Kind == MinotraCalls.RepairKindStayOut)
            return $"{MinotraCalls.RepairStayOut}{perLap}{MinotraCalls.RepairToFlag}{toFlag}{MinotraCalls.RepairStayOutTail}";
        // The repair branch speaks the loss per lap and the repair time at which stopping breaks
        // even.
        if (a.Kind == MinotraCalls.RepairKindRepair)
            return $"{MinotraCalls.RepairLosing}{perLap}{MinotraCalls.RepairBreakEven}{SecondsWords(a.BreakEvenRepairS)}{MinotraCalls.Dot}";
        if (a.Kind == MinotraCalls.RepairKindMarginal)
            return $"{MinotraCalls.RepairLosing}{perLap}{MinotraCalls.RepairToFlag}{toFlag}{MinotraCalls.RepairMarginal}{SecondsWords(a.BreakEvenRepairS)}{MinotraCalls.RepairMarginalTail}";
        return MinotraCalls.RepairOther + toFlag + MinotraCalls.RepairOtherTail;
    }

    /// <summary>
    /// Empty text is returned as is, so index 0 is never read on an empty string.
    /// </summary>
    static string Capitalised(string text) =>
        text.Length != 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;

    /// <summary>Litres to one decimal in words, "one litre" singular.</summary>
    public static string LitresWords(float litres)
    {
        // The value is rounded to a tenth first, then split into whole and tenth. Example: 2.46
        // gives 2.5, so whole is 2 and tenth is 5. If the tenth ever rounds to ten, it carries
        // into the whole.
        var rounded = Math.Round(litres, 1);
        int whole = (int)Math.Floor(rounded);
        int tenth = (int)Math.Round((rounded - whole) * 10);
        if (tenth == 10)
        {
            whole++;
            tenth = 0;
        }
        // Only exactly one litre takes the singular tail; 1.5 and 0.0 take the plural.
        return (tenth == 0 ? NumberWords(whole) : NumberWords(whole) + MinotraCalls.Point + NumberWords(tenth))
            + (whole == 1 && tenth == 0 ? MinotraCalls.LitreTail : MinotraCalls.LitresTail);
    }

    /// <summary>
    /// Qualifying is checked first, whatever isRace says. In a race, three or more offs are counted
    /// aloud. Everything else gets the generic off-track lines.
    /// </summary>
    public static string OffTrackCall(int offs, bool isRace, bool isQualifying)
    {
        if (isQualifying) return Choose(MinotraCalls.OffQualifying1, MinotraCalls.OffQualifying2);
        if (isRace && offs >= 3)
            return Choose(MinotraCalls.OffCount1 + NumberWords(offs) + MinotraCalls.OffCount1Tail, NumberWords(offs) + MinotraCalls.OffCount2Tail);
        return Choose(MinotraCalls.OffTrack1, MinotraCalls.OffTrack2, MinotraCalls.OffTrack3);
    }

    public static string YellowAheadMetres(float metres)
    {
        // This uses the same rounding to fifty metres, with a 50-metre floor, as SlowCarAhead.
        var shown = Math.Max(50, (int)(Math.Round(metres / 50f) * 50));
        return Choose(
            $"{MinotraCalls.YellowMetres1}{shown}{MinotraCalls.YellowMetres1Tail}",
            $"{MinotraCalls.YellowMetres2}{shown}{MinotraCalls.YellowMetres2Tail}",
            $"{MinotraCalls.YellowMetres3}{shown}{MinotraCalls.YellowMetres3Tail}");
    }

    public static string YellowFlagShown() => Choose(MinotraCalls.YellowShown1, MinotraCalls.YellowShown2, MinotraCalls.YellowShown3);

    /// <summary>The post-flag debrief: places made or lost, best lap against
    /// the incident count, and a closing line.</summary>
    public static string PostRaceDebrief(PostRaceFacts f)
    {
        // The debrief is built as a list of sentences: the result, then the best lap with the
        // incident count, then a closing line.
        var lines = new List<string>();
        // gained is positive for places made. Example: starting 8th and finishing 5th gives 3. It
        // is zero when either position is unknown.
        int gained = f.Position > 0 && f.StartPosition > 0 ? f.StartPosition - f.Position : 0;
        // The count is spoken without its sign; the branch below supplies made or lost.
        var places = NumberWords(Math.Abs(gained));

        // A known finish with an unknown start has gained 0, so it takes the held-position
        // wording.
        if (f.Position <= 0)
            lines.Add(Choose(MinotraCalls.DebriefNoPosition1, MinotraCalls.DebriefNoPosition2));
        else if (gained > 0)
            lines.Add(Choose(
                $"{MinotraCalls.DebriefGained1}{f.StartPosition}{MinotraCalls.DebriefGained1Mid}{f.Position}{MinotraCalls.DebriefGained1Places}{places}{MinotraCalls.DebriefGained1Tail}",
                $"{MinotraCalls.DebriefGained2}{f.Position}{MinotraCalls.DebriefGained2Mid}{places}{MinotraCalls.Space}{(gained == 1 ? MinotraCalls.PlaceWord : MinotraCalls.PlacesWord)}{MinotraCalls.DebriefGained2Tail}"));
        else if (gained < 0)
            lines.Add(Choose(
                $"{MinotraCalls.PositionLetter}{f.Position}{MinotraCalls.DebriefLost1Mid}{places}{MinotraCalls.DebriefLost1Tail}",
                $"{MinotraCalls.DebriefLost2}{f.Position}{MinotraCalls.DebriefLost2Mid}{places}{MinotraCalls.DebriefLost2Tail}"));
        else
            lines.Add(Choose(
                $"{MinotraCalls.PositionLetter}{f.Position}{MinotraCalls.DebriefHeld1Tail}",
                $"{MinotraCalls.DebriefHeld2}{f.Position}{MinotraCalls.DebriefHeld2Tail}"));

        // Contacts and spins are added into one count for the wording choice.
        int incidents = f.Contacts + f.Spins;
        var best = f.BestLapMs > 0 ? SpokenLapTime(f.BestLapMs) : null;
        if (best != null)
        {
            // Exactly one incident, none, or more each have their own pair of alternates.
            lines.Add(incidents switch
            {
                1 => Choose(MinotraCalls.DebriefBest + best + MinotraCalls.DebriefOneIncident1, MinotraCalls.DebriefBestOne2 + best + MinotraCalls.DebriefOneIncident2),
                0 => Choose(MinotraCalls.DebriefBest + best + MinotraCalls.DebriefClean1, MinotraCalls.DebriefBest2 + best + MinotraCalls.DebriefClean2),
                _ => Choose(MinotraCalls.DebriefBest + best + MinotraCalls.DebriefIncidents1, MinotraCalls.DebriefBest2 + best + MinotraCalls.DebriefIncidents2),
            });
        }
        else if (incidents == 0)
        {
            // With no best lap but no incidents, a clean-race line is added. With incidents and no
            // best lap, nothing is added here.
            lines.Add(MinotraCalls.DebriefCleanRace);
        }
        // The closing line is always added, so the result is never empty.
        lines.Add(Choose(MinotraCalls.DebriefClose1, MinotraCalls.DebriefClose2, MinotraCalls.DebriefClose3));
        return string.Join(MinotraCalls.Space, lines);
    }

    public static string PunctureCall(string corners)
    {
        // With the corners named, the third alternate capitalises them because they open a
        // sentence after DamageReport.
        if (corners.Length != 0)
            return Choose(MinotraCalls.Puncture1 + corners + MinotraCalls.Puncture1Tail, MinotraCalls.Puncture2 + corners + MinotraCalls.Puncture2Tail, MinotraCalls.DamageReport + Capitalised(corners) + MinotraCalls.Puncture3Tail);
        return Choose(MinotraCalls.PunctureUnknown1, MinotraCalls.PunctureUnknown2);
    }

    public static string WheelOffCall(string corners)
    {
        // An empty corners string takes the unknown-corner lines.
        if (corners.Length != 0)
            return Choose(MinotraCalls.WheelOff1 + corners + MinotraCalls.WheelOff1Tail, MinotraCalls.WheelOff2 + corners + MinotraCalls.WheelOff2Tail);
        return Choose(MinotraCalls.WheelOffUnknown1, MinotraCalls.WheelOffUnknown2);
    }

    /// <summary>The text after the marker, trimmed of spaces, dots and commas;
    /// empty when the marker is missing.</summary>
    static string After(string text, string marker)
    {
        // The marker is found case-insensitively. The text after it is trimmed of spaces, dots and
        // commas at both ends. Example: a message ending in the marker followed by " rear left."
        // gives "rear left".
        int at = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (at >= 0) return text[(at + marker.Length)..].Trim(' ', '.', ',');
        return MinotraCalls.Empty;
    }

    public static string HotTyresCall(int corner)
    {
        // Index 0 to 3 maps to front left, front right, rear left and rear right. Any other index
        // leaves tyre empty, so the first two alternates are built around nothing.
        var tyre = corner switch
        {
            0 => MinotraCalls.FrontLeft,
            1 => MinotraCalls.FrontRight,
            2 => MinotraCalls.RearLeft,
            3 => MinotraCalls.RearRight,
            _ => MinotraCalls.Empty,
        };
        // The third alternate names no tyre at all.
        return Choose(tyre + MinotraCalls.HotTyre1Tail, MinotraCalls.HotTyre2 + tyre + MinotraCalls.HotTyre2Tail, MinotraCalls.HotTyre3);
    }

    /// <summary>
    /// All three alternates speak the gap through SpokenGap, so under 0.15 s it becomes NoGap.
    /// </summary>
    public static string AttackCall(float gap) => Choose(
        MinotraCalls.Attack1 + SpokenGap(gap) + MinotraCalls.Attack1Tail,
        MinotraCalls.Attack2 + SpokenGap(gap) + MinotraCalls.Attack2Tail,
        MinotraCalls.Attack3 + SpokenGap(gap) + MinotraCalls.Attack3Tail);

    public static string DefendCall(float gap)
    {
        // One second or more takes the first set of three lines; anything closer takes the
        // close-defence set.
        if (gap >= 1f)
            return Choose(MinotraCalls.Defend1 + SpokenGap(gap) + MinotraCalls.Defend1Tail, MinotraCalls.Defend2 + SpokenGap(gap) + MinotraCalls.Defend2Tail, MinotraCalls.Defend3 + SpokenGap(gap) + MinotraCalls.Defend3Tail);
        return Choose(MinotraCalls.DefendClose1 + SpokenGap(gap) + MinotraCalls.DefendClose1Tail, MinotraCalls.DefendClose2 + SpokenGap(gap) + MinotraCalls.DefendClose2Tail, MinotraCalls.DefendClose3 + SpokenGap(gap) + MinotraCalls.DefendClose3Tail);
    }

    public static string FinishCall(int position, int started)
    {
        // A win is checked first, then an unknown position. With no start count, or a finish not
        // better than it, the plain lines are used. Example: 5th of 20 gets the gained lines, and
        // 20th of 20 gets the plain ones.
        if (position == 1) return Choose(MinotraCalls.FinishWin1, MinotraCalls.FinishWin2);
        if (position <= 0) return Choose(MinotraCalls.FinishUnknown1, MinotraCalls.FinishUnknown2);
        if (!(started > 0 && position < started))
            return Choose($"{MinotraCalls.Finish1}{position}{MinotraCalls.Finish1Tail}", $"{MinotraCalls.Finish2}{position}{MinotraCalls.Finish2Tail}");
        return Choose($"{MinotraCalls.FinishGained1}{position}{MinotraCalls.FinishGained1Tail}", $"{MinotraCalls.Finish2}{position}{MinotraCalls.FinishGained2Tail}");
    }

    public static string PitSpeedingCall() => Choose(MinotraCalls.PitSpeeding1, MinotraCalls.PitSpeeding2, MinotraCalls.PitSpeeding3, MinotraCalls.PitSpeeding4);

    public static string CarContactCall(string relation, string severity, string area, float lapCostSeconds)
    {
        var where = SpokenArea(area);
        string who;
        // The relation picks a fixed car word. Anything not own or faster class takes OtherCar.
        if (relation == OpponentEvents.OwnClass) who = MinotraCalls.OwnClassCar;
        else if (relation == OpponentEvents.FasterClass) who = MinotraCalls.FasterClassCar;
        else who = MinotraCalls.OtherCar;
        // The cost is spoken from a tenth of a second up.
        var cost = lapCostSeconds >= 0.1f ? MinotraCalls.CarContactCost + SecondsWords(lapCostSeconds) + MinotraCalls.PerLapTail : MinotraCalls.Empty;

        // Worst and Heavy name the area and the cost. Any other severity takes the light pair,
        // without either.
        if (severity == CarMotionChecks.Worst)
            return Choose(
                $"{MinotraCalls.CarContactWorst1}{who}{MinotraCalls.Comma}{where}{MinotraCalls.DamageOnTail}{cost}{MinotraCalls.CheckItTail}",
                $"{MinotraCalls.ContactWith2}{who}{MinotraCalls.CarContactWorst2Mid}{where}{MinotraCalls.Dot}{cost}{MinotraCalls.CarContactWorst2Tail}",
                $"{MinotraCalls.CarContactWorst3}{who}{MinotraCalls.CarContactWorst3Mid}{where}{MinotraCalls.DamageTail}{cost}");
        if (severity == CarMotionChecks.Heavy)
            return Choose(
                $"{MinotraCalls.ContactWith}{who}{MinotraCalls.CarContactHeavy1Mid}{where}{MinotraCalls.Dot}{cost}{MinotraCalls.CarContactHeavy1Tail}",
                $"{MinotraCalls.CarContactHeavy2}{who}{MinotraCalls.CarContactHeavy2Mid}{where}{MinotraCalls.CarContactHeavy2Join}{cost}");
        return Choose(MinotraCalls.CarContactLight1 + who + MinotraCalls.CarContactLight1Tail, MinotraCalls.CarContactLight2 + who + MinotraCalls.ContactLight2Tail);
    }

    public static string UndriveableCall(string area)
    {
        // Engine and gearbox are spoken raw in the mechanical wording. Other non-blank areas go
        // through SpokenArea. Null or blank takes the unknown lines.
        if (area == MinotraCalls.PartEngine || area == MinotraCalls.PartGearbox)
            return Choose(MinotraCalls.Undriveable1 + area + MinotraCalls.UndriveableMechanicalTail, MinotraCalls.UndriveableMechanical2 + area + MinotraCalls.UndriveableMechanical2Tail);
        if (!string.IsNullOrWhiteSpace(area))
            return Choose(MinotraCalls.Undriveable1 + SpokenArea(area) + MinotraCalls.Undriveable1Tail, MinotraCalls.Undriveable2 + SpokenArea(area) + MinotraCalls.Undriveable2Tail);
        return Choose(MinotraCalls.UndriveableUnknown1, MinotraCalls.UndriveableUnknown2);
    }

    /// <summary>The damage area as spoken; the area prefix moves to the end.</summary>
    public static string SpokenArea(string area)
    {
        // A blank or null area becomes AreaUnknown. Otherwise a leading AreaPrefix, matched
        // case-insensitively, is cut off and AreaSuffix is appended.
        if (string.IsNullOrWhiteSpace(area)) return MinotraCalls.AreaUnknown;
        if (area.StartsWith(MinotraCalls.AreaPrefix, StringComparison.OrdinalIgnoreCase))
            return area[MinotraCalls.AreaPrefix.Length..] + MinotraCalls.AreaSuffix;
        return area;
    }

    /// <summary>
    /// The sector number is formatted as digits, not words.
    /// </summary>
    public static string YellowAhead(int sector) => Choose(
        $"{MinotraCalls.YellowSector1}{sector}{MinotraCalls.YellowSector1Tail}",
        $"{MinotraCalls.YellowSector2}{sector}{MinotraCalls.YellowSector2Tail}");

    /// <summary>
    /// These three each alternate between two fixed lines.
    /// </summary>
    public static string YellowHere() => Choose(MinotraCalls.YellowHere1, MinotraCalls.YellowHere2);
    public static string FullCourseYellow() => Choose(MinotraCalls.FullCourseYellow1, MinotraCalls.FullCourseYellow2);
    public static string GreenFlag() => Choose(MinotraCalls.GreenFlag1, MinotraCalls.GreenFlag2);

    /// <summary>
    /// The rival count is formatted as digits in every alternate.
    /// </summary>
    public static string Traffic(int rivals) => Choose(
        $"{rivals}{MinotraCalls.Traffic1Tail}",
        $"{rivals}{MinotraCalls.Traffic2Tail}",
        $"{MinotraCalls.Traffic3}{rivals}{MinotraCalls.Traffic3Tail}");

    /// <summary>An incident of another car, by kind and class relation.</summary>
    public static string IncidentCall(string kind, string relation, string driver, int carPos, string where = "")
    {
        // what is chosen from kind before kind is remapped below. A collision is therefore still
        // worded as a collision while taking the contact branch.
        var what = (kind == MinotraCalls.KindCollision ? MinotraCalls.KindCollision : kind == MinotraCalls.KindContact ? MinotraCalls.KindContact : MinotraCalls.KindIncident)
            + (where.Length > 0 ? MinotraCalls.Space + where : MinotraCalls.Empty);
        if (kind == MinotraCalls.KindCollision) kind = MinotraCalls.KindContact;
        // A blank driver leaves name empty, which selects the unnamed wordings below.
        var name = string.IsNullOrWhiteSpace(driver) ? MinotraCalls.Empty : Surname(driver);

        string who;
        // Own, faster and slower classes each have named and unnamed forms. Any other relation
        // falls back to the car's position, with or without the name.
        if (relation == OpponentEvents.OwnClass)
            who = name.Length > 0 ? name + MinotraCalls.OwnClassNamed : MinotraCalls.OwnClassUnnamed;
        else if (relation == OpponentEvents.FasterClass)
            who = name.Length > 0 ? name + MinotraCalls.FasterClassNamed : MinotraCalls.FasterClassUnnamed;
        else if (relation == OpponentEvents.SlowerClass)
            who = name.Length > 0 ? MinotraCalls.SlowerClassNamed + name + MinotraCalls.NameBreak : MinotraCalls.SlowerClassUnnamed;
        else
            who = name.Length <= 0 ? $"{MinotraCalls.CarInPosition}{carPos}" : $"{name}{MinotraCalls.NameInPosition}{carPos}";

        // Contact, incident and a remapped collision share this block, with one pair of alternates
        // per relation.
        if (kind == MinotraCalls.KindContact || kind == MinotraCalls.KindIncident)
        {
            if (relation == OpponentEvents.OwnClass)
                return Choose(who + MinotraCalls.Had + what + MinotraCalls.OwnClassIncident1Tail, who + MinotraCalls.OwnClassIncident2 + what + MinotraCalls.OwnClassIncident2Tail);
            if (relation == OpponentEvents.FasterClass)
                return Choose(who + MinotraCalls.Had + what + MinotraCalls.FasterClassIncident1Tail, who + MinotraCalls.FasterClassIncident2 + what + MinotraCalls.FasterClassIncident2Tail);
            if (relation == OpponentEvents.SlowerClass)
                return Choose(who + MinotraCalls.Had + what + MinotraCalls.SlowerClassIncident1Tail, MinotraCalls.SlowerClassIncident2 + who + MinotraCalls.SlowerClassIncident2Tail);
            return Choose(who + MinotraCalls.Had + what + MinotraCalls.OtherIncident1Tail, MinotraCalls.HeadsUp + who + MinotraCalls.OtherIncident2Tail);
        }
        // Spins have one pair per relation, and any other relation takes the generic pair.
        if (kind == MinotraCalls.KindSpin)
        {
            if (relation == OpponentEvents.OwnClass) return Choose(who + MinotraCalls.OwnClassSpin1, who + MinotraCalls.OwnClassSpin2);
            if (relation == OpponentEvents.FasterClass) return Choose(who + MinotraCalls.FasterClassSpin1, who + MinotraCalls.FasterClassSpin2);
            if (relation == OpponentEvents.SlowerClass) return Choose(who + MinotraCalls.SlowerClassSpin1, who + MinotraCalls.SlowerClassSpin2);
            return Choose(who + MinotraCalls.OtherSpin1, who + MinotraCalls.OtherSpin2);
        }
        // A stopped car of an unlisted relation falls through to the empty result, unlike spins.
        if (kind == MinotraCalls.KindStopped)
        {
            if (relation == OpponentEvents.OwnClass) return Choose(who + MinotraCalls.OwnClassStopped1, MinotraCalls.StoppedOpen + who + MinotraCalls.OwnClassStopped2);
            if (relation == OpponentEvents.FasterClass) return Choose(who + MinotraCalls.FasterClassStopped1, MinotraCalls.StoppedOpen + who + MinotraCalls.FasterClassStopped2);
            if (relation == OpponentEvents.SlowerClass) return who + MinotraCalls.SlowerClassStopped;
        }
        // Kinds other than collision, contact, incident, spin and stopped give empty.
        return MinotraCalls.Empty;
    }

    /// <summary>The opening talk of a session, or the rejoin talk mid-race:
    /// where, how long, conditions, forecast, fuel and tyres.</summary>
    public static string SessionBriefing(SessionBrief b)
    {
        var lines = new List<string>();
        // A blank track adds nothing; otherwise AtTrack leads the name.
        var track = string.IsNullOrWhiteSpace(b.Track) ? MinotraCalls.Empty : MinotraCalls.AtTrack + b.Track;
        // A race counts as underway from one completed lap. The rejoin opening then replaces the
        // session opening, and the closing line is skipped.
        bool raceUnderway = b.Phase == SessionPhases.Race && b.CompletedLaps >= 1;

        if (raceUnderway)
        {
            lines.Add(MinotraCalls.BriefingRejoin);
            // pos uses the position letter and number. left prefers laps left to minutes left and
            // writes both as digits.
            var pos = b.Position <= 0 ? MinotraCalls.Empty : $"{MinotraCalls.PositionLetter}{b.Position}";
            var left = b.LapsLeft <= 0
                ? (b.MinutesLeft <= 0 ? MinotraCalls.Empty : $"{b.MinutesLeft}{MinotraCalls.MinutesLeftTail}")
                : $"{b.LapsLeft}{MinotraCalls.LapsToGoTail}";
            // Position and remainder are joined when both exist. A remainder alone has its first
            // letter upper-cased because it starts the sentence.
            if (pos.Length > 0 && left.Length > 0)
                lines.Add($"{MinotraCalls.YouAre}{pos}{MinotraCalls.Comma}{left}{MinotraCalls.Dot}");
            else if (pos.Length > 0)
                lines.Add(MinotraCalls.YouAre + pos + MinotraCalls.Dot);
            else if (left.Length > 0)
                lines.Add(char.ToUpperInvariant(left[0]) + left[1..] + MinotraCalls.Dot);
        }
        else
        {
            // For a fresh session the length prefers total laps to minutes left; with neither, the
            // opening names only the track.
            var length = b.TotalLaps <= 0
                ? (b.MinutesLeft <= 0 ? MinotraCalls.Empty : $"{b.MinutesLeft}{MinotraCalls.MinutesTail}")
                : $"{b.TotalLaps}{MinotraCalls.LapsTail}";
            string open;
            // Race and qualifying have their own openings. Every other phase takes the practice
            // opening.
            if (b.Phase == SessionPhases.Race)
                open = length.Length <= 0 ? MinotraCalls.BriefingRace + track + MinotraCalls.Dot : $"{MinotraCalls.BriefingRace}{track}{MinotraCalls.Comma}{length}{MinotraCalls.Dot}";
            else if (b.Phase == SessionPhases.Qualifying)
                open = length.Length <= 0 ? MinotraCalls.BriefingQualifying + track + MinotraCalls.Dot : $"{MinotraCalls.BriefingQualifying}{track}{MinotraCalls.Comma}{length}{MinotraCalls.BriefingQualifyingTail}";
            else
                open = length.Length <= 0 ? MinotraCalls.BriefingPractice + track + MinotraCalls.Dot : $"{MinotraCalls.BriefingPractice}{track}{MinotraCalls.Comma}{length}{MinotraCalls.BriefingPracticeTail}";
            lines.Add(open);
        }

        // Wet means rain weather, intensity 3 or more, or a wet or flooded status, matched
        // case-insensitively. TrackStatus must not be null.
        bool wet = b.Weather == MinotraCalls.WeatherRain || b.RainIntensity >= 3
            || b.TrackStatus.Contains(MinotraCalls.StatusWet, StringComparison.OrdinalIgnoreCase)
            || b.TrackStatus.Contains(MinotraCalls.StatusFlooded, StringComparison.OrdinalIgnoreCase);
        // Damp applies only when not wet. It means a damp status, or any rain intensity with
        // weather other than Dry, since && binds tighter than ||.
        bool damp = !wet && (b.TrackStatus.Contains(MinotraCalls.StatusDamp, StringComparison.OrdinalIgnoreCase)
            || b.RainIntensity > 0 && b.Weather != MinotraCalls.Dry);

        string temps;
        // Temperatures above zero are rounded by Whole. Zero or below counts as unknown and is
        // left out.
        if (b.TrackC > 0 && b.AirC > 0)
            temps = $"{MinotraCalls.TrackTempBriefing}{Whole(b.TrackC)}{MinotraCalls.AirTempJoin}{Whole(b.AirC)}";
        else if (b.TrackC > 0)
            temps = $"{MinotraCalls.TrackTempBriefing}{Whole(b.TrackC)}{MinotraCalls.DegreesTail}";
        else if (b.AirC > 0)
            temps = $"{MinotraCalls.AirTempBriefing}{Whole(b.AirC)}{MinotraCalls.DegreesTail}";
        else
            temps = MinotraCalls.Empty;

        // Wet conditions are described by the tyres fitted; damp takes one shared line.
        if (wet)
        {
            lines.Add(b.OnWets
                ? MinotraCalls.WetOnWets + (temps.Length > 0 ? MinotraCalls.Comma + temps : MinotraCalls.Empty) + MinotraCalls.WetOnWetsTail
                : MinotraCalls.WetOnSlicks + (temps.Length > 0 ? MinotraCalls.Comma + temps : MinotraCalls.Empty) + MinotraCalls.WetOnSlicksTail);
        }
        else if (damp)
        {
            lines.Add(MinotraCalls.DampTrack + (temps.Length > 0 ? MinotraCalls.Comma + temps : MinotraCalls.Empty) + MinotraCalls.DampTrackTail);
        }
        else
        {
            // On a dry track the temperature note applies only below 18 or above 45 degrees. A
            // TrackC of zero or less adds no note.
            var tempNote = b.TrackC <= 0 ? MinotraCalls.Empty : b.TrackC < 18 ? MinotraCalls.TrackCold : b.TrackC > 45 ? MinotraCalls.TrackHot : MinotraCalls.Empty;
            var status = StatusWord(b.TrackStatus);
            // Dry is followed by the status word only when StatusWord knows the status.
            var dry = MinotraCalls.Dry + (status.Length > 0 ? MinotraCalls.And + status : MinotraCalls.Empty);
            lines.Add(temps.Length > 0 ? dry + MinotraCalls.Comma + temps + MinotraCalls.Dot : dry + MinotraCalls.Dot);
            if (tempNote.Length > 0) lines.Add(tempNote);
        }

        // It counts as raining now when wet, or when damp with some rain intensity, by operator
        // precedence.
        var forecast = ForecastWords(b.RainIn10Min, b.RainIn30Min, wet || damp && b.RainIntensity > 0, b.Phase);
        if (forecast.Length > 0) lines.Add(forecast);
        else if (!wet && b.Weather == MinotraCalls.WeatherCloudy) lines.Add(MinotraCalls.CloudyNoRain);

        // Fuel laps are truncated, so 7.8 is spoken as 7; under one lap is left out.
        var fuel = b.FuelLaps >= 1 ? $"{MinotraCalls.FuelForLaps}{(int)b.FuelLaps}{MinotraCalls.LapsTail}" : MinotraCalls.Empty;
        // A blank compound, or one equal to CompoundUnknown in any case, is left out.
        var tyres = !string.IsNullOrWhiteSpace(b.Compound) && !b.Compound.Equals(MinotraCalls.CompoundUnknown, StringComparison.OrdinalIgnoreCase)
            ? MinotraCalls.CompoundOn + b.Compound.ToLowerInvariant() + MinotraCalls.CompoundOnTail
            : MinotraCalls.Empty;
        // Fuel and tyres are joined when both exist. Tyres alone use YouAre instead of YouHave.
        if (fuel.Length > 0 && tyres.Length > 0)
            lines.Add($"{MinotraCalls.YouHave}{fuel}{MinotraCalls.Comma}{tyres}{MinotraCalls.Dot}");
        else if (fuel.Length > 0)
            lines.Add(MinotraCalls.YouHave + fuel + MinotraCalls.Dot);
        else if (tyres.Length > 0)
            lines.Add(MinotraCalls.YouAre + tyres + MinotraCalls.Dot);

        // The closing line depends on the phase, with a wet variant only for qualifying.
        if (!raceUnderway)
        {
            if (b.Phase == SessionPhases.Race) lines.Add(MinotraCalls.BriefingRaceClose);
            else if (b.Phase == SessionPhases.Qualifying) lines.Add(wet ? MinotraCalls.BriefingQualifyingWetClose : MinotraCalls.BriefingQualifyingClose);
            else lines.Add(MinotraCalls.BriefingPracticeClose);
        }
        // Empty pieces, such as a blank forecast, are dropped so the join leaves no double spaces.
        return string.Join(MinotraCalls.Space, lines.Where(l => l.Length > 0));
    }

    public static string RainWord(int intensity)
    {
        // Five and above is a storm. 1 to 4 have their own words. Zero or negative is RainNone.
        if (intensity >= 5) return MinotraCalls.RainStorm;
        return intensity switch
        {
            1 => MinotraCalls.RainDrizzle,
            2 => MinotraCalls.RainLight,
            3 => MinotraCalls.RainMedium,
            4 => MinotraCalls.RainHeavy,
            _ => MinotraCalls.RainNone,
        };
    }

    /// <summary>The rain outlook for the next ten and thirty minutes; empty
    /// without a forecast.</summary>
    public static string ForecastWords(int in10, int in30, bool rainingNow, string phase)
    {
        // Both readings negative means there is no forecast. The −1 defaults of SessionBrief lead
        // here.
        if (in10 < 0 && in30 < 0) return MinotraCalls.Empty;
        // While raining, 0 within ten minutes means stopping soon. Otherwise 0 within thirty means
        // stopping later. Anything else means staying.
        if (rainingNow)
        {
            if (in10 == 0) return MinotraCalls.RainStoppingSoon;
            if (in30 == 0) return MinotraCalls.RainStoppingLater;
            return MinotraCalls.RainStaying;
        }
        // Rain within ten minutes is named by intensity, with an extra phrase in qualifying.
        if (in10 > 0)
            return MinotraCalls.HeadsUp + RainWord(in10) + MinotraCalls.RainIn10 + (phase == SessionPhases.Qualifying ? MinotraCalls.RainIn10Qualifying : MinotraCalls.Empty);
        if (in30 > 0)
            return MinotraCalls.RainIn30 + RainWord(in30) + MinotraCalls.RainIn30Tail + (phase == SessionPhases.Qualifying ? MinotraCalls.RainIn30Qualifying : MinotraCalls.Empty);
        // The no-rain line covers both readings at zero, and one reading negative with the other
        // not positive.
        return MinotraCalls.NoRainForecast;
    }

    /// <summary>A change in the rain forecast worth calling, against the
    /// previous read; empty when nothing changed.</summary>
    public static string RainForecastCall(int in10, int in30, int was10, int was30, bool rainingNow, bool isRace, int? boxLap)
    {
        // This reacts to changes only: new rain within ten minutes when the last read had none. A
        // race with a known box lap adds the lap. Otherwise intensity 2 or less takes the light
        // tail.
        if (!rainingNow && in10 > 0 && was10 <= 0)
        {
            var line = MinotraCalls.RainComing + RainWord(in10) + MinotraCalls.RainComingTail;
            if (isRace && boxLap is { } lap) return line + MinotraCalls.BoxOnLap + NumberWords(lap) + MinotraCalls.Dot;
            if (in10 <= 2) return line + MinotraCalls.RainComingLight;
            return line + MinotraCalls.RainComingHeavy;
        }
        // Rain appearing within thirty minutes is called only when none is due within ten and none
        // was in the last read.
        if (!rainingNow && in10 <= 0 && in30 > 0 && was30 <= 0)
            return MinotraCalls.RainLater + RainWord(in30) + MinotraCalls.RainLaterTail;
        // Rain growing from intensity 1–2 to above 2 within ten minutes is called, with the box
        // lap in a race.
        if (!rainingNow && in10 > 2 && was10 > 0 && was10 <= 2)
            return MinotraCalls.RainHarder + RainWord(in10) + MinotraCalls.RainHarderTail
                + (isRace && boxLap is { } box ? MinotraCalls.RainHarderBox + NumberWords(box) + MinotraCalls.RainHarderBoxTail : MinotraCalls.Empty);
        // While raining, a drop to 0 within ten minutes from a positive read is called as the rain
        // ending.
        if (rainingNow && in10 == 0 && was10 > 0)
            return MinotraCalls.RainEnding;
        // Unchanged readings give empty, so repeated reads stay silent.
        return MinotraCalls.Empty;
    }

    /// <summary>The track status as spoken after "dry"; empty for others.</summary>
    static string StatusWord(string status)
    {
        // The status is trimmed and upper-cased before the comparison, so only all-upper-case keys
        // can ever match.
        var key = status.Trim().ToUpperInvariant();
        if (key == MinotraCalls.StatusGreen) return MinotraCalls.StatusGreenWord;
        if (key == MinotraCalls.StatusFast) return MinotraCalls.StatusFastWord;
        if (key == MinotraCalls.StatusOptimum) return MinotraCalls.StatusOptimumWord;
        if (key == MinotraCalls.StatusDusty) return MinotraCalls.StatusDustyWord;
        return MinotraCalls.Empty;
    }

    /// <summary>A rival's undercut or overcut threat, named by surname.</summary>
    public static string Overcut(string rival)
    {
        // A blank rival takes RivalUnnamed; otherwise only the surname is spoken.
        var who = string.IsNullOrWhiteSpace(rival) ? MinotraCalls.RivalUnnamed : Surname(rival);
        return Choose(who + MinotraCalls.Overcut1Tail, who + MinotraCalls.Overcut2Tail);
    }

    /// <summary>Every lap in full: the time against the best, the race story
    /// and, at whole laps, the laps of fuel left.</summary>
    public static string LapReport(int lastMs, int bestMs, bool newBest,
        bool isRace, int position, int posDelta, float gapAhead, float? fuelLaps,
        float gapBehind = 0, float aheadRate = 0, float behindRate = 0)
    {
        // The report opens with the lap line and may add the race story and the fuel laps. Each
        // piece is capitalised at the join.
        var lines = new List<string>();
        var last = SpokenLapTime(lastMs);
        // deltaS is the gap to the best in seconds, or 0 without a best. Example: 93,400 ms
        // against 92,800 ms gives 0.6.
        float deltaS = bestMs > 0 ? (lastMs - bestMs) / 1000f : 0f;
        // Branch order matters. A new best comes first. Then no best or a lap at or under the
        // best. Then within 0.15 s, under 1 s (tenths), under 3 s (seconds), and anything else.
        // Example: 0.6 gives Tenths 6, so DigitWord(6) plus TenthsWord.
        if (newBest)
            lines.Add(Choose(
                MinotraCalls.NewBest1 + last + MinotraCalls.NewBest1Tail,
                last + MinotraCalls.NewBest2Tail,
                MinotraCalls.NewBest3 + last + MinotraCalls.NewBest3Tail,
                MinotraCalls.LapOpener + last + MinotraCalls.NewBest4Tail,
                MinotraCalls.NewBest5 + last + MinotraCalls.NewBest5Tail));
        else if (bestMs <= 0 || lastMs <= bestMs)
            lines.Add(Choose(
                last + MinotraCalls.MatchTail,
                MinotraCalls.EqualBest2 + last + MinotraCalls.Dot,
                MinotraCalls.LapOpener + last + MinotraCalls.Dot,
                MinotraCalls.EqualBest4 + last + MinotraCalls.Dot,
                last + MinotraCalls.EqualBest5Tail));
        else if (deltaS < 0.15f)
            lines.Add(Choose(last + MinotraCalls.NearBest1Tail, last + MinotraCalls.NearBest2Tail, last + MinotraCalls.NearBest3Tail, MinotraCalls.LapOpener + last + MinotraCalls.NearBest4Tail, last + MinotraCalls.NearBest5Tail));
        else if (deltaS < 1)
            lines.Add(Choose(
                last + MinotraCalls.TenthsOff1 + Tenths(deltaS) + MinotraCalls.TenthsOff1Tail,
                last + MinotraCalls.LapDown + Tenths(deltaS) + MinotraCalls.OffTheBestTail,
                last + MinotraCalls.LapOffBy + Tenths(deltaS) + MinotraCalls.TenthsOff3Tail,
                $"{MinotraCalls.LapOpener}{last}{MinotraCalls.TenthsOff4}{Tenths(deltaS)}{MinotraCalls.TenthsOff4Tail}",
                last + MinotraCalls.TenthsOff5 + Tenths(deltaS) + MinotraCalls.TenthsOff5Tail));
        else if (deltaS < 3)
            lines.Add(Choose(
                last + MinotraCalls.Comma + SecondsWords(deltaS) + MinotraCalls.OffTheBestTail,
                last + MinotraCalls.SecondsOff2 + SecondsWords(deltaS) + MinotraCalls.MatchTail,
                last + MinotraCalls.LapOffBy + SecondsWords(deltaS) + MinotraCalls.SecondsOff3Tail,
                $"{MinotraCalls.SecondsOff4}{last}{MinotraCalls.LapDown}{SecondsWords(deltaS)}{MinotraCalls.SecondsOff4Tail}",
                last + MinotraCalls.SecondsOff5 + SecondsWords(deltaS) + MinotraCalls.OffPbTail));
        else
            lines.Add(Choose(
                last + MinotraCalls.FarOff1 + SecondsWords(deltaS) + MinotraCalls.FarOff1Tail,
                last + MinotraCalls.FarOff2Tail,
                last + MinotraCalls.FarOff3Tail,
                MinotraCalls.LapOpener + last + MinotraCalls.FarOff4Tail,
                last + MinotraCalls.FarOff5Tail));

        // The race story is added only in a race with a known position, and only when it is not
        // empty.
        if (isRace && position > 0)
        {
            var story = RaceStory(position, posDelta, gapAhead, gapBehind, aheadRate, behindRate);
            if (story.Length > 0) lines.Add(story);
        }

        // Fuel is floored. 1 or less, including under one lap, gives the last-lap line, and 2 to 3
        // are counted in words. Above 3 in a race, only even counts or 6 and under are spoken, so
        // 9 is silent and 8 is said. Outside a race every lap is spoken.
        if (fuelLaps is { } f && f > 0)
        {
            int whole = (int)Math.Floor(f);
            if (whole <= 1)
                lines.Add(MinotraCalls.FuelLastLap);
            else if (whole <= 3)
                lines.Add(Choose(MinotraCalls.FuelFewLaps1 + CountWord(whole) + MinotraCalls.FuelFewLaps1Tail, MinotraCalls.FuelFewLaps2 + CountWord(whole) + MinotraCalls.FuelFewLaps2Tail));
            else if (!isRace || whole % 2 == 0 || whole <= 6)
                lines.Add(Choose($"{MinotraCalls.FuelLaps1}{whole}{MinotraCalls.FuelLaps1Tail}", $"{MinotraCalls.FuelLaps2}{whole}{MinotraCalls.LapsLeftTail}"));
        }
        // The first letter of each piece is upper-cased; an empty piece passes through unchanged.
        return string.Join(MinotraCalls.Space, lines.Select(l => l.Length > 0 ? char.ToUpperInvariant(l[0]) + l[1..] : l));
    }

    /// <summary>
    /// What changed on track this lap: a place gained or lost, and the cars
    /// close ahead and behind and whether they are coming or going. Empty
    /// when nothing happened, so the basic lap line speaks alone.
    /// </summary>
    public static string RaceStory(int position, int posDelta, float gapAhead, float gapBehind,
        float aheadRate = 0, float behindRate = 0)
    {
        // Close means 0.2 to under 1.5 s ahead, or 0.2 to under 1 s behind. A positive rate means
        // the gap is shrinking, by how movingIn and closingBehind use it. The rate flags look up
        // to 6 s ahead and 3 s behind, with at least 0.15 s a lap.
        bool caughtAhead = gapAhead >= 0.2f && gapAhead < 1.5f;
        bool caughtBehind = gapBehind >= 0.2f && gapBehind < 1f;
        bool movingIn = gapAhead > 0 && gapAhead < 6 && aheadRate >= 0.15f;
        bool openingAhead = gapAhead > 0 && gapAhead < 6 && aheadRate <= -0.15f;
        bool closingBehind = gapBehind > 0 && gapBehind < 3 && behindRate >= 0.15f;
        bool openingBehind = gapBehind > 0 && gapBehind < 3 && behindRate <= -0.15f;
        // Both gap phrases are built up front, even when the branch taken uses neither.
        var catchUp = SpokenGap(gapAhead);
        var threat = SpokenGap(gapBehind);

        // A gain of more than one place uses CountWord, so 2 becomes a word and 4 a digit.
        // Example: posDelta 2 at P4 gives the position letter with 4 and up places two. Zero gives
        // empty.
        var gained = posDelta switch
        {
            > 1 => $"{MinotraCalls.PositionLetter}{position}{MinotraCalls.UpPlaces}{CountWord(posDelta)}",
            1 => $"{MinotraCalls.UpTo}{position}",
            -1 => $"{MinotraCalls.DownTo}{position}",
            < -1 => $"{MinotraCalls.DownToMany}{position}{MinotraCalls.DownPlaces}{CountWord(-posDelta)}",
            _ => MinotraCalls.Empty,
        };

        // After a gain, a threat from behind takes precedence over a chase ahead.
        if (posDelta > 0)
        {
            if (caughtBehind || closingBehind) return Choose(gained + MinotraCalls.GainedThreat1 + threat + MinotraCalls.GainedThreat1Tail, gained + MinotraCalls.GainedThreat2 + threat + MinotraCalls.GainedThreat2Tail);
            if (caughtAhead || movingIn) return Choose(gained + MinotraCalls.GainedChase1 + catchUp + MinotraCalls.GainedChase1Tail, gained + MinotraCalls.GainedChase2 + catchUp + MinotraCalls.GainedChase2Tail);
            return Choose(gained + MinotraCalls.Gained1Tail, gained + MinotraCalls.Gained2Tail);
        }
        // After a loss, only the static close flags are checked, not the rates.
        if (posDelta < 0)
        {
            if (caughtBehind) return Choose(gained + MinotraCalls.LostThreat1 + threat + MinotraCalls.LostThreat1Tail, gained + MinotraCalls.LostThreat2 + threat + MinotraCalls.LostThreat2Tail);
            if (caughtAhead) return Choose(gained + MinotraCalls.LostChase1 + catchUp + MinotraCalls.LostChase1Tail, gained + MinotraCalls.LostChase2 + catchUp + MinotraCalls.LostChase2Tail);
            return Choose(gained + MinotraCalls.Lost1Tail, gained + MinotraCalls.Lost2Tail);
        }

        // With no change in position, the priority order is: sandwiched, closing on the car ahead,
        // caught from behind by rate, close behind, close ahead, then gaps opening.
        if (caughtAhead && caughtBehind)
            return Choose($"{MinotraCalls.Sandwich1}{catchUp}{MinotraCalls.Sandwich1Mid}{threat}{MinotraCalls.Sandwich1Tail}", $"{MinotraCalls.Sandwich2}{catchUp}{MinotraCalls.Sandwich2Mid}{threat}{MinotraCalls.Sandwich2Tail}");
        if (movingIn)
            return Choose($"{MinotraCalls.Closing1}{SpokenGap(aheadRate)}{MinotraCalls.Closing1Mid}{catchUp}{MinotraCalls.Closing1Tail}", $"{MinotraCalls.Closing2}{catchUp}{MinotraCalls.Closing2Mid}{SpokenGap(aheadRate)}{MinotraCalls.Closing2Tail}");
        if (closingBehind)
            return Choose($"{MinotraCalls.Caught1}{threat}{MinotraCalls.Caught1Mid}{SpokenGap(behindRate)}{MinotraCalls.Caught1Tail}", $"{MinotraCalls.Caught2}{threat}{MinotraCalls.Caught2Mid}{SpokenGap(behindRate)}{MinotraCalls.Caught2Tail}");
        if (caughtBehind) return Choose(MinotraCalls.Behind1 + threat + MinotraCalls.Behind1Tail, MinotraCalls.Behind2 + threat + MinotraCalls.Behind2Tail);
        if (caughtAhead) return Choose(MinotraCalls.Ahead1 + catchUp + MinotraCalls.Ahead1Tail, MinotraCalls.YouAre + catchUp + MinotraCalls.Ahead2Tail);
        // Opening rates are negative, so they are negated before SpokenGap. Example: −0.3 becomes
        // 0.3, and Tenths gives three tenths.
        if (openingAhead) return Choose(MinotraCalls.AheadAway + SpokenGap(-aheadRate) + MinotraCalls.AheadAwayTail, MinotraCalls.AheadAway2);
        if (openingBehind) return Choose(MinotraCalls.BehindDropping + SpokenGap(-behindRate) + MinotraCalls.BehindDroppingTail, MinotraCalls.BehindDropping2);
        return MinotraCalls.Empty;
    }

    /// <summary>
    /// A gap as spoken: nothing worth a number under fifteen hundredths,
    /// tenths under a second, seconds above.
    /// </summary>
    public static string SpokenGap(float seconds) =>
        seconds < 0.15f ? MinotraCalls.NoGap
        : seconds < 0.95f ? Tenths(seconds)
        : SecondsWords(seconds);

    /// <summary>
    /// The clamp keeps the output between one and nine tenths, so 0.02 still says one tenth and
    /// 0.97 says nine. SpokenGap sends only values from 0.15 to under 0.95, which round to 2
    /// through 9. Five and one have their own words.
    /// </summary>
    public static string Tenths(float seconds) => Math.Clamp((int)Math.Round(seconds * 10), 1, 9) switch
    {
        5 => MinotraCalls.PointFive,
        1 => MinotraCalls.PointOne,
        var k => DigitWord(k) + MinotraCalls.TenthsWord,
    };

    /// <summary>
    /// SecondsWords rounds to a tenth and speaks the whole and tenth, with fixed words for one and
    /// one and a half.
    /// </summary>
    public static string SecondsWords(float seconds)
    {
        // Round once, at the tenth; the whole and the tenth both come off
        // the rounded value.
        var rounded = Math.Round(seconds, 1);
        // The 0.05 tolerance absorbs floating error in the rounded double, so 0.96 and 1.04 both
        // round to 1.0 and take OneSecond.
        if (Math.Abs(rounded - 1.0) < 0.05) return MinotraCalls.OneSecond;
        if (Math.Abs(rounded - 1.5) < 0.05) return MinotraCalls.OneAndAHalfSeconds;
        // The cast truncates, which is correct here because the value is already rounded. Example:
        // 2.46 becomes 2.5, so whole is 2 and dec is 5. 3.04 becomes 3.0, which takes the
        // whole-seconds form.
        var whole = (int)rounded;
        var dec = (int)Math.Round((rounded - whole) * 10);
        return dec == 0 ? NumberWords(whole) + MinotraCalls.SecondsWord
            : NumberWords(whole) + MinotraCalls.Point + NumberWords(dec) + MinotraCalls.SecondsWord;
    }

    /// <summary>The game's radio messages, rephrased for the voice by kind;
    /// other kinds verbatim.</summary>
    public static string Radio(string kind, string message)
    {
        // Capture returns null when there is no match. On a match it returns group 1, or empty
        // when the pattern has no group.
        string? Capture(string pattern)
        {
            var match = Regex.Match(message, pattern);
            if (!match.Success) return null;
            return match.Groups.Count > 1 ? match.Groups[1].Value : MinotraCalls.Empty;
        }

        // Checks run in order, and the first marker found wins. The silent marker suppresses the
        // call entirely. Unmatched track info also gives empty, not the raw message.
        if (kind == RadioKinds.TrackInfo)
        {
            if (message.Contains(MinotraCalls.TrackInfoSilent)) return MinotraCalls.Empty;
            if (message.Contains(MinotraCalls.TrackInfoA))
                return Choose(MinotraCalls.TrackInfoA1, MinotraCalls.TrackInfoA2);
            if (message.Contains(MinotraCalls.TrackInfoB)) return MinotraCalls.TrackInfoBLine;
            var place = Capture(MinotraCalls.TrackInfoPlacePattern);
            if (place != null) return Choose(MinotraCalls.TrackInfoPlace1 + place + MinotraCalls.TrackInfoPlace1Tail, MinotraCalls.TrackInfoPlace2 + place + MinotraCalls.TrackInfoPlace2Tail);
            return MinotraCalls.Empty;
        }

        if (kind == RadioKinds.Damage)
        {
            // Wheel-off reads its corners after the same marker it tests. Puncture tests one
            // constant but reads after DamagePunctureMarker.
            if (message.Contains(MinotraCalls.DamageWheelOff)) return WheelOffCall(After(message, MinotraCalls.DamageWheelOff));
            if (message.Contains(MinotraCalls.DamagePuncture)) return PunctureCall(After(message, MinotraCalls.DamagePunctureMarker));
            if (message.Contains(MinotraCalls.DamageA)) return MinotraCalls.DamageALine;
            if (message.Contains(MinotraCalls.DamageB)) return MinotraCalls.DamageBLine;
            if (message.Contains(MinotraCalls.DamageC)) return MinotraCalls.DamageCLine;
            if (message.Contains(MinotraCalls.DamageD)) return MinotraCalls.DamageDLine;
            // Unmatched damage gets a report opening followed by the cleaned message summary.
            return Choose(MinotraCalls.DamageReport, MinotraCalls.DamageReport2) + Summary(message);
        }

        if (kind == RadioKinds.Flag)
        {
            // A and B are checked first. A message without C then gets the other line, so
            // FlagCLine is reached only when C is present and A and B are not.
            if (message.Contains(MinotraCalls.FlagA)) return MinotraCalls.FlagALine;
            if (message.Contains(MinotraCalls.FlagB)) return MinotraCalls.FlagBLine;
            if (!message.Contains(MinotraCalls.FlagC)) return MinotraCalls.FlagOtherLine;
            return MinotraCalls.FlagCLine;
        }

        if (kind == RadioKinds.Penalty)
        {
            // The extra and within-laps phrases are appended only when the penalty pattern
            // matches. An unmatched message returns just its summary.
            var extra = message.Contains(MinotraCalls.PenaltyExtra) ? MinotraCalls.PenaltyExtraLine : MinotraCalls.Empty;
            var within = Regex.Match(message, MinotraCalls.PenaltyWithinPattern);
            var serve = within.Success ? MinotraCalls.PenaltyWithin + within.Groups[1].Value + MinotraCalls.PenaltyWithinTail : MinotraCalls.Empty;
            // Group 1 and group 2 of the penalty pattern fill the penalty and its reason.
            var penalty = Regex.Match(message, MinotraCalls.PenaltyPattern);
            if (penalty.Success)
                return Choose(
                    $"{MinotraCalls.Penalty1}{penalty.Groups[1].Value}{MinotraCalls.PenaltyFor}{penalty.Groups[2].Value}{MinotraCalls.Dot}",
                    $"{MinotraCalls.Penalty2}{penalty.Groups[1].Value}{MinotraCalls.PenaltyFor}{penalty.Groups[2].Value}{MinotraCalls.Penalty2Tail}") + extra + serve;
            return Summary(message);
        }

        if (kind == RadioKinds.Steward)
        {
            // A pattern match wins. Otherwise a message without an em dash gets the plain line,
            // and one with a dash gets the note plus the text after it.
            var reason = Capture(MinotraCalls.StewardPattern);
            if (reason != null) return Choose(MinotraCalls.Steward1 + reason + MinotraCalls.LapsLeftTail, MinotraCalls.Steward2 + reason + MinotraCalls.Steward2Tail);
            if (!message.Contains('—')) return MinotraCalls.StewardPlain;
            return MinotraCalls.StewardNote + Summary(message);
        }

        if (kind == RadioKinds.Service)
        {
            // The opening is chosen by how the message starts; anything else takes ServiceOther.
            var service = message.StartsWith(MinotraCalls.ServiceA) ? MinotraCalls.ServiceALine
                : message.StartsWith(MinotraCalls.ServiceB) ? Choose(MinotraCalls.ServiceB1, MinotraCalls.ServiceB2, MinotraCalls.ServiceB3)
                : MinotraCalls.ServiceOther;
            var lapsMatch = Regex.Match(message, MinotraCalls.ServiceLapsPattern);
            var laps = lapsMatch.Success ? MinotraCalls.ServiceWithin + lapsMatch.Groups[1].Value + MinotraCalls.LapsTail : MinotraCalls.Empty;
            string tail;
            // When done, the tail depends only on whether a laps phrase exists. Otherwise the
            // matched item decides the tail, with ServiceWhatKey getting its own line.
            if (message.Contains(MinotraCalls.ServiceDone))
                tail = laps.Length > 0 ? MinotraCalls.ServiceDoneAfterLaps : MinotraCalls.ServiceDoneLine;
            else
            {
                var what = Regex.Match(message, MinotraCalls.ServiceWhatPattern);
                tail = what.Success
                    ? (laps.Length > 0 ? MinotraCalls.Comma : MinotraCalls.Space) + (what.Groups[1].Value == MinotraCalls.ServiceWhatKey ? MinotraCalls.ServiceWhatKeyLine : what.Groups[1].Value + MinotraCalls.ServiceWhatTail)
                    : laps.Length > 0 ? MinotraCalls.Dot : MinotraCalls.Empty;
            }
            // Laps and tail are joined; an empty body leaves the opening alone.
            var body = laps + tail;
            return service + (body.Length > 0 ? body : MinotraCalls.Empty);
        }

        if (kind == RadioKinds.Countdown) return Choose(MinotraCalls.Countdown1, MinotraCalls.Countdown2);
        if (kind == RadioKinds.Start) return Choose(MinotraCalls.Start1, MinotraCalls.Start2);
        if (kind == RadioKinds.Weather) return MinotraCalls.WeatherLine;

        // Kinds not handled above are spoken verbatim.
        return message;
    }

    /// <summary>
    /// The message after its dash, capitalised and closed with a full stop.
    /// </summary>
    static string Summary(string message)
    {
        // Takes the text after the first em dash, or the whole message without one, trimmed.
        // Example: "X — slow down" gives "Slow down" followed by Dot. Text already ending in a
        // period gets no Dot.
        int dash = message.IndexOf('—');
        string text = (dash >= 0 ? message[(dash + 1)..] : message).Trim();
        return text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] + (text.EndsWith('.') ? MinotraCalls.Empty : MinotraCalls.Dot) : MinotraCalls.Empty;
    }

    /// <summary>Off the best lap: tenths under a second, the number above.</summary>
    public static string OffBest(float seconds)
    {
        // Under a tenth counts as on the best. Under 0.95 the tenths are rounded, so 0.34 gives
        // three with the plural ending. 0.5 has its own wording. From 0.95 up the number is
        // formatted with OneDecimal.
        if (seconds < 0.1f) return MinotraCalls.OnTheBest;
        if (seconds < 0.95f)
        {
            int t = (int)Math.Round(seconds * 10);
            if (t == 5) return MinotraCalls.HalfASecondOff;
            return DigitWord(t) + MinotraCalls.OffBestTenth + (t == 1 ? MinotraCalls.Empty : MinotraCalls.PluralS) + MinotraCalls.OffBestTail;
        }
        return $"{seconds.ToString(MinotraCalls.OneDecimal)}{MinotraCalls.OffBestSeconds}";
    }

    /// <summary>A lap time as spoken: minutes, seconds and tenths.</summary>
    public static string SpokenLapTime(int ms)
    {
        // Example: 92,400 ms is one minute, 32 seconds and 400 ms, so tenths is 4. Milliseconds
        // divided by 100 truncates, so 92,470 ms also gives 4.
        var ts = TimeSpan.FromMilliseconds(ms);
        var tenths = ts.Milliseconds / 100;
        // Seconds under ten take LeadingZero in the minutes form, so 65,000 ms speaks one,
        // LeadingZero five, FlatTail. Exactly 60,000 ms takes ExactMinute instead.
        var seconds = ts.Seconds < 10 ? MinotraCalls.LeadingZero + NumberWords(ts.Seconds) : NumberWords(ts.Seconds);
        var dec = tenths == 0 ? MinotraCalls.FlatTail : MinotraCalls.Point + NumberWords(tenths);
        // TotalMinutes keeps times over an hour in minutes. Under a minute only the seconds are
        // spoken, without the leading zero.
        return ts.Minutes > 0
            ? NumberWords((int)ts.TotalMinutes) + MinotraCalls.Space + (ts.Seconds == 0 ? MinotraCalls.ExactMinute : seconds) + dec
            : NumberWords(ts.Seconds) + dec;
    }

    /// <summary>Words for 0-99, digits above that.</summary>
    public static string NumberWords(int n)
    {
        // Negative numbers and numbers over 99 are returned as digits.
        if (n < 0 || n > 99) return n.ToString();
        if (n < 20) return Units[n];
        // Example: 47 gives TensWords[4], the hyphen, then Units[7]. 40 returns TensWords[4]
        // alone.
        if (n % 10 != 0) return TensWords[n / 10] + MinotraCalls.NumberHyphen + Units[n % 10];
        return TensWords[n / 10];
    }

    /// <summary>One to three in words, larger counts as digits.</summary>
    static string CountWord(int count) => count switch
    {
        3 => MinotraCalls.Three,
        2 => MinotraCalls.Two,
        1 => MinotraCalls.One,
        _ => count.ToString(),
    };

    /// <summary>
    /// Zero, five and values above nine fall to digits. Tenths and OffBest, the callers here,
    /// handle five before calling this.
    /// </summary>
    static string DigitWord(int v) => v switch
    {
        1 => MinotraCalls.One,
        2 => MinotraCalls.Two,
        3 => MinotraCalls.Three,
        4 => MinotraCalls.Four,
        6 => MinotraCalls.Six,
        7 => MinotraCalls.Seven,
        8 => MinotraCalls.Eight,
        9 => MinotraCalls.Nine,
        _ => v.ToString(),
    };

    /// <summary>The last word of a name, or the whole name when it is one word.</summary>
    static string Surname(string name)
    {
        // A single word returns the trimmed name itself. Callers check for blank names before
        // calling.
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 1 ? parts[^1] : name.Trim();
    }

    /// <summary>
    /// Indexed by the value 0 to 19, so the entry order must follow the numbers.
    /// </summary>
    static readonly string[] Units =
    {
        MinotraCalls.Zero, MinotraCalls.One, MinotraCalls.Two, MinotraCalls.Three, MinotraCalls.Four, MinotraCalls.Five, MinotraCalls.Six, MinotraCalls.Seven, MinotraCalls.Eight, MinotraCalls.Nine, MinotraCalls.Ten, MinotraCalls.Eleven, MinotraCalls.Twelve, MinotraCalls.Thirteen, MinotraCalls.Fourteen, MinotraCalls.Fifteen, MinotraCalls.Sixteen, MinotraCalls.Seventeen, MinotraCalls.Eighteen, MinotraCalls.Nineteen,
    };
    /// <summary>
    /// Indexed by the tens digit. Slots 0 and 1 are never read, since NumberWords handles values
    /// under 20 through Units.
    /// </summary>
    static readonly string[] TensWords =
        { MinotraCalls.Empty, MinotraCalls.Empty, MinotraCalls.Twenty, MinotraCalls.Thirty, MinotraCalls.Forty, MinotraCalls.Fifty, MinotraCalls.Sixty, MinotraCalls.Seventy, MinotraCalls.Eighty, MinotraCalls.Ninety };

    /// <summary>
    /// Math.Round rounds exact halves to even, so 24.5 gives 24 and 25.5 gives 26.
    /// </summary>
    internal static int Whole(float value) => (int)Math.Round(value);

    /// <summary>Everything an opening talk needs, as plain facts.</summary>
    public sealed record SessionBrief(
        string Phase, string Track,
        int TotalLaps, int MinutesLeft, int LapsLeft, int CompletedLaps, int Position,
        float AirC, float TrackC, string Weather, int RainIntensity, string TrackStatus,
        bool OnWets, float FuelLaps, string Compound,
        int RainIn10Min = -1, int RainIn30Min = -1);
}
