namespace Minotra.Desktop.Services;

/// <summary>A reference lap resampled onto 400 steps of normalised lap
/// distance. Interpolation is by normalised distance on one shared grid, so
/// two laps' time at any point of the lap is DIRECTLY comparable.</summary>
public sealed class ResampledLap
{
    /// <summary>
    /// Grid point i sits at its step's centre, (i + 0.5) / 400, which is 0.00125 for i = 0 and
    /// 0.99875 for i = 399.
    /// </summary>
    public const int Steps = 400;

    /// <summary>Construction from an ALREADY resampled lap. Clones: both
    /// owners hold independent copies.</summary>
    public static ResampledLap FromArrays(CoachReferenceData d) => new()
    {
        Ms = (float[])d.Ms.Clone(),
        Speed = (float[])d.Speed.Clone(),
        Gas = (float[])d.Gas.Clone(),
        Brake = (float[])d.Brake.Clone(),
        LapS = d.LapS,
    };

    /// <summary>Normalised lap distance (0..1) → laptime ms elapsed.</summary>
    public float[] Ms { get; private init; } = new float[Steps];
    public float[] Speed { get; private init; } = new float[Steps];
    public float[] Gas { get; private init; } = new float[Steps];
    public float[] Brake { get; private init; } = new float[Steps];
    /// <summary>Excursion flag per step.</summary>
    public bool[] Off { get; private init; } = new bool[Steps];
    public float LapS { get; private set; }

    public bool AnyOff => Off.Any(o => o);

    /// <summary>Resample a distance-indexed, time-ordered series.</summary>
    public static ResampledLap From(IReadOnlyList<(float Frac, int Ms, float Speed, float Gas, float Brake, bool Off)> s)
    {
        // s needs at least two samples in ascending Frac, because the lap-time step reads s[Count
        // - 2].
        var r = new ResampledLap();
        // j only moves forward, so s is walked once. It stops one short of the last sample so (j,
        // j + 1) is always a segment.
        int j = 0;
        for (int i = 0; i < Steps; i++)
        {
            float f = (i + 0.5f) / Steps;
            while (j + 1 < s.Count - 1 && s[j + 1].Frac < f) j++;
            var (a, b) = (s[j], s[Math.Min(j + 1, s.Count - 1)]);
            float len = b.Frac - a.Frac;
            // k may run from -1 to 2 so Ms extrapolates past the end samples: a.Frac 0.10, b.Frac
            // 0.20 and f 0.25 give k 1.5. Equal Fracs give k 0, the earlier sample.
            float k = len > 0 ? Math.Clamp((f - a.Frac) / len, -1, 2) : 0;
            r.Ms[i] = a.Ms + (b.Ms - a.Ms) * k;
            // Speed and pedals hold the end sample's value instead of extrapolating.
            r.Speed[i] = a.Speed + (b.Speed - a.Speed) * Math.Clamp(k, 0, 1);
            r.Gas[i] = a.Gas + (b.Gas - a.Gas) * Math.Clamp(k, 0, 1);
            r.Brake[i] = a.Brake + (b.Brake - a.Brake) * Math.Clamp(k, 0, 1);
            r.Off[i] = a.Off || b.Off;
        }
        // Extrapolate the last segment to the line for the lap time.
        var a2 = s[s.Count - 2];
        var b2 = s[s.Count - 1];
        float rate = b2.Frac > a2.Frac ? (b2.Ms - a2.Ms) / (b2.Frac - a2.Frac) : 0;
        // Samples at 0.98 (88000 ms) and 0.99 (89000 ms) give 100000 ms per lap, plus 0.01 of it,
        // so 90000 ms and LapS 90. Equal Fracs give rate 0 and the last sample's time.
        r.LapS = (b2.Ms + rate * (1 - b2.Frac)) / 1000f;
        return r;
    }

    /// <summary>Time (ms) at a lap distance fraction. Exact at the sample
    /// points (frac = (i+.5)/Steps → Ms[i]), so a wall computed against this
    /// reference reproduces the reference.</summary>
    public float MsAt(float frac)
    {
        if (frac <= 0) return 0;
        if (frac >= 1) return LapS * 1000f;
        float x = frac * Steps - 0.5f;
        // Before the first centre, rise linearly from 0 at the line, so frac 0.000625 gives half
        // of Ms[0].
        if (x <= 0) return Ms[0] * (frac / (0.5f / Steps));
        int i = Math.Min((int)x, Steps - 1);
        // Past the last centre (frac 0.99875 and up), run linearly to the lap time at the line.
        if (i >= Steps - 1)
        {
            float last = (Steps - 0.5f) / Steps;
            return Ms[^1] + (LapS * 1000f - Ms[^1]) * ((frac - last) / (1 - last));
        }
        return Ms[i] + (Ms[i + 1] - Ms[i]) * (x - i);
    }

    /// <summary>5-tap distance-smoothed speed ±2 samples.</summary>
    public float[] SmoothSpeed()
    {
        var o = new float[Steps];
        for (int i = 0; i < Steps; i++)
        {
            float a = 0; int n = 0;
            // Near the ends fewer taps are averaged (three at i = 0), with no wrap across the
            // line.
            for (int k = -2; k <= 2; k++) { int j = i + k; if (j < 0 || j >= Steps) continue; a += Speed[j]; n++; }
            o[i] = a / n;
        }
        return o;
    }

    /// <summary>Derive a corner drive's splits from this lap — the >0.2 brake /
    /// >0.9 gas thresholds, per corner span.</summary>
    public CornerDrive Drive(CoachCorner c)
    {
        // b is exclusive and at least a + 1. The apex is clamped into [a, b - 1].
        int a = (int)(c.StartFrac * Steps), b = Math.Max(a + 1, (int)(c.EndFrac * Steps));
        int ap = Math.Clamp((int)(c.ApexFrac * Steps), a, b - 1);
        float? brkStart = null;
        float peak = 0;
        for (int i = a; i <= ap; i++)
        {
            // Brake start and peak look from corner start to the apex inclusive. The start is
            // reported as the step centre.
            if (brkStart == null && Brake[i] > 0.2f) brkStart = (i + 0.5f) / Steps;
            peak = Math.Max(peak, Brake[i]);
        }
        int min = a;
        // Strict < keeps the earliest of tied minima.
        for (int i = a; i < b; i++) if (Speed[i] < Speed[min]) min = i;
        float? gasOn = null;
        // The gas search starts at minimum speed and stays null if gas never passes 0.9 before b.
        for (int i = min; i < b; i++)
            if (Gas[i] > 0.9f) { gasOn = (i + 0.5f) / Steps; break; }
        bool off = false;
        for (int i = a; i < b; i++) off |= Off[i];
        // Longest stretch commanding neither pedal above 60 kph (straight-cut flag).
        float straightCut = 0, run = 0;
        for (int i = a; i < ap; i++)
        {
            bool cut = Gas[i] < 0.1f && Brake[i] < 0.1f && Speed[i] > 60;
            // Step duration comes from consecutive Ms, and the last step counts 0. Only steps
            // before the apex count.
            float dt = i + 1 < Steps ? (Ms[i + 1] - Ms[i]) / 1000f : 0;
            run = cut ? run + dt : 0;
            straightCut = Math.Max(straightCut, run);
        }
        return new CornerDrive(
            TimeS: (MsAt(c.EndFrac) - MsAt(c.StartFrac)) / 1000f,
            BrakeFrac: brkStart, MinSpeedKmh: Speed[min],
            FullGasFrac: gasOn, ExitSpeedKmh: Speed[b - 1],
            WentOff: off, CoastS: straightCut, PeakBrake: peak);
    }
}
