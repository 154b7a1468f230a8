/*
 * Checks the strategy call logic by setting StrategyBrain.Decide against the rule-based
 * UnderCutAdvisor.Compose call for the same inputs, and checks how BrainCallText words the
 * resulting calls. The standalone caution, penalty, undercut, weather and compound advisors are
 * each checked on small fixed inputs. Lap10 and Context build default inputs, and each test varies
 * them through optional arguments or with-expressions.
 */
using Minotra.Domain.Catalog;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Xunit;

namespace Minotra.Tests.Domain;

public class BrainTests
{
    /// <summary>
    /// By default there are ten laps of fuel and a stop is planned, and the 12 returns as the
    /// target lap the brain is expected to call.
    /// </summary>
    static CallInputs Lap10(int fuelLaps = 10, bool stop = true) =>
        new(10, fuelLaps, stop, 12, 18, null, null, null, false, false, Lit.ModeRace);

    /// <summary>
    /// The caution flag is derived from whether a caution decision is given, so a test sets only
    /// the decision and its kind string.
    /// </summary>
    static BrainContext Context(FeedHealth feed = FeedHealth.Live, int lapsLeft = 25, CautionDecision? caution = null,
        string cautionKind = "") =>
        new(RaceRules.Default, false, caution is not null, 5, 8f, 1, null, null, false, caution, cautionKind, null, false,
            lapsLeft, null, null, 2, null, null, feed, null, null, null, null, null, null, false);

    [Fact]
    public void Brain_makes_one_call_that_agrees_with_the_rule_based_call()
    {
        var inputs = Lap10();
        var decision = StrategyBrain.Decide(inputs, Context(), PlanLocks.None);
        var legacy = UnderCutAdvisor.Compose(inputs);

        // Target lap 12 and ten laps of fuel are the values Lap10 passes in, and LegacyKind plus
        // the message tie the brain's call back to the rule-based one.
        Assert.Equal((BrainCallKind.BoxWindowOpen, 12), (decision.Call.Kind, decision.Call.TargetLap));
        Assert.Equal(legacy.Kind, StrategyBrain.LegacyKind(decision.Call.Kind));
        Assert.Equal(legacy.Message, BrainCallText.Message(decision.Call));
        Assert.Equal(10, decision.Call.FactsOrNone.LapsOfFuel);
    }

    [Theory]
    [InlineData(FeedHealth.Stale)]
    [InlineData(FeedHealth.Off)]
    [InlineData(FeedHealth.Paused)]
    [InlineData(FeedHealth.Frozen)]
    public void A_feed_that_cannot_be_believed_stands_by_instead_of_calling_fuel(FeedHealth feed)
    {
        // With a live feed, one lap of fuel gives the fuel warning seen in the wording test. Under
        // each of these feed states the call is Standby instead, and that maps to the legacy push
        // kind.
        var decision = StrategyBrain.Decide(Lap10(fuelLaps: 1), Context(feed), PlanLocks.None);

        Assert.Equal(BrainCallKind.Standby, decision.Call.Kind);
        Assert.Equal("call_kind_push", StrategyBrain.LegacyKind(decision.Call.Kind));
    }

    [Fact]
    public void Brain_reasons_get_their_own_wording()
    {
        var fuel = StrategyBrain.Decide(Lap10(fuelLaps: 1), Context(), PlanLocks.None).Call;
        // With no stop planned and three laps left, the run-home wording is produced, while the
        // caution call needs both a Box decision and a kind string.
        var home = StrategyBrain.Decide(Lap10(stop: false), Context(lapsLeft: 3), PlanLocks.None).Call;
        var caution = StrategyBrain.Decide(Lap10(), Context(caution: new CautionDecision(CautionAction.Box, CautionPlanner.Cheap, 12f),
            cautionKind: "FCY"), PlanLocks.None).Call;

        Assert.Equal("Only one lap of fuel left, it will not see the flag", BrainCallText.Message(fuel));
        Assert.Equal("Plenty to the flag, 3 laps", BrainCallText.Message(home));
        Assert.Equal("Cheap stop under caution", BrainCallText.Message(caution));
        Assert.Equal("Heads up: The window is open until lap 18.", BrainCallText.Advisory(
            new BrainCall(BrainCallKind.BoxWindowOpen, BrainPriority.Advisory, Connect.Window, 12, new BrainFacts(WindowCloseLap: 18))));
        // A connect string the text does not recognise still gets wording from the kind and the
        // target lap.
        Assert.Equal("Pit in lap 7", BrainCallText.Message(new BrainCall(BrainCallKind.BoxNow, BrainPriority.Info, "unknown", 7)));
    }

    [Fact]
    public void Caution_and_penalty_planners_read_the_hubs_names()
    {
        // Setting the sixth argument to true turns the same FCY case into StayOut, and a Green
        // flag gives no action.
        var box = CautionPlanner.Decide("FCY", 1, 20, true, false, false, 24f, null, CautionPolicy.Auto);
        Assert.Equal((CautionAction.Box, CautionPlanner.Cheap), (box.Action, box.Reason));
        Assert.Equal(CautionAction.None, CautionPlanner.Decide("Green", 1, 20, true, false, false, 24f, null, CautionPolicy.Auto).Action);
        Assert.Equal(CautionAction.StayOut, CautionPlanner.Decide("FCY", 1, 20, true, false, true, 24f, null, CautionPolicy.Auto).Action);

        // A drive-through with these laps is due by lap 13 and should be served now, while an
        // empty penalty kind gives no plan at all.
        var plan = PenaltyPlanner.Plan(new PenaltyInfo("DriveThrough", 0f, false, ""), 10, 12, 5)!;
        Assert.Equal((13, true), (plan.DeadlineLap, plan.ServeNow));
        Assert.Null(PenaltyPlanner.Plan(new PenaltyInfo("", 5f, false, ""), 10, 12, 5));
    }

