using System.IO;

namespace Minotra.Desktop.Services;

/// <summary>Verdict on a recording before it becomes a voice.</summary>
public sealed record ClipCheck(
    double Seconds,
    float PeakDb,
    float LevelDb,
    double ClippedPercent,
    string Verdict,
    bool Good);

/// <summary>
/// Shaping raw microphone audio into a reference clip voice tools work with:
/// mono 16-bit WAV, the leading and trailing silence cut off, and levelled.
/// </summary>
public static class VoiceClip
{
    /// <summary>Narrator quality falls away below this.</summary>
    public const double MinSeconds = 8;
    /// <summary>In the sweet spot from here…</summary>
    public const double IdealMinSeconds = 10;
    /// <summary>…to here. Longer rarely helps for a reference.</summary>
    public const double IdealMaxSeconds = 20;
    /// <summary>Past this, one take is enough.</summary>
    public const double MaxSeconds = 30;

    private const float NoiseFloorDb = -42f;
    private const float TargetPeak = 0.89f;

    /// <summary>
    /// Trim the silence and level the take. 20 ms windows above -42 dBFS
    /// count as speech, and 150 ms is kept beyond its ends. Gain brings the
    /// peak to about -1 dBFS, capped at eight times (about +18 dB).
    /// Returns an empty array when there is nothing above the floor.
    /// </summary>
    public static short[] Clean(short[] raw, int rate)
    {
        if (raw.Length == 0) return raw;
        // 20 ms windows, e.g. 960 samples at 48 kHz; at least one sample for very low rates.
        var window = Math.Max(1, rate / 50);
        int first = -1, last = -1;
        for (int start = 0; start * window < raw.Length; start++)
        {
            var i = start * window;
            var end = Math.Min(raw.Length, i + window);
            double sum = 0;
            for (var j = i; j < end; j++) sum += (double)raw[j] * raw[j];
            var db = Db((float)Math.Sqrt(sum / (end - i)) / 32768f);
            if (db > NoiseFloorDb)
            {
                if (first < 0) first = i;
                // Exclusive end of the last window above the floor, so the slice below keeps that
                // whole window.
                last = end;
            }
        }
        if (first < 0) return [];
        // 150 ms, e.g. 7200 samples at 48 kHz.
        var pad = rate * 15 / 100;
        first = Math.Max(0, first - pad);
        last = Math.Min(raw.Length, last + pad);

        var mid = raw[first..last];
        // Starting at 1 keeps the gain division finite on an all-zero slice.
        int peak = 1;
        foreach (var s in mid) peak = Math.Max(peak, Math.Abs((int)s));
        // Gain is capped at eight so quiet takes don't bring up their noise. Example: peak 10000
        // gives 29163.52 / 10000 ≈ 2.92; peak 1000 would give 29.2 but is held to 8.
        var gain = Math.Min(8f, 29163.52f / peak); // -1 dBFS ≈ 29163
        var output = new short[mid.Length];
        for (var i = 0; i < mid.Length; i++)
        {
            var v = mid[i] * gain;
            output[i] = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
        }
        return output;
    }

    /// <summary>Read levels and length; say whether the take will do.</summary>
    public static ClipCheck Check(short[] raw, int rate)
    {
        if (raw.Length == 0) return new ClipCheck(0, -96, -96, 0, L.Tr("clip.empty"), false);
        int peak = 0, clipped = 0;
        double sum = 0;
        foreach (var s in raw)
        {
            var a = Math.Abs((int)s);
            peak = Math.Max(peak, a);
            // Samples this close to full scale count as clipped.
            if (a >= 32700) clipped++;
            sum += (double)s * s;
        }
        var seconds = (double)raw.Length / rate;
        var peakDb = Db(peak / 32768f);
        var levelDb = Db((float)Math.Sqrt(sum / raw.Length) / 32768f);
        var clippedPercent = 100.0 * clipped / raw.Length;
        // Duration is judged on the trimmed take, including its 150 ms pads, not on the raw
        // length.
        var voiced = (double)Clean(raw, rate).Length / rate;
        var good = false;
        string verdict;
        // Checks run in order and the first match wins, so a clipped take is rejected even when
        // its length is ideal.
        if (voiced < 1) verdict = L.Tr("clip.v.nothing");
        else if (clippedPercent > 0.5) verdict = L.Tr("clip.v.clips");
        else if (peakDb < -30) verdict = L.Tr("clip.v.quiet");
        else if (voiced < MinSeconds) verdict = L.Tr("clip.v.short", $"{voiced:F0}");
        else if (voiced > MaxSeconds) verdict = L.Tr("clip.v.long", $"{voiced:F0}");
        else if (voiced is >= IdealMinSeconds and <= IdealMaxSeconds)
        {
            verdict = L.Tr("clip.v.good", $"{voiced:F0}");
            good = true;
        }
        else
        {
            verdict = L.Tr("clip.v.ok", $"{voiced:F0}");
            good = true;
        }
        return new ClipCheck(seconds, peakDb, levelDb, clippedPercent, verdict, good);
    }

    /// <summary>Write 16-bit mono PCM.</summary>
    public static void WriteWav(string path, short[] samples, int rate)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        var dataBytes = samples.Length * 2;
        w.Write("RIFF"u8);
        // RIFF size excludes the first 8 bytes: 44-byte header minus 8, plus data.
        w.Write(36 + dataBytes);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);           // PCM
        w.Write((short)1);           // mono
        w.Write(rate);
        w.Write(rate * 2);           // byte rate
        w.Write((short)2);           // block align
        w.Write((short)16);          // bits
        w.Write("data"u8);
        w.Write(dataBytes);
        foreach (var s in samples) w.Write(s);
    }

    /// <summary>
    /// Near-zero amplitudes report -96 dB instead of negative infinity.
    /// </summary>
    private static float Db(float amplitude) => amplitude <= 0.000001f
        ? -96f
        : 20 * MathF.Log10(amplitude);
}
