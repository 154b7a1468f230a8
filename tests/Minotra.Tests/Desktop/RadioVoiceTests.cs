using System.Text.Json;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Stubs.ChatServer;
using Stubs.LicenceServer;
using Xunit;

namespace Minotra.Tests.Desktop;

public class RadioVoiceTests
{
    [Fact]
    public void Each_phase_tunes_its_roles_and_the_radio_window_decides_when_they_talk()
    {
        // The phases the writer names are the ones the roles are chosen for.
        Assert.Equal(RadioRoles.Qualifying, EngineerWriter.PhaseOf("Qualifying", false));
        // Stored settings: the race tunes the strategist and engineer, practice is unset, qualifying tunes no one.
        var race = RadioRoles.Parse("strategist, Engineer, x", RadioRoles.Race);
        var practice = RadioRoles.Parse(null, RadioRoles.Practice);
        var qualifying = RadioRoles.Parse("", RadioRoles.Qualifying);
        Assert.Equal("Engineer, Strategist", RadioRoles.Format(race));
        Assert.Equal(RadioRole.Strategist, RadioRoles.Speaker("track_down", race));
        Assert.Equal(RadioRole.Engineer, RadioRoles.Speaker("track_down", practice));
        Assert.Null(RadioRoles.Speaker("track_down", qualifying));
        // Safety lines are spoken even when no one is tuned.
        Assert.Equal(RadioRole.Engineer, RadioRoles.Speaker("spun", qualifying));
        Assert.Equal(RadioRole.Spotter, RadioRoles.Speaker("wall_hit", RadioRole.Engineer | RadioRole.Spotter));
        // A remote "say" is the engineer's to speak, also before the driver is out on track.
        Assert.True(CallSpeaker.IsActionable("say") && RadioText.PreDrivingKinds.Contains("say"));
        Assert.Equal(RadioRole.Engineer, RadioRoles.Speaker("say", practice));
        // The writer's brief keeps a role's sections whole, text right after the colon or none.
        Assert.Equal("Lap 5. Car behind", CallSpeaker.SituationForRole("Lap 5§gaps:Car behind§strategy:", RadioRole.Strategist));

        // Braking hard holds a lap read but not a puncture; down the straight the read goes.
        var window = new RadioWindow();
        window.Update(gas: 0f, brake: 0.9f, steer: 0.3f, speedKmh: 180f, inPitLane: false, onQualifyingLap: false);
        Assert.False(window.CanTalkNow("lap_report", TimeSpan.Zero));
        Assert.True(window.CanTalkNow(InGameLapFeed.DamagePuncture, TimeSpan.Zero));
        window.Update(1f, 0f, 0.02f, 250f, false, false);
        Assert.True(window.CanTalkNow("lap_report", TimeSpan.Zero));
        // Degrees of lock count as steering: 180 degrees is too much even after a long wait.
        window.Update(0f, 0f, 180f, 150f, false, false);
        Assert.False(window.CanTalkNow("lap_report", RadioEtiquette.RelaxAfter));
        window.Update(0f, 0f, 20f, 150f, false, false);
        Assert.True(window.CanTalkNow("lap_report", RadioEtiquette.RelaxAfter));
        // A qualifying lap holds everything until the pit lane.
        window.Update(1f, 0f, 0f, 250f, false, true);
        Assert.False(window.CanTalkNow("lap_report", TimeSpan.FromSeconds(30)));
        window.Update(0.2f, 0f, 0f, 60f, true, true);
        Assert.True(window.CanTalkNow("lap_report", TimeSpan.Zero));
    }

    [Fact]
    public void Numbers_and_times_are_read_as_words()
    {
        string line = SpokenText.Prepare(RadioSpeech.Humanize("lap_report",
            "P3, gap +1.4s, last lap 1:32.4, box L12", true, new Random(1)), true);
        Assert.Equal("Position three, gap plus one point four seconds, last lap one thirty-two point four, box lap twelve", line);
        Assert.Equal("Twenty-five point six off in sector two, car number seven",
            SpokenText.Prepare(RadioSpeech.Humanize("", "25,6 off in s2, car #7", true, new Random(1))));
        Assert.Equal("one oh five point three", VoiceLines.SpokenLapTime(65_300));
        Assert.Equal("Leader Did Not Start and rival Disqualified and track Clear",
            RadioSpeech.Humanize("", "Leader DNS and rival DQ and track CLR", true, new Random(1)));
        // Figures the facts hold are not invented: spoken hundreds add up, and the unit word is no ten.
        Assert.False(SpokenNumbers.Invents("Fronts at two hundred and five", "front temps 205"));
        Assert.False(SpokenNumbers.Invents("Fuel at five percent", "fuel 5"));
    }

