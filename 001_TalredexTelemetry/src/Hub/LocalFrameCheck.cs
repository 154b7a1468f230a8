using Talredex.Telemetry.Snapshot;

namespace Talredex.Telemetry.Hub;

/// <summary>
/// The hub's per-source policy for the player section of a local (shared-memory) frame, applied
/// after every enrichment. No game has a rule yet, so each player section passes unchanged.
/// </summary>
public sealed class LocalFrameCheck
{
    /// <summary>The player section to publish for <paramref name="gameId"/>.</summary>
    public PlayerSection Apply(string gameId, PlayerSection p) => p;
}
