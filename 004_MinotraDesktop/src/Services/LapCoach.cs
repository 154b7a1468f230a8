namespace Minotra.Desktop.Services;

using System.IO;
using System.Text.Json;

/// <summary>
/// The lap coach, in two layers.
///
/// Live (every frame): the samples of the current lap are stored against the
/// lap fraction. As soon as the car clears a reference corner, the corner is
/// timed against the reference lap and may become a live candidate.
///
/// Lap-end: the lap is resampled and compared corner by corner with the best
/// clean lap so far. The result becomes notes, a spoken tip and a text body.
/// A new best clean lap becomes the reference.
/// </summary>
public sealed class LapCoach
{
    public const int Bins = 400;
    private const float DefaultTrackMetres = 4000f;

    private readonly List<(float Frac, int Ms, float Kmh, float Gas, float Brake, bool Off)> lap = [];
    private int curLap = -1;
    private bool lapInPit;
    private int lapRollovers;                              // lap-index changes since Reset

    private ResampledLap? refLap;
    private IReadOnlyList<CoachCorner> corners = [];
    private float[] refDrive = [];
    private int nextCorner;
    private CornerLive? liveCandidate;

    private float trackM = DefaultTrackMetres;
    private readonly List<float> clean = [];               // lap times, in order
    private readonly List<float[]> cleanCorners = [];      // per-corner time, per clean lap

    public IReadOnlyList<CoachCorner> Corners => corners;
    public bool HasReference => refLap != null;
    public bool ReferenceFromEarlier { get; private set; }
    public float ReferenceLapS => refLap?.LapS ?? 0f;
    public bool ReferenceChanged { get; private set; }

    public void Reset()
    {
        lap.Clear();
        curLap = -1;
        lapInPit = false;
        refLap = null;
        corners = [];
        refDrive = [];
        nextCorner = 0;
        liveCandidate = null;
        lapRollovers = 0;
        clean.Clear();
        cleanCorners.Clear();
        ReferenceFromEarlier = false;
        ReferenceChanged = false;
    }

    /// <summary>
    /// Hands over the pending live candidate once and clears it.
    /// </summary>
    public CornerLive? TakeLive()
    {
        var c = liveCandidate;
        liveCandidate = null;
        return c;
    }

    /// <summary>
    /// One sim frame. Returns a LapReview only on the frame the lap index
    /// moves on by one and the lap just closed was not flagged (pit, restart
    /// or a jump in the lap fraction); otherwise null. Samples that do not
    /// move forward in fraction and time are dropped.
    /// </summary>
    public LapReview? Sample(int completedLaps, float frac, int currentLapMs,
                             float speedKmh, float gas, float brake, bool offTrack,
                             bool inPit, float trackLengthM)
    {
        // Lengths of 100 m or less keep the previous value. Reset does not restore the default.
        if (trackLengthM > 100f) trackM = trackLengthM;

        LapReview? done = null;

        if (completedLaps != curLap)
        {
            // Only a step of exactly one lap closes a lap for review. Larger jumps, a decrease and
            // the first lap seen are dropped. Review must run before lap.Clear(), because it reads
            // the closing lap's samples.
            if (curLap >= 0 && completedLaps == curLap + 1 && !lapInPit)
                done = Review(completedLaps);

            if (curLap >= 0) lapRollovers++;
            lap.Clear();
            curLap = completedLaps;
            // The new lap starts flagged if the car is in the pit on its first frame.
            lapInPit = inPit;
            nextCorner = 0;
        }

        if (inPit) lapInPit = true;

        // Out-of-range samples are skipped only after the lap rollover has been handled, so a
        // review can still be returned on this frame.
        if (frac is < 0f or > 1f || currentLapMs <= 0) return done;

        // The fraction jumped back without a new lap index: a restart, so
        // this lap no longer counts.
        if (lap.Count > 0)
        {
            var prev = lap[^1];
            // A drop of more than half a lap on an unchanged lap index flags the lap. The sample
            // is also discarded.
            if (frac < prev.Frac - 0.5f)
            {
                lapInPit = true;
                return done;
            }
            // Replay ends, car resets and post-crash rollbacks are otherwise
            // accepted as one long sample-to-sample jump on an unchanged lap.
            if (frac - prev.Frac > 0.05f)
                lapInPit = true;
            // Fraction and time stay strictly increasing. TimeAt's interpolation depends on that.
            if (frac <= prev.Frac || currentLapMs <= prev.Ms) return done;
        }

        lap.Add((frac, currentLapMs, speedKmh,
                 Math.Clamp(gas, 0f, 1f), Math.Clamp(brake, 0f, 1f), offTrack));
        DriveUpdate(frac);
        return done;
    }