    [Fact]
    public void Rule_based_call_ranks_rain_then_fuel_then_quiet_outside_a_race()
    {
        // Rain on slicks outranks even a one-lap fuel alarm, and in qualifying the same fuel state
        // gives the time-in command.
        Assert.Equal(Lit.RainOnSlicksCall, UnderCutAdvisor.Compose(Lap10(fuelLaps: 1) with { RainOnSlicks = true }).Message);
        var fuel = UnderCutAdvisor.Compose(Lap10(fuelLaps: 2));
        Assert.Equal((Lit.CommandBox, "Box now, 2 laps left on the fuel before the cliff"), (fuel.Kind, fuel.Message));
        Assert.Equal(Lit.TimeInCommand, UnderCutAdvisor.Compose(Lap10(fuelLaps: 2) with { Mode = Lit.ModeQualifying }).Kind);
        // A box lap already inside the range comes back unchanged, and in the second case the
        // result is the third argument, 8.
        Assert.Equal(14, UnderCutAdvisor.ClampBoxLap(10, 14, 18));
        Assert.Equal(8, UnderCutAdvisor.ClampBoxLap(10, 5, 8));
    }

    [Fact]
    public void Undercut_gains_when_the_fresh_tyres_win_back_more_than_the_gap()
    {
        // A positive first argument yields an undercut whose gain here equals the third argument,
        // and a negative one yields none.
        var gain = UnderCutAdvisor.Evaluate(1.8f, 4, 0.6f);
        Assert.True(gain.UndercutAvailable);
        Assert.Equal(0.6f, gain.ExpectedGainSeconds, 3);
        var none = UnderCutAdvisor.Evaluate(-1f, 4, 0.6f);
        Assert.False(none.UndercutAvailable);
        Assert.True(UnderCutAdvisor.EvaluateCrossover(0.5f, 3, 0.2f, 0.1f).UndercutAvailable);
        Assert.Equal(18.5f, UnderCutAdvisor.EvaluateOvercut(20f, 3, 0.5f));
    }

    [Fact]
    public void Weather_advice_reads_the_hubs_weather_and_drying_names_the_tyre_wanted()
    {
        // Weather strings are matched by name: rain on slicks, dry on wets, and anything else,
        // such as Mixed, is unknown.
        Assert.Equal(Lit.SlicksInRainKind, WeatherAdvisor.Evaluate("Rain", false).Level);
        Assert.Equal(Lit.OnWetsKind, WeatherAdvisor.Evaluate("Dry", true).Level);
        Assert.Equal(Lit.UnknownWeatherKind, WeatherAdvisor.Evaluate("Mixed", false).Level);

        // Lowering the first argument from 0.9 to 0.3 moves the advice from wets to inters, and
        // raising the others to 25 and 8 moves it to dry tyres.
        Assert.Equal(TyreKind.Wet, TyreChoice.Wanted(WeatherAdvisor.AssessDrying(0.9f, 20f, 0).RecommendedCompound, true));
        Assert.Equal(TyreKind.Inter, TyreChoice.Wanted(WeatherAdvisor.AssessDrying(0.3f, 20f, 0).RecommendedCompound, true));
        Assert.Equal(TyreKind.Dry, TyreChoice.Wanted(WeatherAdvisor.AssessDrying(0.9f, 25f, 8).RecommendedCompound, true));

        var window = WeatherAdvisor.AssessRainWindow(3, 2, false, 15f);
        Assert.Equal((2, 11), (window.BoxLapForWets, window.BoxLapForSlicks));
        // When both forecast values are null, no rain is forecast.
        Assert.False(WeatherAdvisor.AssessRainWindow(null, null, false, 15f).RainForecast);
    }

    [Fact]
    public void Compound_advice_keeps_the_dry_catalogue_keys_and_follows_stint_length()
    {
        string[] all = ["dry_soft", "dry_medium", "dry_hard", "wet", "inter"];
        // Long stints (30, or a second argument of 35) get hard, 20 gets medium and 10 gets soft,
        // and an empty list of available keys falls back to medium.
        Assert.Equal(CompoundCatalog.Hard, CompoundAdvisor.Recommend(30, 20, all).Key);
        Assert.Equal(CompoundCatalog.Medium, CompoundAdvisor.Recommend(20, 20, all).Key);
        Assert.Equal(CompoundCatalog.Soft, CompoundAdvisor.Recommend(10, 20, all).Key);
        Assert.Equal(CompoundCatalog.Hard, CompoundAdvisor.Recommend(10, 35, all).Key);
        Assert.Equal(CompoundCatalog.Medium, CompoundAdvisor.Recommend(10, 20, []).Key);
    }
}
