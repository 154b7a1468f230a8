/*
 * Turns one lap's live inputs, the sub-engine results carried in a context record and the driver's
 * plan locks into a single in-car call, plus an optional advisory. Decide runs DecideAtPost,
 * cleans the non-finite forecast numbers out of both calls, and while racing attaches pace advice.
 * DecideAtPost is a strict priority ladder in which the first matching check returns: race end,
 * feed health, safety trouble, flags, weather, the non-race session branch, fuel and tyre limits,
 * stint and mandatory windows, penalties, caution, car condition and driver swap. When nothing
 * urgent matches, StrategicCall supplies the routine call, and a locked box lap can still outrank
 * it.
 */
using System;

// The pit wall's brain. Every sub-engine (fuel, tyre, pace, caution, penalty,
// driver) answers its own narrow question; StrategyBrain is the single place
// those answers meet, and the single place the in-car call is born.

namespace Minotra.Domain.Strategy.Brain
{
    /// <summary>
    /// Merges the fuel plan, the tyre plan, the driver's locked choices, the caution
    /// policy and the live facts into one <see cref="BrainDecision"/>.
    ///
    /// Pure. No clock; everything it needs arrives in the records.
    /// </summary>
    public static class StrategyBrain
    {
        /// <summary>
        /// The final decision handed back to the caller, with forecast facts cleaned
        /// and, while racing, the pace advice attached.
        /// </summary>
        public static BrainDecision Decide(CallInputs i, BrainContext ctx, PlanLocks locks)
        {
            // Every decision, urgent or routine, comes from DecideAtPost; the steps below only
            // clean it or add to it, and they never change which call was chosen.
            var d = DecideAtPost(i, ctx, locks);

            // Both the main call and any advisory go through the same cleanup, so stop calls get a
            // target lap no earlier than the next lap and every float fact ends up finite or null.
            d = d with
            {
                Call = WithForecastFacts(d.Call, i.CurrentLap),
                Advisory = d.Advisory is { } advisory ? WithForecastFacts(advisory, i.CurrentLap) : null
            };

            // Pace advice is skipped once the race has ended and in every mode other than
            // "Racing". In those cases the Pace and PaceReason set by CautionStopDecision or
            // BrainDecision.Of stay as they are.
            if (ctx.RaceEnded || i.Mode != "Racing")
                return d;
            // In a race, PaceAdvisor's result always replaces the pace fields, including the
            // "safety_pace_hold" set by CautionStopDecision. The locked pace choice goes in as its
            // second argument.
            var (pace, paceReason) = PaceAdvisor.Decide(
                new PaceInputs(i.CurrentLap, d.Call, ctx.Battle, ctx.JustPitted, i.TyreWorn, i.LapsOfFuelLeft),
                locks.Pace);
            // The pace goes on the already cleaned decision, so PaceAdvisor sees the call with its
            // corrected target lap.
            return d with { Pace = pace, PaceReason = paceReason };
        }

        private static BrainDecision DecideAtPost(CallInputs i, BrainContext ctx, PlanLocks locks)
        {
            // Rules are read once here and passed on to the stint, mandatory-window and caution
            // checks below.
            var rules = ctx.Rules;
            // Base facts shared by every call. Zero or negative fuel laps and negative laps
            // remaining become null, meaning unknown. Repair follows the driver's lock if one is
            // set, otherwise true when the context asks for repair at the stop, otherwise null.
            var facts = new BrainFacts(
                LapsOfFuel: i.LapsOfFuelLeft > 0 ? i.LapsOfFuelLeft : null,
                Limiter: i.Limiter,
                WindowOpenLap: i.FuelWindowOpenLap,
                WindowCloseLap: i.FuelWindowCloseLap,
                FuelToAdd: locks.FuelToAdd,
                ChangeTyres: locks.ChangeTyres,
                Compound: locks.Compound,
                Repair: locks.Repair ?? (ctx.RepairAtStop ? true : null),
                TyreWorn: i.TyreWorn,
                LapsToGo: ctx.LapsRemaining >= 0 ? ctx.LapsRemaining : null,
                TyreSetsLeft: ctx.TyreSetsLeft);

            // No tyre sets left: the stop still happens, but it cannot fit tyres.
            // An answer the driver gave stands.
            if (ctx.TyreSetsLeft == 0 && locks.ChangeTyres == null)
                facts = facts with { ChangeTyres = false };

            // When any plan lock is set, this flag becomes stickNow for CautionStopDecision, which
            // then adds a LockOverridden event to the decision.
            var hasPushLap = locks.Any;

            // A finished race returns Hold before any feed or safety check, so no stop is ever
            // called after the flag.
            if (ctx.RaceEnded)
            {
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.Hold, BrainPriority.Info, "race_ended", null, facts, false, false), null);
            }