    /// <summary>
    /// Scores every reference corner the car has just cleared. A corner only
    /// counts when it was sampled from its start on this lap and does not run
    /// to the line; an implausible gap to the reference is ignored. The
    /// result replaces the live candidate.
    /// </summary>
    private void DriveUpdate(float d)
    {
        // At least five samples are required before anything is scored.
        if (lapInPit || refLap == null || corners.Count == 0 || lap.Count < 5)
            return;

        // A loop, because one frame can pass the end of several corners.
        while (nextCorner < corners.Count && d >= corners[nextCorner].EndFrac)
        {
            var c                  = corners[nextCorner++];
            // The first sample must lie within 1% of lap fraction after the corner start. Corners
            // ending at the line (EndFrac 1.0) are never scored live.
            bool openable          = c.EndFrac < 0.999f && lap[0].Frac <= c.StartFrac + 0.01f;
            if (!openable) continue;      // corner not fully sampled on this lap

            float t0 = TimeAt(c.StartFrac), t1 = TimeAt(c.EndFrac);
            if (t0 < 0 || t1 <= t0) continue;

            var d2 = refLap.Drive(c);
            float lost = (t1 - t0) / 1000f - d2.TimeS;
            // Gaps larger than the reference corner time, or 5 s when that is larger, are dropped.
            // Example: a 3 s corner allows up to ±5 s; an 8 s corner allows ±8 s.
            if (Math.Abs(lost) > Math.Max(5f, d2.TimeS)) continue;

            float minKmh = float.MaxValue;
            float? apex = null;
            foreach (var s in lap)
            {
                if (s.Frac < c.StartFrac || s.Frac > c.EndFrac) continue;
                // Takes the first sample up to the corner's ApexFrac with brake above 0.2.
                // Multiplied by the track length, the fraction difference gives metres; positive
                // means later than the reference. Example: 0.001 × 4000 m = 4 m.
                if (apex is null && s.Frac <= c.ApexFrac && s.Brake > 0.2f) apex = s.Frac;
                minKmh = Math.Min(minKmh, s.Kmh);
            }
            // No sample fell inside the corner.
            if (minKmh == float.MaxValue) continue;

            liveCandidate = new CornerLive(c,
                lost,
                apex.HasValue && d2.BrakeFrac.HasValue
                    ? (apex.Value - d2.BrakeFrac.Value) * trackM : null,
                minKmh - d2.MinSpeedKmh);
        }
    }

    /// <summary>
    /// Lap time in ms at a lap fraction, interpolated between the lap's own
    /// samples; -1 when the samples do not cover it.
    /// </summary>
    private float TimeAt(float frac)
    {
        var first = lap[0];
        // Before the first sample, time is scaled linearly from zero, but only when that sample is
        // within 2% of the line. Example: first sample at 0.01 with 500 ms gives 250 ms at 0.005.
        if (frac <= first.Frac)
            return first.Frac < 0.02f && frac >= 0f
                ? first.Ms * (frac / Math.Max(1e-6f, first.Frac))
                : -1f;
        for (int i = 1; i < lap.Count; i++)
        {
            var a = lap[i - 1];
            var b = lap[i];
            if (b.Frac < frac) continue;
            if (a.Frac > frac) return -1f;
            return a.Ms + (b.Ms - a.Ms) * ((frac - a.Frac) / Math.Max(1e-6f, b.Frac - a.Frac));
        }
        // Beyond the last sample.
        return -1f;
    }

