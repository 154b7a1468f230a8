using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>The Tyres page's wear reading, shared with the lap log.</summary>
public sealed partial class TyresViewModel
{
    /// <summary>
    /// Per-corner life as 0..1 from the first four wear entries, or null when
    /// the game gives no usable reading. Two games report life as 0..1, one as
    /// a percentage; every other game is null rather than guessed.
    /// </summary>
    internal static float[] PerCornerLife(string gameId, float[] d)
    {
        if (d == null || d.Length < 4) return null;
        // Take(4).ToArray builds a new array, so the result never shares storage with the
        // snapshot's array.
        var v = d.Take(4).ToArray();
        // One out-of-range corner voids all four. The 1.0001 margin lets a full tyre that rounds
        // slightly above 1 pass.
        if (gameId is GameIds.Forza or GameIds.Project21)
            return v.All(x => x > 0 && x <= 1.0001f) ? v : null;        // unusable sentinels
        if (gameId is GameIds.PredatorBsr)
            return v.All(x => x > 1f && x <= 100.01f) ? v.Select(x => x / 100f).ToArray() : null;
        return null;
    }
}
