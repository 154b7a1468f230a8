using System.IO;
using System.Text;

namespace Minotra.Desktop.Services;

/// <summary>
/// Post-processes a WAV file so it sounds like team radio: a key-up click, a
/// little carrier hiss, a band-limited voice, soft saturation and a key-off
/// click. Applied once to the file so every player of it gets the same sound.
/// </summary>
public static class RadioFx
{
    /// <summary>
    /// Whether the radio effect is applied at all.
    /// </summary>
    public static volatile bool Enabled = true;

    /// <summary>Process a WAV in place (it is only ever read and rewritten).</summary>
    public static void ProcessWav(string path) => ProcessWav(path, true, true);

    /// <summary>
    /// Process a WAV in place, choosing whether to add the radio key-up
    /// (<paramref name="keyUp"/>) and key-off (<paramref name="keyOff"/>)
    /// sounds. Only 16-bit mono files of at least 8 kHz are touched.
    /// </summary>
    public static void ProcessWav(string path, bool keyUp, bool keyOff)
    {
        // When disabled the file is not even read.
        if (!Enabled) return;
        // Failures are logged and swallowed, so callers never see an exception from here.
        try
        {
            var data = File.ReadAllBytes(path);
            // Anything unsupported returns with the file untouched. The 8 kHz floor keeps the 3400
            // Hz low-pass below Nyquist (4000 Hz).
            if (!TryReadFmt(data, out int sampleRate, out int channels, out int bits,
                    out int dataStart, out int dataLen)
                || bits != 16 || channels != 1 || sampleRate < 8000) return;
            // An odd trailing byte is ignored.
            int n = dataLen / 2;
            var samples = new float[n];
            for (int i = 0; i < n; i++)
                samples[i] = BitConverter.ToInt16(data, dataStart + i * 2) / 32768f;
            var outS = Process(samples, sampleRate, keyUp, keyOff);
            // The rewrite has only fmt and data chunks, so any other chunks in the input are lost.
            File.WriteAllBytes(path, BuildWav(outS, sampleRate));
        }
        catch (Exception ex) { Telemetry.Core.AppLog.Warn("radio-fx: " + ex.Message); }
    }

    // ── DSP core ────────────────────────────────────────────────────────────

    internal static float[] Process(float[] mono, int sampleRate,
        bool keyUp = true, bool keyOff = true)
    {
        // Fixed seed, so the same input always yields the same hiss and clicks.
        var rnd = new Random(7);
        // Integer milliseconds-to-samples truncate. At 22050 Hz, 70 ms is 1543 samples and 30 ms
        // is 661.
        int noseSamples = keyUp ? sampleRate * 70 / 1000 : 0;     // 70 ms key-up hiss
        int keySamples = keyOff ? sampleRate * 50 / 1000 : 0;     // 50 ms key-off click
        int preSamples = keyUp ? sampleRate * 30 / 1000 : 0;      // 30 ms of carrier only
        int tailSamples = keyOff ? sampleRate * 180 / 1000 : 0;   // 180 ms of carrier after the voice
        // Layout: key-up burst, pre-roll, voice, tail, key-off. Without key-up the voice starts at
        // index 0.
        var total = new float[noseSamples + preSamples + mono.Length + tailSamples + keySamples];

        // 2. key-up transient: a short burst of noise with a fast exponential
        // decay — the click a radio makes when its carrier comes up.
        for (int i = 0; i < noseSamples; i++)
        {
            float noise = (float)(rnd.NextDouble() * 2 - 1);
            // A 12 ms time constant means the envelope is about 0.003 by the end of the 70 ms
            // burst.
            float env = MathF.Exp(-i / (sampleRate * 0.012f));
            total[i] = noise * 0.35f * env;
        }

        // voice into the remainder of the buffer (after the pre-roll)
        for (int i = 0; i < mono.Length; i++)
            total[noseSamples + preSamples + i] = mono[i];

        // carrier hiss — very low, over the pre-roll, the voice and the tail.
        for (int i = noseSamples; i < noseSamples + preSamples + mono.Length + tailSamples; i++)
            total[i] += (float)(rnd.NextDouble() * 2 - 1) * 0.012f;

        // final click / drop at the end
        int tailStart = noseSamples + preSamples + mono.Length + tailSamples;
        // The key-off click uses the same decay at under a quarter of the key-up level.
        for (int i = 0; i < keySamples; i++)
        {
            float lo = (float)(rnd.NextDouble() * 2 - 1);
            float env = MathF.Exp(-i / (sampleRate * 0.012f));
            total[tailStart + i] = lo * 0.08f * env;
        }

        // 3. channel shaping: a high-pass and a low-pass, run twice for a
        // steeper band edge.
        for (int pass = 0; pass < 2; pass++)
        {
            // The filters run over the whole buffer, clicks included. Each biquad gives 12
            // dB/octave, so two passes give 24 dB/octave outside 300–3400 Hz.
            Apply(total, Hpf(sampleRate, 300f));
            Apply(total, Lpf(sampleRate, 3400f));
        }

        // Soft saturation before the output gain, normalised so a full-scale
        // input maps to full scale.
        const float radioDrive = 2.2f;
        // tanh(2.2) ≈ 0.976. An input of 1.0 maps to 1.0, and 0.1 maps to about 0.22.
        float norm = MathF.Tanh(radioDrive);
        // The tiny floor keeps the gain finite for an empty or all-zero buffer.
        float peak = 1e-6f;
        for (int i = 0; i < total.Length; i++)
        {
            total[i] = MathF.Tanh(total[i] * radioDrive) / norm;
            peak = MathF.Max(peak, MathF.Abs(total[i]));
        }
        const float outputGain = 0.89f;          // peak level after normalising
        // Scales the loudest sample to 0.89 (about -1 dBFS). A peak of 0.5 gives a gain of 1.78.
        float gain = outputGain / peak;
        for (int i = 0; i < total.Length; i++) total[i] *= gain;
        return total;
    }