    private LapReview? Review(int lapIndex)
    {
        // A lap needs at least 60 samples, must start by 5% and must reach 95%. Otherwise it
        // yields no review.
        if (lap.Count < 60 || lap[0].Frac > 0.05f || lap[^1].Frac < 0.95f) return null;
        var res = ResampledLap.From(lap);
        bool resampleClean = !res.AnyOff;
        bool firstLap = refLap == null;

        // With no reference yet, corners come from this lap itself. They are used only for notes.
        var cs = corners.Count > 0 ? corners : Detect(res);
        var notes = Notes(res, cs);

        var cmp = new List<CornerCompare>();
        // Without a reference, both loss figures are just this lap's time.
        float lostS = res.LapS, refLostS = res.LapS;

        if (refLap != null && corners.Count > 0)
        {
            var mine = new float[corners.Count];
            for (int i = 0; i < corners.Count; i++)
            {
                var c = corners[i];
                var o = res.Drive(c);
                var f = refLap.Drive(c);
                mine[i] = o.TimeS;
                // refDrive holds each corner's fastest clean time so far. Only clean laps lower
                // it, and the length guard keeps it in step with the corner list.
                if (resampleClean && i < refDrive.Length && o.TimeS < refDrive[i])
                    refDrive[i] = o.TimeS;

                cmp.Add(new CornerCompare(c,
                    o.TimeS - f.TimeS,
                    o.BrakeFrac.HasValue && f.BrakeFrac.HasValue
                        ? (o.BrakeFrac.Value - f.BrakeFrac.Value) * trackM : null,
                    o.MinSpeedKmh - f.MinSpeedKmh,
                    o.FullGasFrac.HasValue && f.FullGasFrac.HasValue
                        ? (o.FullGasFrac.Value - f.FullGasFrac.Value) * trackM : null,
                    o.ExitSpeedKmh - f.ExitSpeedKmh,
                    o.WentOff));
            }

            // Reference lap time minus every corner's saving from its best clean pass. Example: a
            // 90.0 s reference whose corners were beaten by 0.2 s and 0.1 s gives 89.7 s. refDrive
            // already includes this lap's clean corners.
            lostS    = refLap.LapS - corners.Select((c, i) => refLap.Drive(c).TimeS - refDrive[i]).Sum();
            refLostS = refLap.LapS;
            if (resampleClean) cleanCorners.Add(mine);
        }

        if (resampleClean) clean.Add(res.LapS);

        var rev = new LapReview(lapIndex, res.LapS, refLostS, cmp, lostS, resampleClean, notes, cs.Count, firstLap);

        // The review above is built before adopting, so a new best is still compared against the
        // old reference.
        if (resampleClean && (refLap == null || res.LapS < refLap.LapS))
        {
            int before = corners.Count;
            Adopt(res);                        // first clean lap, or a new best
            ReferenceFromEarlier = false;
            ReferenceChanged = true;
            // cleanCorners rows are indexed by corner. When the re-detected corner count changes,
            // old rows would point at the wrong corners. With the same count, the rows stay in
            // place even if the corners moved.
            if (corners.Count != before)
                cleanCorners.Clear();          // new corner list → nothing to link to
        }
        return rev;
    }

    private void Adopt(ResampledLap l)
    {
        refLap = l;
        corners = Detect(l);
        refDrive = corners.Select(c => l.Drive(c).TimeS).ToArray();
    }

    /// <summary>
    /// Per-corner notes from one lap: went off, a long coast, or a light
    /// brake into a big slowdown.
    /// </summary>
    private static List<CornerNote> Notes(ResampledLap l, IReadOnlyList<CoachCorner> cs)
    {
        var o = new List<CornerNote>();
        foreach (var c in cs)
        {
            var d = l.Drive(c);
            // Each corner gets at most one note, checked in this order.
            if (d.WentOff) { o.Add(new CornerNote(c, alz.asu.G(), 0f)); continue; }

            if (d.CoastS >= 0.6f) { o.Add(new CornerNote(c, alz.asu.Jg(), d.CoastS)); continue; }

            float peak = d.PeakBrake;
            // Speed at the corner's start bin minus its minimum must be at least 60 km/h. Peak
            // brake must lie between 0.05 and 0.6.
            if (peak > 0.05f && peak < 0.6f && l.Speed[(int)(c.StartFrac * Bins)] - d.MinSpeedKmh >= 60f)
                o.Add(new CornerNote(c, alz.asu.JH(), d.PeakBrake));
        }
        return o;
    }

    /// <summary>
    /// The reference lap's time and bin arrays for saving. Clears
    /// ReferenceChanged. Null before any clean lap is adopted.
    /// </summary>
    public CoachReferenceData? ExportReference()
    {
        // The caller is expected to save after export, so the flag clears here.
        ReferenceChanged = false;
        return refLap == null ? null
            : new CoachReferenceData(refLap.LapS, refLap.Ms, refLap.Speed, refLap.Gas, refLap.Brake);
    }