    [Fact]
    public void Voice_lines_word_an_incident_by_its_impact_and_the_coach_mood_sets_the_writer_voice()
    {
        var damage = new Dictionary<string, float> { ["aero"] = 0.2f };
        Incident Hit(ImpactKind kind) => new(5, 0.3f, kind, false, 200f, 120f, 80f, 2f, 1f, damage, false);
        var heavy = VoiceLines.IncidentCall(Hit(ImpactKind.Collision), "turn three", 0.8f, true, "Smith");
        Assert.Contains("Smith turn three", heavy);
        Assert.Contains("aero", heavy);
        Assert.Contains("zero point eight seconds", heavy);
        var light = VoiceLines.IncidentCall(Hit(ImpactKind.Contact), "turn three", 0.8f, true);
        Assert.Contains("turn three", light);
        Assert.DoesNotContain("aero", light, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("aero", VoiceLines.IncidentCall(Hit(ImpactKind.Shunt), "", 0f, false), StringComparison.OrdinalIgnoreCase);

        // The writer's moods are the coach's: a bored coach writes with the calm voice.
        Assert.Equal(CoachStyle.ZenGuidance, EngineerWriter.MoodGuidance("bored"));
        Assert.Equal(CoachStyle.NormalGuidance, EngineerWriter.MoodGuidance("no such mood"));
        Assert.Equal("Really bad, that corner again.", CoachStyle.CleanLanguage("Bloody hell, that shit corner again."));
    }

    [Fact]
    public void Writer_asks_the_local_server_and_cleans_its_answer_into_a_radio_line()
    {
        using var server = new EchoChatServer();
        var writer = new EngineerWriter { Endpoint = server.Endpoint, Model = "engineer-test", Mood = CoachStyle.Zen };
        CallRequest Reword(string canned) => new("pit_talk", "", canned, "race, lap 12", [], RadioRoles.Race, writer.Mood, false);

        Assert.Equal("Box this lap, the tyres are gone.", writer.TryWrite(Reword("**Box this lap,   the tyres are gone.**"), TimeSpan.FromSeconds(10)));
        Assert.Equal("ok via engineer-test", writer.LastStatus);
        using (var body = JsonDocument.Parse(server.Requests[0]))
        {
            Assert.Equal("engineer-test", body.RootElement.GetProperty("model").GetString());
            Assert.Contains(CoachStyle.ZenTone.Split('\n')[0], body.RootElement.GetProperty("messages")[0].GetProperty("content").GetString());
        }
        // A reply cut at the token cap keeps only its whole sentences.
        var rambling = "Box this lap for fresh tyres. " + string.Join(" ", Enumerable.Repeat("the rears are finished and", 10));
        Assert.Equal("Box this lap for fresh tyres.", writer.TryWrite(Reword(rambling), TimeSpan.FromSeconds(10)));
        // A reply that repeats what the driver just heard is refused.
        var heard = "Fuel is good, manage the tyres through sector two and keep pushing.";
        Assert.Null(writer.TryWrite(Reword(heard) with { Recent = [heard] }, TimeSpan.FromSeconds(10)));
        Assert.Equal("skipped: model repeated a recent line", writer.LastStatus);
    }

    [Fact]
    public void Writer_keeps_the_canned_line_when_the_server_is_down()
    {
        var request = new CallRequest("pit_talk", "", "Box this lap.", "", [], RadioRoles.Race, CoachStyle.Normal, true);
        Assert.Null(new EngineerWriter { Model = "" }.TryWrite(request));
        var writer = new EngineerWriter { Endpoint = $"http://127.0.0.1:{RefusingLicenceServer.FreePort()}/v1", Model = "engineer-test" };
        Assert.Null(writer.TryWrite(request, TimeSpan.FromSeconds(5)));
        Assert.StartsWith("error: HttpRequestException", writer.LastStatus);
        // After a failure it backs off instead of asking again on every call.
        Assert.Null(writer.TryWrite(request, TimeSpan.FromSeconds(5)));
        Assert.StartsWith("skipped: server backing off", writer.LastStatus);
    }

    [Fact]
    public void Wav_clips_join_into_one_take_with_their_pauses()
    {
        byte[] first = Wav(24_000, 2_400, 1000), second = Wav(24_000, 4_800, -1000);
        var joined = WavJoiner.Join([(first, 150), (second, 0)]);
        Assert.Equal(0.45, KokoroEngine.WavSeconds(joined), 3);
        // The pause is silence between the two clips' samples.
        int gapAt = 44 + 2_400 * 2, gapBytes = 24_000 * 150 / 1000 * 2;
        Assert.Equal(1000, BitConverter.ToInt16(joined, gapAt - 2));
        Assert.All(joined[gapAt..(gapAt + gapBytes)], b => Assert.Equal(0, b));
        Assert.Equal(-1000, BitConverter.ToInt16(joined, gapAt + gapBytes));
        Assert.Throws<InvalidDataException>(() => WavJoiner.Join([(first, 0), (Wav(16_000, 100, 1), 0)]));

        // The joined take then goes through the radio effect: key-up, carrier tail and key-off added.
        var path = Path.Combine(Path.GetTempPath(), $"minotra-test-{Guid.NewGuid():N}.wav");
        try
        {
            File.WriteAllBytes(path, joined);
            RadioFx.ProcessWav(path);
            Assert.Equal(0.45 + 0.33, KokoroEngine.WavSeconds(File.ReadAllBytes(path)), 3);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Chattiness_mute_and_the_flag_decide_which_calls_are_dropped()
    {
        Assert.Equal(Chattiness.Minimal, CallSpeaker.ParseChattiness(RadioText.MinimalChattiness));
        Assert.Equal(Chattiness.Chatty, CallSpeaker.ParseChattiness(RadioText.ChattyChattiness));
        Assert.Equal(Chattiness.Normal, CallSpeaker.ParseChattiness(VoiceKeys.DefaultChattiness));
        var window = new RadioWindow { Level = Chattiness.Minimal };
        Assert.True(window.ShouldDrop("lap_report"));
        Assert.False(window.ShouldDrop(InGameLapFeed.BestSector));
        Assert.False(window.ShouldDrop(InGameLapFeed.DamageEngine));
        window.Level = Chattiness.Normal;
        Assert.True(window.ShouldDrop(InGameLapFeed.SectorOwn));
        Assert.False(window.ShouldDrop("lap_report"));
        window.Level = Chattiness.Chatty;
        Assert.False(window.ShouldDrop(InGameLapFeed.SectorOwn));
        // A mute holds everything but the two damage calls that break it.
        window.MuteFor(TimeSpan.FromMinutes(1));
        Assert.True(window.ShouldDrop(InGameLapFeed.DamageEngine));
        Assert.False(window.ShouldDrop(InGameLapFeed.DamagePuncture));
        window.Unmute();
        // After the flag only the finishing calls are spoken.
        window.RaceOver = true;
        Assert.True(window.ShouldDrop("lap_report"));
        Assert.False(window.ShouldDrop(InGameLapFeed.FastestLapCall));
    }

    [Fact]
    public void Repeats_are_dropped_across_roles_and_within_one_voice()
    {
        var now = DateTime.UtcNow;
        var spoken = new List<(DateTime, RadioRole, string)>
            { (now.AddSeconds(-20), RadioRole.Strategist, "Box this lap for fresh tyres, the undercut works") };
        const string line = "Fresh tyres this lap, box box, the undercut is on";
        Assert.True(CallSpeaker.RepeatsOtherRole(line, RadioRole.Engineer, spoken, now));
        Assert.False(CallSpeaker.RepeatsOtherRole(line, RadioRole.Strategist, spoken, now));
        Assert.False(CallSpeaker.RepeatsOtherRole(line, RadioRole.Engineer, spoken, now + CallSpeaker.CrossRoleWindow));
        Assert.False(CallSpeaker.RepeatsOtherRole("Box box", RadioRole.Engineer, spoken, now));

        // One voice: a whole line waits two minutes, a repeated later sentence ten; warnings always go.
        var variety = new SpeechVariety();
        Assert.Equal("Track is 31 degrees.", variety.Apply("Track is 31 degrees.", false, now));
        Assert.Null(variety.Apply("Track is 31 degrees.", false, now.AddMinutes(1)));
        Assert.Equal("Lap twelve.", variety.Apply("Lap twelve. Track is 31 degrees.", false, now.AddMinutes(3)));
        Assert.Equal("Track is 31 degrees.", variety.Apply("Track is 31 degrees.", true, now.AddMinutes(4)));
    }

    [Fact]
    public void Spotter_calls_go_stale_and_clear_is_news_only_after_a_car()
    {
        var queued = DateTime.UtcNow;
        Assert.False(CallSpeaker.SpotterCallStale(RadioText.SpotterKind, queued, queued.AddSeconds(1), false));
        Assert.True(CallSpeaker.SpotterCallStale(RadioText.SpotterKind, queued, queued + CallSpeaker.SpotterMaxAge + TimeSpan.FromSeconds(0.1), false));
        Assert.True(CallSpeaker.SpotterCallStale(RadioText.SpotterKind, queued, queued, newerQueued: true));
        Assert.False(CallSpeaker.SpotterCallStale("lap_report", queued, queued.AddMinutes(1), true));

        var radar = new SideBySideSpotter();
        Assert.False(CallSpeaker.ClearIsNews(SpotterSpeech.POverlapLeftGone, null));
        var carLeft = radar.Update([(-2.0, 1.0)], 0);
        var clear = radar.Update([], 1);
        Assert.Equal(SpotterSpeech.POverlapLeftGone, clear);
        Assert.True(CallSpeaker.ClearIsNews(clear!, carLeft));
        Assert.False(CallSpeaker.ClearIsNews(clear!, clear));
    }

    /// <summary>A 16-bit mono WAV of one constant sample value.</summary>
    private static byte[] Wav(int rate, int samples, short value)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        for (int i = 0; i < samples; i++) w.Write(value);
        w.Flush();
        return ms.ToArray();
    }
}
