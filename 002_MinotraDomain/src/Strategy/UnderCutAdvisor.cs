namespace Minotra.Domain.Strategy;

// Evaluates the "pit now" call — the undercut rule:
// undercut = (delta lost in our pit stop) < ((rival pit delta) − (our fresh-tyre delta)) for the
// laps of the window. Pure math.
public static class UnderCutAdvisor
{
    /// <summary>
    /// Does it pay to pit right now? Positive net means the undercut gains time under the
    /// given assumptions: pitting now costs <c>gapToAheadSeconds</c> (the pit delta, i.e. the
    /// gap we'd come out with), while we win <c>rivalPitsInLaps × freshTyreDeltaPerLap</c>
    /// back on the way (window = laps until the rival's own planned box).
    /// </summary>
    public static UnderCutAdvice Evaluate(float gapToAheadSeconds, int rivalPitsInLaps, float freshTyreDeltaPerLap)
    {
        // Zero or negative inputs never give a confident call. The reported gain is the negated
        // gap and the other fields are clamped to zero.
        if (gapToAheadSeconds <= 0f || rivalPitsInLaps <= 0 || freshTyreDeltaPerLap <= 0f)
            return new UnderCutAdvice(
                UndercutAvailable: false,
                ExpectedGainSeconds: -gapToAheadSeconds,
                RivalPitsInLaps: Math.Max(0, rivalPitsInLaps),
                FreshTyreDeltaPerLap: Math.Max(0f, freshTyreDeltaPerLap));

        // Example: a rival box in 4 laps at 0.6 s/lap wins back 2.4 s. Against a 1.8 s gap, net is
        // +0.6 and the call is confident.
        var net = rivalPitsInLaps * freshTyreDeltaPerLap - gapToAheadSeconds;
        return new UnderCutAdvice(net > 0f, net, rivalPitsInLaps, freshTyreDeltaPerLap);
    }

    /// <summary>
    /// Crossover form: pitting now wins iff the rival's degradation over the window, less our
    /// own fresh-tyre degradation, outweighs the gap. Closed form: break-even at
    /// t = (rivalDeg·w(w+1)/2 − ourFreshDeg·w(w−1)/2)·traffic.
    /// </summary>
    public static UnderCutAdvice EvaluateCrossover(float gapToAheadSeconds, int rivalPitsInLaps, float rivalDegPerLap,
        float ourFreshDegPerLap = 0f, float trafficFactor = 1f)
    {
        if (gapToAheadSeconds <= 0f || rivalPitsInLaps <= 0 || rivalDegPerLap <= 0f)
            return new UnderCutAdvice(false, -gapToAheadSeconds, Math.Max(0, rivalPitsInLaps), Math.Max(0f, rivalDegPerLap));
        var w = rivalPitsInLaps;
        // Example: w = 3, rival deg 0.2, our deg 0.1 gives 1.2 − 0.3 = 0.9 s before traffic. A
        // negative traffic factor counts as zero, so net becomes −gap.
        var breakEven = (rivalDegPerLap * w * (w + 1f) / 2f - ourFreshDegPerLap * w * (w - 1f) / 2f)
            * Math.Max(0f, trafficFactor);
        var net = breakEven - gapToAheadSeconds;
        return new UnderCutAdvice(net > 0f, net, rivalPitsInLaps, rivalDegPerLap);
    }

    /// <summary>
    /// Overcut displacement assessment at each lap end: the rival's pit delta left over after
    /// the degradation we paid staying out. This is an assessment line, not a predictor.
    /// </summary>
    public static float EvaluateOvercut(float rivalPitDeltaSeconds, int lapsStayedOut, float ourDegPerLap)
    {
        if (rivalPitDeltaSeconds <= 0f || lapsStayedOut <= 0)
            return 0f;
        // Example: a 20 s rival delta after 3 laps at 0.5 s/lap leaves 18.5 s. Negative
        // degradation counts as zero.
        return rivalPitDeltaSeconds - lapsStayedOut * Math.Max(0f, ourDegPerLap);
    }

    /// <summary>A "box now" call means box next lap, inside the window; with no
    /// window computed, box at the earliest opportunity (next lap).</summary>
    public static int ClampBoxLap(int currentLap, int? windowOpen, int? windowClose)
    {
        var earliest = currentLap + 1;
        // Example: on lap 10 with a 14–18 window this gives 14. The close lap caps the result even
        // when it is earlier than the next lap: lap 10 with a 5–8 window gives 8.
        return Math.Min(Math.Max(earliest, windowOpen ?? earliest), windowClose ?? int.MaxValue);
    }