            // ---------------------------------------------------------- data trust
            // A feed that cannot be believed is exactly when a misjudged fuel or
            // tyre call would be worst, so it is checked before any of those facts.
            switch (ctx.Feed)
            {
                // A stale or missing feed gives a Critical Standby with no target lap. Every
                // fact-driven branch below is skipped.
                case FeedHealth.Stale:
                case FeedHealth.Off:
                    return BrainDecision.Of(
                        new BrainCall(BrainCallKind.Standby, BrainPriority.Critical, "hold_stale", null, facts, false, false), null);

                // Paused or frozen data also holds, but only at Info priority.
                case FeedHealth.Paused:
                case FeedHealth.Frozen:
                    return BrainDecision.Of(
                        new BrainCall(BrainCallKind.Standby, BrainPriority.Info, "hold_paused", null, facts, false, false), null);

                // While spectating, the car is not the driver's to call, so a plain Hold is
                // returned.
                case FeedHealth.Spectating:
                    return BrainDecision.Of(
                        new BrainCall(BrainCallKind.Hold, BrainPriority.Info, "hold_spectating", null, facts, false, false), null);
            }

            // -------------------------------------------------------------- safety
            var trouble = ctx.Trouble;

            // An undrivable car outranks every other trouble. The Retire call targets the next lap
            // and has no pit-stop facts added.
            if (trouble?.Undrivable == true)
            {
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.Retire, BrainPriority.Critical, "retire_no_fuel",
                        i.CurrentLap + 1, facts, false, false), null);
            }

            // The trouble corner goes into Detail so the call can name the wheel. The order
            // wheel-off, puncture, part-off decides which one is reported when several are set.
            if (trouble?.WheelOff == true)
            {
                // Like every CautionStopDecision path, this gets Safety priority and a
                // LockOverridden event when any lock is set.
                return CautionStopDecision(BrainCallKind.BoxNow, "head_in_rough",
                    i.CurrentLap + 1, facts with { Detail = trouble.Corner }, hasPushLap);
            }

            // A puncture forces ChangeTyres to true even if the driver locked false, or if the
            // zero-tyre-sets rule above had set false.
            if (trouble?.Puncture == true)
            {
                return CautionStopDecision(
                    BrainCallKind.BoxNow,
                    "puncture_only",
                    i.CurrentLap + 1,
                    facts with { Detail = trouble.Corner, ChangeTyres = true },
                    hasPushLap);
            }

            // A lost part boxes with the base facts unchanged.
            if (trouble?.PartOff == true)
            {
                // The target is always the next lap, for example current lap 14 gives target 15.
                return CautionStopDecision(
                    BrainCallKind.BoxNow,
                    "part_off_only",
                    i.CurrentLap + 1,
                    facts,
                    hasPushLap);
            }

            // A null track state is treated as TrackState.None, so the flag checks below can read
            // it without null guards.
            var track = ctx.Track ?? TrackState.None;

            // -------------------------------------------------------------- the flag
            if (track.RedFlag)
            {
                // A red flag stops everything, including the weather and fuel checks that follow.
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.Standby, BrainPriority.Critical, "stop_red", null, facts, false, false), null);
            }

            // The pre-green hold applies only in racing mode; other sessions fall through to the
            // weather and run-plan branches.
            if (track.BeforeGreen && i.Mode == "Racing")
            {
                // The "Synchronise" phase gets its own reason; every other pre-green phase shares
                // "hold_flag_active".
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.Standby, BrainPriority.Info,
                        track.Phase == "Synchronise" ? "hold_margin_closes" : "hold_flag_active",
                        null, facts, false, false), null);
            }

            // ----------------------------------------- weather and compound
            // Dry tyres on a wet surface: box for the wet-weather compound.
            if (i.RainOnSlicks)
            {
                // With no compound chosen in the context, inters are assumed. Only Inter gets the
                // "compound_inters" name, and any other kind uses "tyre_name_wet".
                var rtarget = ctx.SwitchTyres ?? TyreKind.Inter;
                var rname = rtarget == TyreKind.Inter ? "compound_inters" : "tyre_name_wet";
                // Weather stops always force ChangeTyres to true, because switching compound is
                // the whole point of the stop.
                return CautionStopDecision(BrainCallKind.BoxNow, "rain_on_slicks", i.CurrentLap + 1,
                    facts with { Compound = rname, ChangeTyres = true }, hasPushLap);
            }

            // The surface is drying: box and fit slicks.
            if (i.BoxForSlicks)
            {
                // Slicks are requested by the fixed "tyre_name_dry" name instead of going through
                // TyreChoice.
                return CautionStopDecision(BrainCallKind.BoxNow, "track_drying", i.CurrentLap + 1,
                    facts with { Compound = "tyre_name_dry", ChangeTyres = true }, hasPushLap);
            }

            // A compound switch from the context is checked only after both weather checks, so
            // rain on slicks and a drying track take precedence.
            if (ctx.SwitchTyres is { } switchTo)
            {
                var cname = TyreChoice.Name(switchTo);
                return CautionStopDecision(BrainCallKind.SwitchCompound, "switch_compound",
                    i.CurrentLap + 1, facts with { Compound = cname, ChangeTyres = true }, hasPushLap);
            }

            // Sessions that are not a race: only fuel, tyres and the run plan matter.
            if (i.Mode != "Racing")
            {
                // Outside a race the fuel limit is fixed at one lap, and a zero reading, meaning
                // unknown, never triggers it. The racing branch uses ctx.FuelCriticalLaps instead.
                if (i.LapsOfFuelLeft > 0 && i.LapsOfFuelLeft <= 1 && i.StopNeeded)
                    return CautionStopDecision(BrainCallKind.BoxNow, "fuel_now", i.CurrentLap + 1, facts, false);
                // Tyre wear is a fraction, so 0.9 or more (for example 0.92) boxes at once in any
                // session.
                if (i.TyreWorn is { } gone && gone >= 0.9f)
                    return CautionStopDecision(BrainCallKind.BoxNow, "tyre_now", i.CurrentLap + 1, facts, false);

                // The run planner is consulted only while the car is not on a push lap. A null
                // plan, or a push lap, falls through to "hold_race_concluded".
                var run = ctx.Run ?? SessionRun.None;
                if (!run.OnPushLap)
                {
                    var plan = SessionRunPlanner.Plan(run);
                    if (plan is not null)
                    {
                        // RunsLeft of zero becomes null in the facts, while MinutesLeft is copied
                        // from the plan.
                        var runFacts = facts with { MinutesLeft = plan.MinutesLeft, RunsLeft = plan.RunsLeft > 0 ? plan.RunsLeft : null };

                        // When no runs are left, the session's work is done and the car is simply
                        // held.
                        if (plan.RunsLeft == 0)
                        {
                            return BrainDecision.Of(
                                new BrainCall(BrainCallKind.Hold, BrainPriority.Info, "race_done", null, runFacts, false, false), null);
                        }

                        // In the pit lane the car is sent out. The call becomes Critical with
                        // "return_last" when the plan marks this as the last chance.
                        if (run.InPitLane)
                        {
                            return BrainDecision.Of(
                                new BrainCall(BrainCallKind.OutLap,
                                    plan.LastChance ? BrainPriority.Critical : BrainPriority.Strategic,
                                    plan.LastChance ? "return_last" : "return_lane",
                                    null, runFacts, false, false), null);
                        }

                        // An "Out" mode with runs still planned gets its own hold message.
                        if (i.Mode == "Out")
                        {
                            return BrainDecision.Of(
                                new BrainCall(BrainCallKind.Hold, BrainPriority.Info, "hold_out_lap_practice", null, runFacts, false, false), null);
                        }

                        // A car that is not on an out lap and has at least two runs left is told
                        // to cool down and come in. With exactly one run left it falls through to
                        // the final hold.
                        if (!run.OnOutLap && plan.RunsLeft > 1)
                        {
                            return BrainDecision.Of(
                                new BrainCall(BrainCallKind.CoolDown, BrainPriority.Info, "returning_to_pit",
                                    null, runFacts, false, false), null);
                        }
                    }
                }
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.Hold, BrainPriority.Info, "hold_race_concluded", null, facts, false, false), null);
            }

            // -------------------------------------------------------- fuel or tyres
            if (i.StopNeeded && i.LapsOfFuelLeft <= ctx.FuelCriticalLaps)
                return CautionStopDecision(BrainCallKind.BoxNow, "fuel_now", i.CurrentLap + 1, facts, hasPushLap);

            // The fuel plan says this finish cannot be reached on the current fuel.
            if (ctx.FuelWontReachFlag && !i.StopNeeded)
                return CautionStopDecision(BrainCallKind.BoxSoon, "fuel_wont_reach", i.CurrentLap + 2,
                    facts, hasPushLap);

            // A locked box lap beyond what the fuel can reach is overridden.
            if (locks.BoxLap is { } lockedLap)
            {
                // Only an overrun locked lap is replaced. For example, at current lap 10 with 3
                // laps of fuel and a locked lap 15, 15 is past 13, so the call targets lap 13 and
                // ReportKindFor(10, 13) gives BoxWindowOpen.
                if (i.StopNeeded && i.LapsOfFuelLeft > 0 && lockedLap > i.CurrentLap + i.LapsOfFuelLeft)
                {
                    // stickNow is always true here, so overriding the locked lap always records a
                    // LockOverridden event.
                    return CautionStopDecision(
                        ReportKindFor(i.CurrentLap, i.CurrentLap + i.LapsOfFuelLeft),
                        "limit_fix_now", i.CurrentLap + i.LapsOfFuelLeft,
                        facts, true);
                }
            }

            // In a race, wear of 0.9 or more boxes now. This check comes before the 0.8
            // end-of-life warning, so that warning only sees wear below 0.9.
            if (i.TyreWorn is { } worn && worn >= 0.9f)
            {
                return CautionStopDecision(BrainCallKind.BoxNow, "tyre_now", i.CurrentLap + 1,
                    facts with { ChangeTyres = true }, hasPushLap);
            }

            // A stint near its cap in laps or minutes always targets the next lap, which
            // ReportKindFor turns into BoxThisLap.
            if (StintWindowClose(rules, ctx, i.CurrentLap) is { } stintClose)
            {
                return CautionStopDecision(ReportKindFor(i.CurrentLap, stintClose), "stint_limit", stintClose,
                    facts, hasPushLap);
            }

            // A mandatory stop whose window is about to close.
            if (i.MandatoryStopsLeft > 0)
            {
                // The window needs both ends. Without it, the mandatory stop is left to
                // StrategicCall's "mandatory_stop" branch or the later checks.
                var window = MandatoryWindow(i, rules);
                // The serve fires one lap before the close. For example, with the window closing
                // on lap 20, it triggers from lap 19 and targets lap 20.
                if (window is { } w && i.CurrentLap >= w.Close - 1)
                {
                    // When the rules require a tyre change, ChangeTyres becomes true. Otherwise
                    // the earlier value is kept.
                    return CautionStopDecision(BrainCallKind.MandatoryStop, "mandatory_serve", w.Close,
                        facts with { ChangeTyres = rules.TyreChangeRequired ? true : facts.ChangeTyres }, hasPushLap);
                }
            }

            // -------------------------------------------------- penalties
            var penalty = ctx.Penalties ?? PenaltyState.None;
            // A drive-through is served next lap. A non-positive penalty time leaves
            // PenaltySeconds null.
            if (penalty.Kind == "DriveThrough")
            {
                return CautionStopDecision(BrainCallKind.ServePenalty, "penalty_box", i.CurrentLap + 1,
                    facts with { PenaltySeconds = penalty.TimeSeconds > 0f ? penalty.TimeSeconds : null }, hasPushLap);
            }

            var penaltyPlan = ctx.Penalty;
            // A penalty plan that is not yet due is handled later by StrategicCall as
            // "penalty_window".
            if (penaltyPlan is not null && penaltyPlan.ServeNow)
            {
                return CautionStopDecision(BrainCallKind.ServePenalty, "serve_penalty", penaltyPlan.DeadlineLap,
                    facts, hasPushLap);
            }

            // -------------------------------------------------- caution
            CautionDecision? stayOut = null;
            // A caution plan in the context takes the place of the policy lock. Box returns at
            // once, while StayOut is held back until incidents, repair, overheating, tyre life and
            // swap have been checked.
            var caution = ctx.Caution;
            if (caution is not null)
            {
                // The caution box uses BrainDecision.Of, not CautionStopDecision, so it has
                // Critical priority and never adds a LockOverridden event.
                if (caution.Action == CautionAction.Box)
                {
                    return BrainDecision.Of(
                        new BrainCall(BrainCallKind.CautionStop, BrainPriority.Critical, "caution_box", i.CurrentLap + 1,
                            facts with
                            {
                                GainSeconds = caution.SavingSeconds > 0f ? caution.SavingSeconds : null,
                                Detail = ctx.CautionKind
                            },
                            false, false), null);
                }

                if (caution.Action == CautionAction.StayOut)
                    stayOut = caution;
            }
            else
            {
                // Pits count as open unless the rules close them under caution and a caution is
                // active.
                var pitsOpen = !rules.PitsClosedUnderCaution || !ctx.CautionActive;
                // Always boxes only under an active caution with stops still owed, Never refuses,
                // and any other policy follows the live CautionBox input.
                var boxUnderCaution = locks.Caution switch
                {
                    CautionPolicy.Always => ctx.CautionActive && ctx.StopsOwed > 0,
                    CautionPolicy.Never => false,
                    _ => i.CautionBox
                };

                if (boxUnderCaution && pitsOpen)
                {
                    return BrainDecision.Of(
                        new BrainCall(BrainCallKind.CautionStop, BrainPriority.Critical, "caution_box",
                            i.CurrentLap + 1, facts, false, false), null);
                }
            }

            // With two or fewer incidents left, a Critical warning outranks car condition and
            // strategy. The count goes into WarningsLeft.
            if (penalty.IncidentsLeft is { } incidentsLeft && incidentsLeft <= 2)
            {
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.Warning, BrainPriority.Critical, "incidents_low",
                        null, facts with { WarningsLeft = incidentsLeft }, false, false), null);
            }

            // -------------------------------------------------- car condition
            if (trouble is not null && trouble.Repair == "Stop")
            {
                // A repair that needs a stop forces Repair to true. The time it would cost to the
                // flag goes into GainSeconds when it is positive.
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.RepairStop, BrainPriority.Critical, "repair_now", i.CurrentLap + 1,
                        facts with
                        {
                            Repair = true,
                            GainSeconds = trouble.LossToFlagSeconds > 0f ? trouble.LossToFlagSeconds : null
                        },
                        false, false), null);
            }

            // Overheating is answered with lift and coast, not a stop, so there is no target lap.
            if (trouble is not null && trouble.Overheating)
            {
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.LiftAndCoast, BrainPriority.Critical, "overheating", null, facts, false, false), null);
            }

            // The end-of-life warning targets two laps ahead and forces ChangeTyres. It fires on
            // the pace signal alone even when wear is unknown.
            if (i.PaceEolImminent || (i.TyreWorn is { } tyreWear && tyreWear >= 0.8f))
            {
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.BoxSoon, BrainPriority.Critical, "tyre_end_of_life", i.CurrentLap + 2,
                        facts with { ChangeTyres = true }, false, false), null);
            }

            // -------------------------------------------------- driver swap
            var swap = ctx.Swap;
            // A swap is considered once its lap is within two laps, for example swap lap 22 from
            // current lap 20 onward.
            if (swap is not null && swap.Lap <= i.CurrentLap + 2)
            {
                // If the current driver still owes minimum drive time, the call is to stay out.
                // The remaining minutes and the next driver go into the facts.
                if (ctx.MinDriveMinutesLeft is { } minDriveLeft && minDriveLeft > 0f)
                {
                    return BrainDecision.Of(
                        new BrainCall(BrainCallKind.StayOut, BrainPriority.Strategic, "swap_min_drive", swap.Lap,
                            facts with { MinutesLeft = minDriveLeft, Detail = swap.NextDriver }, false, false), null);
                }

                // The next driver's name goes into Detail for both outcomes below.
                var swapFacts = facts with { Detail = swap.NextDriver };
                // The swap kind depends on distance: the swap lap or earlier gives BoxThisLap, one
                // lap beyond gives BoxNextLap, and further out gives BoxWindowOpen.
                var swapKind = ReportKindFor(i.CurrentLap, swap.Lap);
                // A limit-driven swap takes the safety path and gets Safety priority. An ordinary
                // swap stays Strategic.
                if (swap.Limit)
                    return CautionStopDecision(swapKind, "swap_limit", swap.Lap, swapFacts, hasPushLap);

                return BrainDecision.Of(
                    new BrainCall(swapKind, BrainPriority.Strategic, "swap_due", swap.Lap, swapFacts, false, false), null);
            }

            // The deferred caution stay-out is reported only when nothing above it applied. The
            // plan's reason goes into Detail.
            if (stayOut is not null)
            {
                return BrainDecision.Of(
                    new BrainCall(BrainCallKind.CautionStayOut, BrainPriority.Strategic, "caution_stay_out", null,
                        facts with
                        {
                            Detail = stayOut.Reason,
                            GainSeconds = stayOut.SavingSeconds > 0f ? stayOut.SavingSeconds : null
                        },
                        false, false), null);
            }

            // -------------------------------------------------- strategy
            var strategic = StrategicCall(i, ctx, facts, locks, true);

            // A stop lap the driver locked wins; the strategic call rides along as
            // an advisory only when it belongs before that stop.
            if (locks.BoxLap is { } boxLap)
            {
                // A locked lap within two laps becomes a box-style call. A lap further away is
                // reported as StayOut at Info, with the same "hold_stop_ahead" reason in both
                // cases.
                var locked = boxLap <= i.CurrentLap + 2
                    ? new BrainCall(ReportKindFor(i.CurrentLap, boxLap), BrainPriority.Strategic, "hold_stop_ahead", boxLap, facts, false, false)
                    : new BrainCall(BrainCallKind.StayOut, BrainPriority.Info, "hold_stop_ahead", boxLap, facts, false, false);

                // The strategic call is attached as an advisory, with its priority lowered to
                // Advisory, only when BelongsBeforeStoredLock accepts it.
                var advisory = BelongsBeforeStoredLock(strategic, locked)
                    ? strategic with { IsAdvisory = true, Priority = BrainPriority.Advisory }
                    : null;

                return BrainDecision.Of(locked, advisory);
            }

            // StrategicCall already refuses fuel_save when FuelSave is locked false, so in
            // practice this fires when no stop count is locked. The fuel save is then sent as the
            // advisory.
            if (strategic.Reason == "fuel_save" && (locks.Stops is null || locks.FuelSave == false))
            {
                // allowSave false makes StrategicCall skip the fuel-save branch, so the main call
                // is whatever would follow it.
                return BrainDecision.Of(
                    StrategicCall(i, ctx, facts, locks, false),
                    strategic with { IsAdvisory = true, Priority = BrainPriority.Advisory });
            }

            return BrainDecision.Of(strategic, null);
        }

        private static BrainCall StrategicCall(CallInputs i, BrainContext ctx, BrainFacts facts, PlanLocks locks, bool allowSave = true)
        {
            // StrategicCall is its own first-match ladder. Each branch builds a Strategic,
            // Advisory or Info call from the shared facts.
            var rules = ctx.Rules;

            var penaltyPlan = ctx.Penalty;
            // A penalty that is due now was already handled by DecideAtPost, so only the
            // not-yet-due plan reaches this point.
            if (penaltyPlan is not null && !penaltyPlan.ServeNow)
            {
                return new BrainCall(BrainCallKind.BoxWindowOpen, BrainPriority.Strategic, "penalty_window",
                    penaltyPlan.DeadlineLap, facts, false, false);
            }

            var rain = ctx.Rain;
            // Rain is announced only when slicks are fitted and an arrival time is known. The
            // minutes away are carried in MinutesLeft.
            if (rain is not null && rain.OnSlicks && rain.MinutesAway is { } minutesAway)
            {
                return new BrainCall(BrainCallKind.RainIncoming, BrainPriority.Strategic, "rain_coming",
                    null, facts with { MinutesLeft = minutesAway }, false, false);
            }

            if (i.UndercutConfident && i.UndercutGainSeconds is { } gain && gain > 0f)
            {
                // UnderCutAdvisor clamps the box lap against the current lap and the fuel window,
                // which may be null on either side.
                var undercutLap = UnderCutAdvisor.ClampBoxLap(i.CurrentLap, i.FuelWindowOpenLap, i.FuelWindowCloseLap);
                return new BrainCall(BrainCallKind.Undercut, BrainPriority.Strategic, "undercut", undercutLap,
                    facts with { GainSeconds = gain, RivalName = i.RivalName, ChangeTyres = true }, false, false);
            }

            var battle = ctx.Battle;
            // Covering a rival implies a tyre change, while the overcut below leaves ChangeTyres
            // as it was.
            if (battle is not null && battle.Kind == BattleKind.Cover)
            {
                return new BrainCall(BrainCallKind.Cover, BrainPriority.Strategic, "cover", battle.BoxLap,
                    facts with { GainSeconds = battle.GainSeconds, RivalName = battle.Rival, ChangeTyres = true }, false, false);
            }

            if (battle is not null && battle.Kind == BattleKind.Overcut)
            {
                return new BrainCall(BrainCallKind.Overcut, BrainPriority.Strategic, "overcut", battle.BoxLap,
                    facts with { GainSeconds = battle.GainSeconds, RivalName = battle.Rival }, false, false);
            }

            // A mandatory stop under a tyre-change rule forces true. Otherwise the earlier value,
            // possibly null, is kept.
            bool? changeTyres = i.MandatoryStopsLeft > 0 && rules.TyreChangeRequired ? true : facts.ChangeTyres;

            if (i.StopNeeded && i.FuelWindowOpenLap is { } open && i.FuelWindowCloseLap is not null)
            {
                // A clean-air lap, when known, wins. Otherwise the target is the later of the
                // window opening and the next lap, for example open 8 at current lap 12 gives 13.
                return new BrainCall(BrainCallKind.BoxWindowOpen, BrainPriority.Strategic, "window_open",
                    ctx.CleanAirLap ?? Math.Max(open, i.CurrentLap + 1),
                    facts with { ChangeTyres = changeTyres, CleanAirLap = ctx.CleanAirLap }, false, false);
            }

            // Reached only when no fuel window applies. The computed window is copied into the
            // facts, replacing the fuel window ends.
            if (i.MandatoryStopsLeft > 0 && MandatoryWindow(i, rules) is { } w)
            {
                return new BrainCall(BrainCallKind.MandatoryStop, BrainPriority.Strategic, "mandatory_stop",
                    Math.Max(w.Open, i.CurrentLap + 1),
                    facts with { WindowOpenLap = w.Open, WindowCloseLap = w.Close, ChangeTyres = changeTyres }, false, false);
            }

            // Fuel save needs both the per-lap saving and the target, no mandatory stop left, and
            // no FuelSave lock set to false.
            if (allowSave && locks.FuelSave is not false
                && i.FuelSavePerLap is { } savePerLap
                && i.FuelSaveTarget is { } saveTarget
                && i.MandatoryStopsLeft == 0)
            {
                // The limiter string chooses between FuelSave and EnergySave, and any value other
                // than "SaveFuel" gives EnergySave.
                return new BrainCall(
                    i.Limiter == "SaveFuel" ? BrainCallKind.FuelSave : BrainCallKind.EnergySave,
                    BrainPriority.Strategic,
                    "fuel_save",
                    null,
                    facts with { SavePerLap = savePerLap, SaveTargetPerLap = saveTarget },
                    false, false);
            }

            // No stop left to make: bank what is needed to reach the flag.
            if (!i.StopNeeded && i.MandatoryStopsLeft == 0)
            {
                // With no stops left, the amount to bank to the flag becomes a save call. A
                // FuelSave lock of false skips it and falls through to the checks below.
                if (ctx.SaveToFlag is { } banked)
                {
                    if (locks.FuelSave is not false)
                    {
                        return new BrainCall(i.Limiter == "SaveFuel" ? BrainCallKind.FuelSave : BrainCallKind.EnergySave,
                            BrainPriority.Strategic, "hold_save_run",
                            null, facts with { SavePerLap = banked }, false, false);
                    }
                }
            }

            // -------------------------------------------------- penalty, then warnings
            var penalty = ctx.Penalties ?? PenaltyState.None;
            // Null penalty and track states fall back to their None values, as in DecideAtPost.
            var track = ctx.Track ?? TrackState.None;
            // When a time penalty would lose the place, the call is to push, with the penalty and
            // the gap behind put into the facts.
            if (penalty.TimePenaltyCostsThePlace)
            {
                return new BrainCall(BrainCallKind.Push, BrainPriority.Strategic, "time_loss_eaten",
                    null, facts with { PenaltySeconds = penalty.TimeSeconds, GainSeconds = penalty.GapBehindSeconds }, false, false);
            }

            // The blue-flag check uses "is true", so a null flag counts as not shown.
            if (track.BlueFlag is true)
            {
                return new BrainCall(BrainCallKind.LetThemBy, BrainPriority.Advisory, "let_by_if_safe",
                    null, facts, false, false);
            }

            // Track limits warn at one or fewer left, which is stricter than the incident warning
            // at two.
            if (penalty.TrackLimitsLeft is { } left && left <= 1)
            {
                return new BrainCall(BrainCallKind.Warning, BrainPriority.Advisory, "lap_deleted",
                    null, facts with { WarningsLeft = left }, false, false);
            }

            // Damage that costs time per lap rather than needing a stop.
            var trouble = ctx.Trouble;
            // SavePerLap carries the per-lap time loss here, not fuel. Repair is true only for
            // "LimitTime" and null for "Time".
            if (trouble?.Repair is "Time" or "LimitTime" && trouble.LossPerLapSeconds > 0f)
            {
                return new BrainCall(BrainCallKind.Warning, BrainPriority.Advisory,
                    "keep_it_clean",
                    null, facts with
                    {
                        SavePerLap = trouble.LossPerLapSeconds,
                        Repair = trouble.Repair == "LimitTime" ? true : null
                    },
                    false, false);
            }

            // Four or more clear laps bring a reminder of what going off would cost.
            if (i.ClearTrackLaps is { } cleanLaps && cleanLaps >= 4)
            {
                return new BrainCall(BrainCallKind.StayOut, BrainPriority.Info, "cost_of_going_off",
                    null, facts with { ClearTrackLaps = cleanLaps }, false, false);
            }

            // Last lap comes before leader finished, so if both are set, "leader_flag_soon" is
            // reported.
            if (track.LastLap)
                return new BrainCall(BrainCallKind.BringItHome, BrainPriority.Info,
                    "leader_flag_soon", null, facts, false, false);

            if (track.LeaderFinished)
                return new BrainCall(BrainCallKind.BringItHome, BrainPriority.Info,
                    "leader_finished", null,
                    facts, false, false);

            // Nothing left to stop for and the flag is a few laps away.
            if (!i.StopNeeded && i.MandatoryStopsLeft == 0
                && ctx.LapsRemaining is >= 1 and <= 5)
            {
                // Fires for one to five laps remaining with nothing left to serve. An unknown or
                // negative count never matches.
                return new BrainCall(BrainCallKind.BringItHome, BrainPriority.Info,
                    "end_in_sight", null,
                    facts, false, false);
            }

            // The fallback hold points at the fuel window opening only when a stop is still
            // needed.
            return new BrainCall(BrainCallKind.Hold, BrainPriority.Info, "hold_hold",
                i.StopNeeded ? i.FuelWindowOpenLap : null, facts, false, false);
        }

        /// <summary>
        /// The mandatory-stop window as laps. The race's rule gives the bounds; the
        /// plan's computed window is the fallback for each side. Both ends must be
        /// known for a window to exist.
        /// </summary>
        private static (int Open, int Close)? MandatoryWindow(CallInputs i, RaceRules rules)
        {
            // Each side is taken from the race rule when set and from the plan otherwise. For
            // example, rule close 30 with plan open 12 gives (12, 30).
            int? open = rules.PitWindowOpenLap ?? i.MandatoryOpenLap;
            int? close = rules.PitWindowCloseLap ?? i.MandatoryCloseLap;
            // When either end is still unknown, there is no window.
            if (open is { } o && close is { } c)
            {
                return (o, c);
            }
            return null;
        }

        /// <summary>
        /// The lap the stint must end on, if the race rule has a stint cap in laps or
        /// minutes and the current stint is within reach of it: the next lap.
        /// </summary>
        private static int? StintWindowClose(RaceRules rules, BrainContext lens, int currentLap)
        {
            // A lap cap triggers one lap early, for example cap 20 from 19 stint laps. A cap of
            // zero or below is ignored.
            var byLaps = rules.MaxStintLaps is { } cap && cap > 0 && lens.StintLaps >= cap - 1;
            // A minute cap triggers two minutes early, for example cap 60 from 58 stint minutes.
            var byTime = rules.MaxStintMinutes is { } cap2 && cap2 > 0f && lens.StintMinutes >= cap2 - 2f;
            // Either cap gives the next lap. With neither, the result is null.
            return byLaps || byTime ? currentLap + 1 : null;
        }

        /// <summary>
        /// Cleans a call's facts of non-finite values, and gives a stop call whose
        /// target lap is missing or already past the next lap as its target.
        /// </summary>
        private static BrainCall WithForecastFacts(BrainCall call, int currentLap)
        {
            // Only final stop kinds get a target repair. Non-stop calls keep a null or past lap.
            int? close = call.TargetLap;
            if (IsFinal(call.Kind) && (close is null || close <= currentLap))
                close = currentLap < int.MaxValue ? currentLap + 1 : currentLap;
            // FactsOrNone lets a call without facts still be cleaned.
            return call with { TargetLap = close, Facts = ForecastFacts(call.FactsOrNone) };
        }

        /// <summary>
        /// These are the kinds that mean the car must come in, and each one needs a real lap to aim
        /// at.
        /// </summary>
        private static bool IsFinal(BrainCallKind kind) =>
            kind is BrainCallKind.BoxNow
                 or BrainCallKind.BoxThisLap
                 or BrainCallKind.BoxNextLap
                 or BrainCallKind.BoxSoon
                 or BrainCallKind.RepairStop
                 or BrainCallKind.ServePenalty
                 or BrainCallKind.CautionStop
                 or BrainCallKind.SwitchCompound
                 or BrainCallKind.MandatoryStop
                 or BrainCallKind.Retire;

        /// <summary>
        /// Every nullable float fact is passed through Finite, so NaN or infinity never reaches the
        /// display.
        /// </summary>
        private static BrainFacts ForecastFacts(BrainFacts f) => f with
        {
            FuelToAdd = Finite(f.FuelToAdd),
            EnergyTargetPct = Finite(f.EnergyTargetPct),
            SavePerLap = Finite(f.SavePerLap),
            SaveTargetPerLap = Finite(f.SaveTargetPerLap),
            GainSeconds = Finite(f.GainSeconds),
            TyreWorn = Finite(f.TyreWorn),
            Confidence = Finite(f.Confidence),
            MinutesLeft = Finite(f.MinutesLeft),
            PenaltySeconds = Finite(f.PenaltySeconds)
        };

        /// <summary>
        /// NaN and both infinities become null, and finite values, including zero, are kept.
        /// </summary>
        private static float? Finite(float? value) =>
            value is { } v && float.IsFinite(v) ? v : null;

        /// <summary>
        /// The in-car word for a stop at a given lap: box this lap, box next lap,
        /// or the window open when the lap is further out.
        /// </summary>
        private static BrainCallKind ReportKindFor(int currentLap, int windowClose) =>
            windowClose <= currentLap + 1 ? BrainCallKind.BoxThisLap
            : windowClose == currentLap + 2 ? BrainCallKind.BoxNextLap
            : BrainCallKind.BoxWindowOpen;

        /// <summary>
        /// Builds every safety-path decision at Safety priority with no advisory. Pace is set to
        /// Normal, which Decide replaces with PaceAdvisor's result while racing.
        /// </summary>
        private static BrainDecision CautionStopDecision(
            BrainCallKind kind,
            string reason,
            int targetLap,
            BrainFacts facts,
            bool stickNow) =>
            new(
                Call: new BrainCall(kind, BrainPriority.Safety, reason, targetLap, facts, stickNow, false),
                Advisory: null,
                Events: stickNow
                    ? new[] { new BrainEvent(BrainEventKind.LockOverridden, BrainPriority.Safety, reason, facts) }
                    : Array.Empty<BrainEvent>(),
                Pace: PaceMode.Normal,
                PaceReason: "safety_pace_hold");

        private static bool BelongsBeforeStoredLock(BrainCall call, BrainCall stored)
        {
            // Tactical and saving calls are always allowed ahead of a locked stop.
            if (call.Kind is BrainCallKind.Undercut or BrainCallKind.Overcut or BrainCallKind.Cover
                or BrainCallKind.EnergySave or BrainCallKind.FuelSave)
            {
                return true;
            }

            // A window or mandatory call qualifies only when both its close lap and the locked
            // target are known.
            if (call.Kind is not (BrainCallKind.BoxWindowOpen or BrainCallKind.MandatoryStop)
                || call.FactsOrNone.WindowCloseLap is not { } priorityClose
                || stored.TargetLap is not { } storedTarget)
            {
                return false;
            }

            // It belongs before the lock only when the locked lap lies past the window's close,
            // for example close 25 against a lock on lap 28.
            return storedTarget > priorityClose;
        }

        /// <summary>
        /// Maps a call kind to the short legacy label shown in the call list. Purely
        /// a presentation mapping; the decision itself was already made.
        /// </summary>
        public static string LegacyKind(BrainCallKind kind) => kind switch
        {
            BrainCallKind.BoxNow or BrainCallKind.BoxThisLap or BrainCallKind.RepairStop or BrainCallKind.ServePenalty or BrainCallKind.CautionStop or BrainCallKind.SwitchCompound => "call_kind_box_now",
            BrainCallKind.BoxNextLap or BrainCallKind.BoxSoon or BrainCallKind.RainIncoming => "call_kind_box_lap",
            BrainCallKind.BoxWindowOpen or BrainCallKind.MandatoryStop => "call_kind_window_open",
            BrainCallKind.Undercut => "call_kind_undercut",
            BrainCallKind.Overcut => "call_kind_overcut",
            BrainCallKind.Cover => "call_kind_cover",
            BrainCallKind.FuelSave or BrainCallKind.EnergySave => "call_kind_save",
            BrainCallKind.StayOut or BrainCallKind.CautionStayOut or BrainCallKind.Warning => "call_kind_stay_out",
            BrainCallKind.BringItHome => "call_kind_push",
            BrainCallKind.Retire => "call_kind_box_now",
            BrainCallKind.LetThemBy => "call_kind_let_go",
            BrainCallKind.LiftAndCoast => "call_kind_coast",
            BrainCallKind.Hold or BrainCallKind.OutLap or BrainCallKind.CoolDown or BrainCallKind.Standby => "call_kind_push",
            _ => "call_kind_push"
        };
    }
}
