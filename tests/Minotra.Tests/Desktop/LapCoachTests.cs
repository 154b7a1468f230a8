using Minotra.Desktop.Services;
using Telemetry.Core;
using Xunit;

namespace Minotra.Tests.Desktop;

public class LapCoachTests
{
    const float TrackM = 4000f;
    static readonly float[] Apex = [0.2f, 0.5f, 0.8f];
    static readonly float[] Base = [150, 120, 170];       // km/h below 250 at each apex
    static readonly float[] SlowTurn2 = [150, 150, 170];
    static readonly float[] FastTurn1 = [120, 120, 170];

    static float Kmh(float f, float[] depth) =>
        250f - Enumerable.Range(0, 3).Sum(k => depth[k] * MathF.Exp(-MathF.Pow((f - Apex[k]) / 0.03f, 2)));

    /// <summary>A lap of the test's making: 1000 frames, a speed dip at each apex, time integrated
    /// over the distance, brake while slowing and full gas otherwise.</summary>
    static List<(float F, int Ms, float Kmh, float Gas, float Brake)> Lap(float[] depth)
    {
        var o = new List<(float, int, float, float, float)>();
        double ms = 0;
        for (int i = 0; i < 1000; i++)
        {
            float f = (i + 0.5f) / 1000, v = Kmh(f, depth);
            ms += (i == 0 ? 0.5 : 1) / 1000 * TrackM / (v / 3.6) * 1000;
            bool slowing = Kmh(f + 0.001f, depth) < v;
            o.Add((f, (int)ms, v, slowing ? 0f : 1f, slowing ? 0.8f : 0f));
        }
        return o;
    }

    /// <summary>Feeds lap <paramref name="lap"/> up to <paramref name="upTo"/> of its distance, then
    /// the first frame of the next lap, and returns what the coach says on that frame.</summary>
    static LapReview? Drive(LapCoach coach, int lap, float[] depth, int pitAt = -1, float upTo = 1f)
    {
        var s = Lap(depth);
        foreach (var (x, i) in s.Select((x, i) => (x, i)).Where(p => p.x.F < upTo))
            coach.Sample(lap, x.F, x.Ms, x.Kmh, x.Gas, x.Brake, false, i == pitAt, TrackM);
        return coach.Sample(lap + 1, s[0].F, s[0].Ms, s[0].Kmh, 1, 0, false, false, TrackM);
    }

    [Fact]
    public void A_lap_is_resampled_by_distance_onto_the_shared_grid()
    {
        // Uneven frames: denser late in the lap. 80 s at an even pace; speed rises with distance.
        var frames = Enumerable.Range(0, 120).Select(i => MathF.Sqrt(i / 120f) * 0.99f + 0.001f)
            .Select(f => (f, (int)(f * 80000), 100 + 100 * f, 1f, 0f, false)).ToList();

        var r = ResampledLap.From(frames);

        Assert.Equal(80f, r.LapS, 0.01f);
        Assert.Equal(40000f, r.MsAt(0.5f), 20f);
        Assert.Equal(100 + 100 * 200.5f / ResampledLap.Steps, r.Speed[200], 0.05f);
    }

    [Fact]
    public void Against_a_faster_reference_it_names_the_corner_that_lost_time_and_by_how_much()
    {
        var coach = new LapCoach();
        var first = Drive(coach, 0, Base)!;
        Assert.True(first.FirstLap && first.Clean);
        Assert.Equal(3, coach.Corners.Count);

        var review = Drive(coach, 1, SlowTurn2)!;

        Assert.Equal(first.LapS, review.ReferenceS);
        var worst = review.Corners.MaxBy(c => c.LostS)!;
        Assert.Equal(2, worst.Number);
        Assert.Equal(review.LapS - review.ReferenceS, worst.LostS, 0.02f);
        Assert.True(worst.LostS > 0.2f);
        Assert.All(review.Corners.Where(c => c != worst), c => Assert.Equal(0f, c.LostS, 0.01f));
        Assert.Equal(first.LapS, coach.ReferenceLapS);      // a slower lap leaves the reference

        var advice = LapCoach.Advise(review, null, 0f)!;
        Assert.Equal(2, advice.Corner);
        Assert.Contains(LapCoach.NameCorner(worst), advice.Spoken);
        Assert.Contains(VoiceLines.SpokenGap(worst.LostS), advice.Spoken);
    }

    [Fact]
    public void A_new_best_lap_becomes_the_reference_and_is_saved_and_loaded_per_game_track_and_car()
    {
        var coach = new LapCoach();
        Drive(coach, 0, Base);
        coach.ExportReference();                            // saved: the flag clears
        var best = Drive(coach, 1, FastTurn1)!;
        Assert.True(coach.ReferenceChanged);
        Assert.Equal(best.LapS, coach.ReferenceLapS);
        Assert.True(best.LapS < best.ReferenceS);           // compared with the old reference first

        var dir = Path.Combine(AppPaths.Root, "coach-test-" + Guid.NewGuid().ToString("N"));
        string PathFor(string car) => Path.Combine(dir, LapCoach.KeyFor("acc", "Monza", "", car) + ".json");
        try
        {
            LapCoach.Save(PathFor("Ferrari 296 GT3"), coach.ExportReference()!);
            Assert.False(coach.ReferenceChanged);

            var next = new LapCoach();
            Assert.Null(LapCoach.Load(PathFor("BMW M4 GT3")));
            Assert.True(next.ImportReference(LapCoach.Load(PathFor("Ferrari 296 GT3"))));
            Assert.Equal(best.LapS, next.ReferenceLapS);
            Assert.True(next.ReferenceFromEarlier && !next.ReferenceChanged);
            Assert.Equal(coach.Corners, next.Corners);
            var again = Drive(next, 5, Base)!;
            Assert.Equal(best.LapS, again.ReferenceS);
            Assert.Equal(1, again.Corners.MaxBy(c => c.LostS)!.Number);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void Laps_too_short_or_through_the_pits_are_not_compared_or_kept()
    {
        var coach = new LapCoach();
        Drive(coach, 0, Base);
        float reference = coach.ReferenceLapS;

        Assert.Null(Drive(coach, 1, FastTurn1, pitAt: 500));
        Assert.Null(Drive(coach, 2, FastTurn1, upTo: 0.9f));
        Assert.Equal(reference, coach.ReferenceLapS);
        Assert.NotNull(Drive(coach, 3, Base));

        // The live delta keeps its best lap the same way: a faster lap through the pits is not it.
        var delta = new LapDelta();
        var laps = new[] { Lap(Base), Lap(FastTurn1), Lap(Base) };
        for (int n = 0; n < 3; n++)
            foreach (var (x, i) in laps[n].Select((x, i) => (x, i)).Take(n == 2 ? 700 : 1000))
                delta.Sample(n, x.F, x.Ms, n > 0 ? laps[n - 1][^1].Ms : 0, 0, n == 1 && i == 500);
        var at = laps[2][650];
        Assert.Equal(0f, delta.DeltaNow(at.F, at.Ms)!.Value, 0.01f);
    }
}