    // Biquad coefficients —————————————————————————————————————

    private static Biquad Lpf(int fs, float fc)
    {
        // alpha = sin(w0)/(2Q) with Q = 1/√2, giving a flat Butterworth passband.
        double w0 = 2 * Math.PI * fc / fs;
        double cs = Math.Cos(w0), sn = Math.Sin(w0), al = sn / 1.4142;
        double a0 = 1 + al;
        return new Biquad((float)((1 - cs) / 2 / a0), (float)((1 - cs) / a0), (float)((1 - cs) / 2 / a0),
            (float)(-2 * cs / a0), (float)((1 - al) / a0));
    }

    /// <summary>
    /// Same Q as Lpf; only the numerator changes for the high-pass.
    /// </summary>
    private static Biquad Hpf(int fs, float fc)
    {
        double w0 = 2 * Math.PI * fc / fs;
        double cs = Math.Cos(w0), sn = Math.Sin(w0), al = sn / 1.4142;
        double a0 = 1 + al;
        return new Biquad((float)((1 + cs) / 2 / a0), (float)(-(1 + cs) / a0), (float)((1 + cs) / 2 / a0),
            (float)(-2 * cs / a0), (float)((1 - al) / a0));
    }

    /// <summary>
    /// Direct form I, filtering in place. State starts at zero on each call, so every pass begins
    /// from silence.
    /// </summary>
    private static void Apply(float[] data, Biquad c)
    {
        float x1 = 0, x2 = 0, y1 = 0, y2 = 0;
        for (int i = 0; i < data.Length; i++)
        {
            float x0 = data[i];
            float y0 = c.B0 * x0 + c.B1 * x1 + c.B2 * x2 - c.A1 * y1 - c.A2 * y2;
            x2 = x1; x1 = x0; y2 = y1; y1 = y0;
            data[i] = y0;
        }
    }

    // WAV I/O ————————————————————————————————————————————————

    private static bool TryReadFmt(byte[] b, out int rate, out int ch, out int bits,
        out int dataStart, out int dataLen)
    {
        rate = ch = bits = dataStart = dataLen = 0;
        // Requires at least a canonical 44-byte header and checks only three signature bytes.
        if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[8] != 'W') return false;
        int p = 12;
        while (p + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, p, 4);
            int size = BitConverter.ToInt32(b, p + 4);
            // Offsets from the chunk id: channels +10, sample rate +12, bits per sample +22.
            if (id == "fmt ") { ch = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
            else if (id == "data") { dataStart = p + 8; dataLen = Math.Min(size, b.Length - dataStart); return rate > 0; }
            // RIFF chunks are padded to an even size.
            p += 8 + size + (size & 1);
        }
        return false;
    }

    private static byte[] BuildWav(float[] samples, int sampleRate)
    {
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            int dataLen = samples.Length * 2;                 // mono, 16-bit
            bw.Write("RIFF"u8);
            // 36 counts "WAVE" (4), the fmt chunk (24) and the data chunk header (8).
            bw.Write(36 + dataLen);
            bw.Write("WAVE"u8);
            bw.Write("fmt "u8);
            bw.Write(16);
            bw.Write((short)1);                               // PCM
            bw.Write((short)1);                               // mono
            bw.Write(sampleRate);
            // Byte rate is the sample rate times the 2-byte block align.
            bw.Write(sampleRate * 2);
            bw.Write((short)2);
            bw.Write((short)16);
            bw.Write("data"u8);
            bw.Write(dataLen);
            foreach (var s in samples)
                bw.Write((short)Math.Clamp(s * 32767f, -32768f, 32767f));
            // Flushed so every buffered byte is in the stream before it is copied out.
            bw.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>Biquad coefficients (b0,b1,b2,a1,a2) normalised by a0.</summary>
    private readonly record struct Biquad(float B0, float B1, float B2, float A1, float A2);
}
