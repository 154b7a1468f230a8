/*
 * Checks that coach flavour keeps a radio line whole and sentence-shaped, and that the speech gate
 * knows its confirm phrases and spaces out repeats. The flavour test flips the static
 * CoachStyle.Profanity flag and restores it in a finally block, so other tests still see it off.
 * The gate test feeds one SpeechGate instance calls in time order, so each ShouldSpeak result
 * depends on the calls before it.
 */
using System.Text.RegularExpressions;
using Minotra.Desktop.Services;
using Xunit;

namespace Minotra.Tests.Desktop;

public class RadioLinesTests
{
    /// <summary>Whole sentences: capital after each full stop, closing mark, no stray spaces.</summary>
    private static void AssertSentences(string line)
    {
        Assert.Matches(@"^[A-Z].*[.!?]$", line);
        // Rejects double spaces, a space before punctuation, a lowercase letter starting a new
        // sentence and punctuation glued to a letter; "0.4" still passes because a digit follows
        // the dot.
        Assert.DoesNotMatch(@"  | [.,!?]|[.!?] [a-z]|[.,!?][A-Za-z]", line);
    }

    [Fact]
    public void Coach_flavour_keeps_the_line_and_its_numbers_whole_in_every_mood()
    {
        const string core = "Turn 3 costs you 0.4 s against lap 12.";
        string[] flavours = [L.FlavFast, L.FlavStint, L.FlavPlan, L.FlavInfo, L.FlavReview, L.FlavLate,
            L.FlavOwnCall, L.RunBenchmark, L.FlavKeeper, L.FlavTrapTurn];
        try
        {
            foreach (var profane in new[] { false, true })
            {
                // Every mood and flavour kind is run with profanity both off and on.
                CoachStyle.Profanity = profane;
                foreach (var mood in CoachStyle.Moods)
                foreach (var kind in flavours)
                    for (int i = 0; i < 6; i++)
                    {
                        // CleanLanguage runs after Wrap, so any profane wording is replaced before
                        // the core and sentence checks.
                        var line = CoachStyle.CleanLanguage(CoachStyle.Wrap(mood, kind, core));
                        Assert.Contains(core, line);
                        AssertSentences(line);
                    }
            }
        }
        finally { CoachStyle.Profanity = false; }

        // Flavour maps the line's kind to a flavour kind; a kind without one leaves the line alone.
        Assert.Matches("^" + Regex.Escape(core) + " [A-Z]", CoachStyle.Flavour("Normal", L.KindSector, core));
        // An unknown kind returns the core unchanged, with no trailing flavour.
        Assert.Equal(core, CoachStyle.Flavour("Normal", "no_such_kind", core));
    }

    [Fact]
    public void Gate_recognises_its_confirm_phrases_and_repeats_them_by_their_cadence()
    {
        string[] events =
        [
            ConfirmOneLapToGo.Whole, ConfirmLastLap.Whole, ConfirmFinalStandings.Whole, ConfirmWarmupLimit.Whole,
            ConfirmPitStop.Whole, ConfirmCarSaved.Whole, ConfirmPackChange.FragDefault, ConfirmPackChange.FragFuelCliff,
            ConfirmManySat.Whole, ConfirmTrackHot.Whole, ConfirmTrackCold.Whole, ConfirmTorqueUp.Whole,
            ConfirmTorqueDown.Whole, ConfirmAsOpponent50.Whole, ConfirmStabilityUp.Whole, ConfirmStabilityDown.Whole,
            ConfirmEbrakeUp.Whole, ConfirmEbrakeDown.Whole, ConfirmDruUp.Whole, ConfirmDruDown.Whole,
            ConfirmBrakeBias.FragForwardStandby, ConfirmBrakeBias.FragRearStandby, ConfirmTcOn.Whole,
            ConfirmTcOff.Whole, ConfirmAbsOn.Whole, ConfirmAbsOff.Whole,
        ];
        Assert.All(events, e => { Assert.True(SpeechGate.IsEvent(e)); AssertSentences(e); });
        // The pit-box reminder is not an event; the cadence checks below govern it instead.
        Assert.False(SpeechGate.IsEvent(ConfirmInPitLeft.Whole));
        Assert.True(SpeechGate.IsUrgent(SpotterSpeech.PCarLeft));

        var gate = new SpeechGate();
        // A fixed base time keeps the second offsets below exact.
        var t0 = new DateTime(2025, 6, 1, 14, 0, 0);
        // An event is spoken again only with another text.
        Assert.False(gate.ShouldSpeak(ConfirmLastLap.Whole, ConfirmLastLap.Whole, t0, t0.AddSeconds(-5), null, ConfirmLastLap.Whole));
        // The same event passes once the last argument holds a different text.
        Assert.True(gate.ShouldSpeak(ConfirmLastLap.Whole, ConfirmLastLap.Whole, t0, t0.AddSeconds(-5), null, ConfirmPitStop.Whole));
        // The pit-box reminder waits 90 s, the blue flag 30 s.
        string pit = ConfirmInPitLeft.Whole, blue = ConfirmBlueFlag.Whole;
        Assert.True(gate.ShouldSpeak(pit, pit, t0, null, null, null));
        Assert.False(gate.ShouldSpeak(pit, pit, t0.AddSeconds(89), null, null, null));
        // The 90 s wait is inclusive: 89 s is refused and exactly 90 s speaks.
        Assert.True(gate.ShouldSpeak(pit, pit, t0.AddSeconds(90), null, null, null));
        Assert.True(gate.ShouldSpeak(blue, blue, t0, null, null, null));
        // The blue flag's 30 s wait is likewise inclusive at its boundary.
        Assert.True(gate.ShouldSpeak(blue, blue, t0.AddSeconds(30), null, null, null));
    }
}
