/*
 * Keeps the most recent valid four-value damage readings in a fixed ring buffer and reports their
 * per-column median. Filter accepts or rejects a reading, then returns the current result. Reset
 * empties the history.
 */
namespace Minotra.Domain.Strategy;

/// <summary>
/// 15-sample rolling-median filter for RaceRoom damage reads.
/// Rejects all-negative and all-zero samples; returns median of last 15 valid samples.
/// </summary>
public sealed class RaceRoomDamageFilter
{
    public const int Window = 15;

    private readonly float[][] _samples = new float[Window][];
    private int _count;
    private int _head;

    public float[] Filter(float[] raw)
    {
        // Null or short input becomes all -1, which IsInvalid rejects, so the previous result is
        // returned unchanged.
        var sample = raw is { Length: >= 4 }
            ? new[] { raw[0], raw[1], raw[2], raw[3] }
            : new[] { -1f, -1f, -1f, -1f };

        if (IsInvalid(sample))
            return Result();

        _samples[_head] = sample;
        _head = (_head + 1) % Window;
        if (_count < Window)
            _count++;

        return Result();
    }

    private float[] Result()
    {
        if (_count == 0)
            return new[] { -1f, -1f, -1f, -1f };

        var result = new float[4];
        for (var col = 0; col < 4; col++)
        {
            // Slots 0 to _count-1 always hold stored samples, because _head equals _count until
            // the buffer fills. Sorting makes slot order irrelevant.
            var values = new float[_count];
            for (var i = 0; i < _count; i++)
                values[i] = _samples[i][col];
            Array.Sort(values);
            // With 4 samples sorted as 0.1, 0.2, 0.3, 0.4, index 2 picks 0.3.
            result[col] = values[_count / 2]; // upper median
        }
        return result;
    }

    internal static bool IsInvalid(float[] s)
    {
        var allZero = s[0] == 0f && s[1] == 0f && s[2] == 0f && s[3] == 0f;
        var allNeg = s[0] < 0f && s[1] < 0f && s[2] < 0f && s[3] < 0f;
        return allZero || allNeg;
    }

    public void Reset()
    {
        // Old slots stay in the array but are never read, since _count limits reading and new
        // writes overwrite from slot 0.
        _count = 0;
        _head = 0;
    }
}
