using Talredex.Telemetry.SharedMemory;

namespace Talredex.Telemetry.Hub;

/// <summary>One game the hub can read.</summary>
public sealed record GameInfo(
    string Id,
    string DisplayName,
    string PhysicsMap,
    bool HasOpponents,
    OpponentSourceKind OpponentSource,
    Func<ReaderOptions, ISharedMemoryReader> ReaderFactory)
{
    /// <summary>
    /// Optional second identifier; null when the game has none.
    /// </summary>
    public string? LegacyId { get; init; }
    public bool IsExperimental { get; init; }

    /// <summary>New reader instance created by <see cref="ReaderFactory"/> with raw options.</summary>
    public ISharedMemoryReader CreateReader() => ReaderFactory(ReaderOptions.Raw);
}