    /// <summary>Priority compose: rain and slick calls first, then the mode's own calls. In a
    /// race the REQUIRED calls (fuel limiter, worn tyres) rank above the caution, tyre-cliff,
    /// undercut and window calls.</summary>
    public static StrategyCall Compose(CallInputs i)
    {
        // Rain and slick calls come first in every mode, ahead of fuel and tyres.
        if (i.RainOnSlicks)
            return new StrategyCall(Lit.CommandBox, Lit.RainOnSlicksCall);
        if (i.BoxForSlicks)
            return new StrategyCall(Lit.CommandBox, Lit.BoxForSlicksCall);

        // Outside a race there are no fuel or tyre squeezes to manage, so the flow calls go
        // quiet: only the hard fuel and tyre warnings still speak.
        if (i.Mode != Lit.ModeRace)
        {
            // Outside a race the fuel box fires only with more than zero and at most one lap of
            // fuel left, and only when a stop is needed.
            if (i.LapsOfFuelLeft > 0 && i.LapsOfFuelLeft <= 1 && i.StopNeeded)
                return new StrategyCall(Lit.CommandBox, Lit.BoxNowForFuelCall + i.Limiter + Lit.QualifyStopBoxSuffix);
            if (i.TyreWorn is >= 0.9f)
                return new StrategyCall(Lit.CommandBox, Lit.TyreEndOfLifeCall);
            // Zero or negative laps of fuel get the cliff wording instead of a lap count.
            var quiet = i.LapsOfFuelLeft <= 0
                ? i.Limiter + Lit.FuelCliffSuffix
                : $"{i.LapsOfFuelLeft}{Lit.LapsLeftFuelVerb}{i.Limiter}";
            return new StrategyCall(Lit.TimeInCommand, i.Mode == Lit.ModeQualifying
                ? Lit.QualifyBalanceCall + quiet
                : Lit.PracticeQuietCall + quiet);
        }

        // One clear instruction at a time, in this ranking: limiter-critical > required >
        // beneficial > hold.
        if (i.StopNeeded && i.LapsOfFuelLeft <= 2)
        {
            // More than one lap gives a count, exactly one gives the last-lap wording, and zero or
            // less is past the cliff.
            var limiterCall = i.LapsOfFuelLeft switch
            {
                > 1 => $"{i.LapsOfFuelLeft}{Lit.LapsLeftFuelVerb}{i.Limiter}{Lit.BeforeTyreCliffSuffix}",
                1 => Lit.LimiterOneLeft + i.Limiter + Lit.BeforeTyreCliffSuffix,
                _ => i.Limiter + Lit.BeyondTyreCliffSuffix,
            };
            return new StrategyCall(Lit.CommandBox, Lit.TyreCliffCommand + limiterCall);
        }
        // The order matters here. Wear of 0.9 outranks a caution box, and 0.8 only asks for a box
        // next lap after the caution.
        if (i.TyreWorn is >= 0.9f)
            return new StrategyCall(Lit.CommandBox, Lit.TyreWornOutCall);
        if (i.CautionBox)
            return new StrategyCall(Lit.CommandBox, Lit.CautionBoxCall);
        if (i.PaceEolImminent || i.TyreWorn is >= 0.8f)
            return new StrategyCall(Lit.CommandBoxNext, Lit.BoxForTyreCliffCall);

        // An undercut is called only when it is confident and the gain is present and positive.
        // Its box lap is kept inside the fuel window.
        if (i.UndercutConfident && i.UndercutGainSeconds is { } gain && gain > 0f)
        {
            var undercutLap = ClampBoxLap(i.CurrentLap, i.FuelWindowOpenLap, i.FuelWindowCloseLap);
            var undercutRival = i.RivalName ?? Lit.TheRival;
            return new StrategyCall(Lit.CommandUndercut,
                $"{Lit.UndercutBoxPrefix}{undercutLap}{Lit.UndercutRivalPrefix}{undercutRival}{Lit.UndercutGainPrefix}{gain.ToString(Lit.UndercutGainUnit)}{Lit.UndercutGainSuffix}");
        }

        // The fuel window is used only when both ends are known. Otherwise the mandatory window
        // follows: it opens at the later of its open lap and next lap. From one lap before its
        // close, the closing wording is used instead.
        if (i.StopNeeded && i.FuelWindowOpenLap is { } openLap && i.FuelWindowCloseLap is { } closeLap)
            return new StrategyCall(Lit.BoxBetweenCommand, $"{Lit.FuelWindowPrefix}{openLap}{Lit.LapRangeSeparator}{closeLap}");
        // No stop needed (starting load fits the whole distance): the boxing window is just
        // the mandatory stop's window.
        if (i.MandatoryStopsLeft > 0 && i.MandatoryOpenLap is { } mandLap && i.MandatoryCloseLap is { } mandCloseLap)
            return new StrategyCall(Lit.BoxBetweenCommand, i.CurrentLap < mandCloseLap - 1
                ? $"{Lit.TyreWindowPrefix}{Math.Max(mandLap, i.CurrentLap + 1)}{Lit.LapRangeSeparator}{mandCloseLap}"
                : $"{Lit.TyreWindowClosingPrefix}{mandCloseLap}");

        // Fuel-save targets speak only once no mandatory stops remain. Qualify-limited saves use a
        // different number format.
        if (i.FuelSavePerLap is { } save && i.FuelSaveTarget is { } target && i.MandatoryStopsLeft == 0)
        {
            return new StrategyCall(Lit.FuelHolds, i.Limiter == Lit.LimiterQualify
                ? $"{Lit.FuelSavePrefix}{save.ToString(Lit.FuelPerLapUnit)}{Lit.MatchQualifyTargetPrefix}{target.ToString(Lit.FuelPerLapUnit)}{Lit.MatchQualifySuffix}"
                : $"{Lit.FuelSavePrefix}{save.ToString(Lit.DecimalUnit)}{Lit.FuelSaveTargetPrefix}{target.ToString(Lit.DecimalUnit)}{Lit.FuelSaveSuffix}");
        }

        // Clear track is called only for a run of 4 or more laps.
        if (i.ClearTrackLaps is { } clear && clear >= 4)
            return new StrategyCall(Lit.BoxNext, $"{Lit.ClearTrackPrefix}{clear}{Lit.ClearTrackSuffix}");
        if (i.StopNeeded && i.FuelWindowOpenLap is { } bestLap)
            return new StrategyCall(Lit.TimeInCommand, $"{Lit.FuelBoxingOpensPrefix}{bestLap}{Lit.FuelBoxingOpensSuffix}");
        return new StrategyCall(Lit.TimeInCommand, Lit.FlowHoldsCall);
    }
}