    /// <summary>
    /// Adopts a saved reference lap. Rejects data whose arrays do not have
    /// the bin count or whose lap time is not above 10 s. Returns true when
    /// corners were found on it. ReferenceChanged is left false.
    /// </summary>
    public bool ImportReference(CoachReferenceData? data)
    {
        // The negated comparison also rejects a NaN lap time.
        if (data == null || data.Ms.Length != Bins || data.Speed.Length != Bins
            || data.Gas.Length != Bins || data.Brake.Length != Bins || !(data.LapS > 10f))
            return false;

        Adopt(ResampledLap.FromArrays(data));
        ReferenceFromEarlier = true;
        // An imported reference does not count as changed, so it is not saved straight back.
        ReferenceChanged = false;
        return corners.Count > 0;
    }

    // --- reference persistence ---

    public static CoachReferenceData? Load(string path)
    {
        // A missing file or any read or parse error yields null.
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<CoachReferenceData>(File.ReadAllText(path))
                : null;
        }
        catch { return null; }
    }

    public static void Save(string path, CoachReferenceData data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(data));
        }
        catch (Exception x) { Telemetry.Core.AppLog.Warn(alz.asu.Jh() + x.Message); }
    }

    /// <summary>
    /// game/track/layout/car with characters not allowed in file names and
    /// spaces turned into hyphens, lower-cased.
    /// </summary>
    public static string KeyFor(string game, string track, string layout, string car)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars();
        // Inputs that differ only in a replaced character or in case map to the same key.
        return new string($"{game}{alz.asu.JI()}{track}{alz.asu.JI()}{layout}{alz.asu.JI()}{car}"
            .Select(c => bad.Contains(c) || c == ' ' ? '-' : c)
            .ToArray())
            .ToLowerInvariant();
    }

    // --- progress + live advice ---

    /// <summary>
    /// Needs three clean laps or returns null. The most improved and the
    /// weakest corner each need three clean passes and 0.05 s to be named.
    /// </summary>
    public CoachProgress? Progress()
    {
        if (clean.Count < 3) return null;

        float first = clean[0];
        float best  = clean.Min();
        float avg3  = clean.TakeLast(3).Average();
        var last5   = clean.TakeLast(5).ToList();
        // Spread of the last five clean laps, or fewer if fewer exist.
        float consistency = last5.Max() - last5.Min();

        CoachCorner? imp = null, wk = null;
        float impS = 0f, wkS = 0f;

        if (cleanCorners.Count >= 3 && corners.Count > 0)
        {
            for (int i = 0; i < corners.Count; i++)
            {
                // Rows recorded before a corner existed are skipped by the length check.
                var times = cleanCorners.Where(a => a.Length > i).Select(a => a[i]).ToList();
                if (times.Count < 3) continue;

                // First pass minus best pass. Example: times 3.4, 3.1, 3.2, 3.3 s give 0.3 s
                // improvement. The weakest score is mean(3.1, 3.2, 3.3) − 3.1 = 0.1 s.
                float w = times[0] - times.Min();
                // Strict comparison keeps the earlier corner on ties.
                if (w > impS) { impS = w; imp = corners[i]; }

                float s = times.TakeLast(3).Average() - times.Min();
                if (s > wkS)  { wkS  = s; wk  = corners[i]; }
            }
        }

        return new CoachProgress(clean.Count, first, best, avg3, consistency,
            impS >= 0.05f ? imp : null, impS,
            wkS  >= 0.05f ? wk  : null, wkS);
    }

    /// <summary>
    /// Clean laps recorded this session.
    /// </summary>
    public int CleanLaps => clean.Count;

    /// <summary>
    /// Corners are the speed minima: a bin that is the slowest within ±6 bins
    /// and at least 15 km/h below the fastest of the previous 40 bins
    /// (wrapping at the line); minima closer than 12 bins merge into the
    /// slower one. A corner runs from the fastest point after the previous
    /// corner to the fastest point before the next. Its kind comes from the
    /// apex speed; the corner after the longest full-gas run (over 20 bins)
    /// and the slowest corner are marked.
    /// </summary>
    internal static IReadOnlyList<CoachCorner> Detect(ResampledLap l)
    {
        var s = l.SmoothSpeed();

        var cand = new List<int>();
        for (int i = 0; i < Bins; i++)
        {
            bool min = true;
            for (int k = -6; k <= 6 && min; k++)
            {
                int j = i + k;
                // On equal speeds only the earliest bin in the window counts. This stops a flat
                // stretch from producing several minima. This window does not wrap at the line.
                if (j >= 0 && j < Bins && j != i && (s[j] < s[i] || (s[j] == s[i] && j < i))) min = false;
            }
            if (!min) continue;

            float hi = 0;
            for (int j = Math.Max(0, i - 40); j < i; j++) hi = Math.Max(hi, s[j]);
            // Near the line, the look-back continues from the end of the lap. Example: bin 10 also
            // checks bins 370 to 399.
            if (i < 40)
                for (int j = Bins - (40 - i); j < Bins; j++) hi = Math.Max(hi, s[j]);
            if (hi - s[i] < 15f) continue;

            // Minima under 12 bins apart merge, keeping the slower one.
            if (cand.Count > 0 && i - cand[^1] < 12) { if (s[i] < s[cand[^1]]) cand[^1] = i; continue; }
            cand.Add(i);
        }

        if (cand.Count == 0) return [];

        var edges = new List<int> { 0 };
        for (int i = 0; i + 1 < cand.Count; i++)
        {
            int m = cand[i];
            // Strict comparison keeps the earliest fastest bin as the boundary.
            for (int j = cand[i]; j <= cand[i + 1]; j++) if (s[j] > s[m]) m = j;
            edges.Add(m);
        }
        // The first corner starts at 0 and the last ends at Bins, which is fraction 1.0.
        edges.Add(Bins);
        var spans = cand.Select((bi, i) =>
        {
            int gas = 0, run = 0;
            // The longest run of bins with gas above 0.9, from the corner's start edge up to its
            // minimum.
            for (int j = edges[i]; j < bi; j++) { run = l.Gas[j] > 0.9f ? run + 1 : 0; gas = Math.Max(gas, run); }
            return gas;
        }).ToArray();

        // MinBy and MaxBy take the first index on ties.
        int slowI = Enumerable.Range(0, cand.Count).MinBy(i => s[cand[i]]);
        int straightI = Enumerable.Range(0, cand.Count).MaxBy(i => spans[i]);

        var o = new List<CoachCorner>();
        for (int i = 0; i < cand.Count; i++)
        {
            float kmh = s[cand[i]];
            string kind = kmh < 90 ? alz.asu.Jj() : kmh < 150 ? alz.asu.JJ() : alz.asu.Ji();
            string desc = i == straightI && spans[i] > 20 ? kind + alz.asu.Jk()
                        : i == slowI ? alz.asu.JK() : kind;
            // The apex sits mid-bin. Example: bin 100 gives 100.5 / 400 = 0.25125.
            o.Add(new CoachCorner(i + 1, edges[i] / 400f, (cand[i] + 0.5f) / 400f, edges[i + 1] / 400f, kmh, desc));
        }
        return o;
    }

    /// <summary>
    /// The end-of-lap tip. The first lap gets its most pressing note or a
    /// corner count. A corner named by the last tip that is now clearly
    /// better gets a follow-up. Otherwise the corner that lost the most (at
    /// least 0.1 s) is named with its cause, unless that repeats the last tip
    /// without getting worse.
    /// </summary>
    public static CoachAdvice? Advise(LapReview review, CoachAdvice? previous, float previousLostS,
                                      string mood = "Supportive")
    {
        if (review.FirstLap)
        {
            var pending = PendingNote(review.Notes);
            return pending != null ? AdviceFromNote(pending, mood, true) : new CoachAdvice(alz.asu.Jm(), 0, alz.asu.Jm(),
                CoachStyle.Wrap(mood, alz.asu.Jm(), review.CornerCount > 0 ? alz.asu.Jl() + VoiceLines.NumberWords(Math.Min(review.CornerCount, 99)) + alz.asu.JM() : alz.asu.JL()),
                alz.asu.JN() + review.LapS.ToString(alz.asu.iS()) + alz.asu.Jn() + review.CornerCount + alz.asu.JO());
        }

        // The biggest loss last time: if it is clearly better now, say so.
        if (previous is { Kind: { } kind } && kind == alz.asu.Jo())
        {
            var follow = review.Corners.FirstOrDefault(c => c.Corner.Number == previous.Corner);
            // A follow-up needs an improvement of more than 0.08 s and a loss now under 0.05 s.
            // Example: 0.25 s before, 0.04 s now.
            if (follow != null && follow.LostS < previousLostS - 0.08f && follow.LostS < 0.05f)
            {
                string msg = alz.asu.JP() + follow.Corner.Short + alz.asu.Hi() +
                    (follow.LostS <= -0.05f ? alz.asu.JQ() + VoiceLines.SpokenGap(-follow.LostS) + alz.asu.Jq() : alz.asu.Jp());
                return new CoachAdvice(alz.asu.JR(), follow.Corner.Number, previous.Cause,
                    CoachStyle.Wrap(mood, alz.asu.JR(), msg),
                    alz.asu.Jr() + follow.Corner.Number + alz.asu.JS() + previousLostS.ToString(alz.asu.it())
                    + alz.asu.Js() + follow.LostS.ToString(alz.asu.iV()) + alz.asu.JT());
            }
        }

        var worst = review.Corners.Where(c => c.LostS >= 0.1f).OrderByDescending(c => c.LostS).FirstOrDefault();
        if (worst == null)
        {
            // No corner lost a tenth: fall back to a pending note, unless it
            // is the same corner and cause as the last tip.
            var pending = PendingNote(review.Notes);
            // With no previous tip the comparison is false, so the note is returned.
            if (pending != null && !(previous?.Corner == pending.Corner.Number && previous.Cause == pending.Cause))
                return AdviceFromNote(pending, mood, false);
            return null;
        }

        string cause = CauseOf(worst);
        // Same corner and cause as the last tip, and not clearly worse: stay quiet.
        if (previous is { Kind: { } prevKind }
            && prevKind == alz.asu.Jo()
            && previous.Corner == worst.Corner.Number
            && previous.Cause == cause
            && worst.LostS < previousLostS + 0.1f)
            return null;

        string gap = VoiceLines.SpokenGap(worst.LostS);
        string corner = worst.Corner.Spoken;

        string spoken = cause == alz.asu.G() ? alz.asu.JW() + corner + alz.asu.Jw() + gap + alz.asu.JX()
                : cause == alz.asu.Jt() ? Upper(corner) + alz.asu.Jx() + MetresWords(-worst.BrakeDiffM!.Value) + alz.asu.JY() + gap + alz.asu.Jy()
                : cause == alz.asu.JU() ? Upper(corner) + alz.asu.JZ() + gap + alz.asu.Jz()
                : cause == alz.asu.Ju() ? Upper(corner) + alz.asu.jA() + WordCount(-worst.MinSpeedDiffKmh) + alz.asu.ja() + gap + alz.asu.jB()
                : cause == alz.asu.JV() ? Upper(corner) + alz.asu.jb() + MetresWords(worst.GasDiffM!.Value) + alz.asu.jC() + gap + alz.asu.jc()
                : cause == alz.asu.Jv() ? Upper(corner) + alz.asu.jD() + WordCount(-worst.ExitSpeedDiffKmh) + alz.asu.jd() + gap + alz.asu.jE()
                : Upper(corner) + alz.asu.je() + gap + alz.asu.jF();

        string work = cause == alz.asu.G() ? alz.asu.jf()
                : cause == alz.asu.Jt() ? alz.asu.jG() + Math.Abs(worst.BrakeDiffM.GetValueOrDefault()).ToString(alz.asu.BZ()) + alz.asu.jg()
                : cause == alz.asu.JU() ? alz.asu.jH()
                : cause == alz.asu.Ju() ? alz.asu.jh()
                : cause == alz.asu.JV() ? alz.asu.jI() + Math.Abs(worst.GasDiffM.GetValueOrDefault()).ToString(alz.asu.BZ()) + alz.asu.ji()
                : cause == alz.asu.Jv() ? alz.asu.jJ()
                : alz.asu.jj();

        string body = alz.asu.jK() + work + alz.asu.Hi() + alz.asu.Jr() + worst.Corner.Number + alz.asu.bg() + worst.Corner.Description
            + alz.asu.jk() + worst.Corner.ApexSpeedKmh.ToString(alz.asu.BZ()) + alz.asu.jL()
            + alz.asu.jl() + worst.LostS.ToString(alz.asu.it()) + alz.asu.jM()
            + (worst.BrakeDiffM is { } bm
                ? alz.asu.jN() + Math.Abs(bm).ToString(alz.asu.BZ()) + alz.asu.jn() + (bm < 0 ? alz.asu.jo() : alz.asu.jO()) + alz.asu.jP()
                : alz.asu.jm())
            + alz.asu.jp() + worst.MinSpeedDiffKmh.ToString(alz.asu.jQ()) + alz.asu.jq()
            + (worst.GasDiffM is { } gm
                ? alz.asu.jR() + Math.Abs(gm).ToString(alz.asu.BZ()) + alz.asu.jn() + (gm > 0 ? alz.asu.jS() : alz.asu.jr()) + alz.asu.Hi()
                : alz.asu.I())
            + alz.asu.js() + worst.ExitSpeedDiffKmh.ToString(alz.asu.jQ()) + alz.asu.jT()
            + (worst.WentOff ? alz.asu.jt() : alz.asu.I())
            + alz.asu.jU()
            + cause
            + alz.asu.Cx();

        return new CoachAdvice(alz.asu.Jo(), worst.Corner.Number, cause,
            CoachStyle.Wrap(mood, alz.asu.Jo(), spoken),
            body);
    }

    /// <summary>
    /// Live tip from a corner candidate: praise or a repeat warning when it is
    /// the corner the last tip named, a note when the corner was clearly
    /// quicker than the reference, and, when chatty, a call-out of a big loss.
    /// </summary>
    public static CoachAdvice? AdviseLive(CornerLive live, CoachAdvice? lastTip, bool chatty,
                                          string mood = "Supportive")
    {
        bool same = lastTip is { Kind: { } kind } && kind == alz.asu.Jo() && lastTip.Corner == live.Corner.Number;
        string body = alz.asu.ju() + live.Corner.Number + alz.asu.jV() + live.LostS.ToString(alz.asu.iV()) + alz.asu.jv()
            + (live.BrakeDiffM is { } bm
                ? alz.asu.jW() + Math.Abs(bm).ToString(alz.asu.BZ()) + alz.asu.jn() + (bm < 0 ? alz.asu.jr() : alz.asu.jS())
                : alz.asu.I())
            + alz.asu.jw() + live.MinSpeedDiffKmh.ToString(alz.asu.jQ()) + alz.asu.jT();

        // Same-corner checks come first. A loss between 0.03 s and 0.1 s there falls through to
        // the general checks.
        if (same && live.LostS <= 0.03f)
        {
            string msg = live.LostS <= -0.05f
                ? alz.asu.jZ() + live.Corner.Short + alz.asu.Ft() + VoiceLines.SpokenGap(-live.LostS) + alz.asu.jz()
                : alz.asu.jy() + live.Corner.Short + alz.asu.Cx();
            return new CoachAdvice(alz.asu.jX(), live.Corner.Number, alz.asu.jx(), CoachStyle.Wrap(mood, alz.asu.jY(), msg), body);
        }
        if (same && live.LostS >= 0.1f)
        {
            return new CoachAdvice(alz.asu.jX(), live.Corner.Number, alz.asu.KA(), CoachStyle.Wrap(mood, alz.asu.Ka(),
                alz.asu.KB() + VoiceLines.SpokenGap(live.LostS) + alz.asu.Kb() + live.Corner.Short + alz.asu.Cx()), body);
        }
        if (live.LostS <= -0.2f)
        {
            return new CoachAdvice(alz.asu.jX(), live.Corner.Number, alz.asu.KC(), CoachStyle.Wrap(mood, alz.asu.jY(),
                alz.asu.Kc() + VoiceLines.SpokenGap(-live.LostS) + alz.asu.KD()
                + live.Corner.Short + alz.asu.Cx()), body);
        }
        // Big losses are called out live only when chatty, and only from 0.3 s.
        if (chatty && live.LostS >= 0.3f)
        {
            return new CoachAdvice(alz.asu.jX(), live.Corner.Number, alz.asu.Kd(), CoachStyle.Wrap(mood, alz.asu.Ka(), alz.asu.KE() + VoiceLines.SpokenGap(live.LostS) + alz.asu.Ke()
                + live.Corner.Short + alz.asu.Cx()), body);
        }
        return null;
    }

    public static CoachAdvice? ProgressAdvice(CoachProgress p, string mood = "Supportive")
    {
        var bits = new List<string>();
        float impr = p.FirstS - p.BestS;
        // The lap count is capped at 99 for speech. Improvement under 0.1 s is not quoted.
        bits.Add(impr >= 0.1f
            ? VoiceLines.NumberWords(Math.Min(p.CleanLaps, 99)) + alz.asu.Kf() + VoiceLines.SpokenGap(impr) + alz.asu.KG()
            : VoiceLines.NumberWords(Math.Min(p.CleanLaps, 99)) + alz.asu.KF());

        float cons = p.LastThreeAvgS - p.BestS;
        bits.Add(cons < 0.2f
            ? alz.asu.Kh()
            : alz.asu.Kg() + VoiceLines.SpokenGap(cons) + alz.asu.KH());

        if (p.MostImproved is { } mi)
            bits.Add(alz.asu.KI() + mi.Short + alz.asu.Cx());
        if (p.Weakest is { } ww)
            bits.Add(alz.asu.Ki() + ww.Short + alz.asu.KJ());

        return new CoachAdvice(alz.asu.Kj(), p.Weakest?.Number ?? 0, alz.asu.Kj(),
            CoachStyle.Wrap(mood, alz.asu.Kj(), string.Join(alz.asu.bc(), bits)), p.Facts);
    }

    /// <summary>
    /// The most pressing note: going off before coasting before the rest,
    /// then the largest value.
    /// </summary>
    private static CornerNote? PendingNote(IReadOnlyList<CornerNote> notes)
        => notes.OrderBy(n => n.Cause switch { var c when c == alz.asu.G() => 0, var c when c == alz.asu.Jg() => 1, _ => 2 })
                .ThenByDescending(n => n.Value).FirstOrDefault();

    private static CoachAdvice AdviceFromNote(CornerNote n, string mood, bool firstLap)
    {
        string opener = firstLap ? alz.asu.KK() : alz.asu.I();
        string corner = n.Corner.Spoken;
        string what = n.Cause switch
        {
            var c when c == alz.asu.G() => opener + alz.asu.JW() + corner + alz.asu.Kk(),
            var c when c == alz.asu.Jg() => opener + Upper(corner) + alz.asu.KL() + DurationWords(n.Value) + alz.asu.Kl(),
            _ => opener + Upper(corner) + alz.asu.KM(),
        };
        string where = alz.asu.Jr() + n.Corner.Number + alz.asu.bg() + n.Corner.Description + alz.asu.fg()
            + n.Cause switch
            {
                var c when c == alz.asu.G() => alz.asu.Km(),
                var c when c == alz.asu.Jg() => alz.asu.KN() + n.Value.ToString(alz.asu.Ho()) + alz.asu.Kn(),
                _ => alz.asu.KO() + (n.Value * 100f).ToString(alz.asu.BZ()) + alz.asu.Ko(),
            };
        return new CoachAdvice(alz.asu.KP(), n.Corner.Number, n.Cause,
            CoachStyle.Wrap(mood, alz.asu.Jo(), what), where);
    }

    /// <summary>
    /// The cause of a corner's loss, checked in order: off track, braking
    /// early, braking late into a slower apex, a slower apex, full gas late,
    /// a slower exit.
    /// </summary>
    public static string CauseOf(CornerCompare c)
    {
        if (c.WentOff) return alz.asu.G();

        // Early braking counts only when the apex was not more than 2 km/h faster.
        if (c.BrakeDiffM is { } bd && bd <= -10 && c.MinSpeedDiffKmh <= 2)
            return alz.asu.Jt();

        if (c.BrakeDiffM is { } bd2 && bd2 >= 8 && c.MinSpeedDiffKmh <= -3)
            return alz.asu.JU();

        if (c.MinSpeedDiffKmh <= -3) return alz.asu.Ju();
        if (c.GasDiffM is { } gd && gd >= 15) return alz.asu.JV();
        if (c.ExitSpeedDiffKmh <= -3) return alz.asu.Jv();
        return alz.asu.Kp();
    }

    /// <summary>A compared corner's short spoken name, for lists of corners.</summary>
    public static string NameCorner(CornerCompare c) => c.Corner.Short;

    /// <summary>
    /// An empty string is returned unchanged.
    /// </summary>
    private static string Upper(string s) => s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;
    /// <summary>
    /// Rounds to the nearest 5 m within 5 to 95. Math.Round rounds halves to even, so 12.5 m gives
    /// 10 and 13 m gives 15; 3 m gives 5.
    /// </summary>
    private static string MetresWords(float metres) => VoiceLines.NumberWords(Math.Clamp((int)(Math.Round((double)(metres / 5f)) * 5d), 5, 95)) + alz.asu.KQ();
    /// <summary>
    /// Clamped to 1 to 99 so speech never says zero.
    /// </summary>
    private static string WordCount(float value) => VoiceLines.NumberWords(Math.Clamp((int)Math.Round((double)value), 1, 99)) + alz.asu.Kq();

    private static string DurationWords(float seconds)
        => seconds < 0.9f ? alz.asu.Kr()
         : seconds < 1.3f ? alz.asu.KR()
         : VoiceLines.SecondsWords(seconds);
}
