using System.Buffers.Binary;
using System.Text;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// Little-endian field reads from a copied shared-memory block. A read that would run past the
/// buffer (or starts before it) gives 0 or "" instead of throwing.
/// </summary>
public static class LmuFieldReader
{
    /// <summary>A NUL-terminated string of at most <paramref name="maxLen"/> bytes.</summary>
    public static string ReadStr(byte[] buf, int off, int maxLen)
    {
        if (off < 0 || off >= buf.Length) return "";
        int end = off, limit = Math.Min(buf.Length, off + maxLen);
        while (end < limit && buf[end] != 0) end++;
        return Encoding.UTF8.GetString(buf, off, end - off);
    }

    public static int ReadI32(byte[] buf, int off) =>
        Fits(buf, off, 4) ? BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(off)) : 0;

    public static float ReadF32(byte[] buf, int off) =>
        Fits(buf, off, 4) ? BinaryPrimitives.ReadSingleLittleEndian(buf.AsSpan(off)) : 0f;

    public static double ReadF64(byte[] buf, int off) =>
        Fits(buf, off, 8) ? BinaryPrimitives.ReadDoubleLittleEndian(buf.AsSpan(off)) : 0d;

    private static bool Fits(byte[] buf, int off, int size) => off >= 0 && off + size <= buf.Length;
}
