namespace Minotra.Desktop.Services;

/// <summary>Joins PCM WAV clips of one format into a single WAV, with a stretch of silence after each.</summary>
public static class WavJoiner
{
    /// <summary>
    /// The clips' audio in order, each followed by <c>GapMs</c> of silence, under one canonical
    /// 44-byte header. Throws <see cref="InvalidDataException"/> when a clip is not a PCM WAV or its
    /// format differs from the first clip's.
    /// </summary>
    public static byte[] Join(IEnumerable<(byte[] Wav, int GapMs)> clips)
    {
        (short Channels, int Rate, short Bits)? format = null;
        using var audio = new MemoryStream();
        foreach (var (wav, gapMs) in clips)
        {
            var (fmt, start, length) = Read(wav);
            if (format is { } first && first != fmt)
                throw new InvalidDataException($"WAV formats differ: {first} and {fmt}.");
            format = fmt;
            audio.Write(wav, start, length);
            int block = fmt.Channels * fmt.Bits / 8;
            audio.Write(new byte[(long)fmt.Rate * Math.Max(0, gapMs) / 1000 * block]);
        }
        if (format is not { } f) throw new InvalidDataException("No WAV clips to join.");

        using var output = new MemoryStream();
        using var w = new BinaryWriter(output);
        int blockAlign = f.Channels * f.Bits / 8;
        w.Write("RIFF"u8);
        w.Write(36 + (int)audio.Length);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write(f.Channels);
        w.Write(f.Rate);
        w.Write(f.Rate * blockAlign);
        w.Write((short)blockAlign);
        w.Write(f.Bits);
        w.Write("data"u8);
        w.Write((int)audio.Length);
        w.Write(audio.GetBuffer(), 0, (int)audio.Length);
        w.Flush();
        return output.ToArray();
    }

    /// <summary>The format of a PCM WAV and where its audio lies, found by walking its chunks.</summary>
    private static ((short Channels, int Rate, short Bits) Format, int Start, int Length) Read(byte[] wav)
    {
        if (wav.Length < 12 || wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F'
            || wav[8] != 'W' || wav[9] != 'A' || wav[10] != 'V' || wav[11] != 'E')
            throw new InvalidDataException("Not a WAV file.");
        (short, int, short)? fmt = null;
        int at = 12;
        while (at + 8 <= wav.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            int size = BitConverter.ToInt32(wav, at + 4);
            if (size < 0) break;
            if (id == "fmt " && at + 24 <= wav.Length)
            {
                if (BitConverter.ToInt16(wav, at + 8) != 1) throw new InvalidDataException("Not a PCM WAV.");
                fmt = (BitConverter.ToInt16(wav, at + 10), BitConverter.ToInt32(wav, at + 12), BitConverter.ToInt16(wav, at + 22));
            }
            else if (id == "data")
            {
                if (fmt is not { } found) break;
                return (found, at + 8, Math.Min(size, wav.Length - at - 8));
            }
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException("WAV file has no fmt or data chunk.");
    }
}
