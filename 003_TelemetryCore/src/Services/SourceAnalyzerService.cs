using Talredex.Telemetry.Snapshot;

namespace Telemetry.Core.Services;

/// <summary>Compares a game's raw fields with the fields the snapshot carries.</summary>
public sealed class SourceAnalyzerService
{
    private static readonly HashSet<string> MappedNames = new[] { typeof(PlayerSection), typeof(SessionSection), typeof(TyreSection) }
        .SelectMany(t => t.GetProperties()).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Report keyed <c>game</c>, <c>totalRaw</c>, <c>mappedInMainApp</c>, <c>coveragePercent</c>,
    /// <c>mapped</c> and <c>unmapped</c>; a raw field counts as mapped when a snapshot field has
    /// its name.
    /// </summary>
    public Dictionary<string, object> GetGameCoverageReport(string gameId, List<RawField> rawFields)
    {
        var names = rawFields.Select(f => f.Name).Distinct().ToList();
        var mapped = names.Where(MappedNames.Contains).ToList();
        return new Dictionary<string, object>
        {
            ["game"] = gameId,
            ["totalRaw"] = names.Count,
            ["mappedInMainApp"] = mapped.Count,
            ["coveragePercent"] = names.Count == 0 ? 0.0 : Math.Round(100.0 * mapped.Count / names.Count, 1),
            ["mapped"] = mapped,
            ["unmapped"] = names.Except(mapped).ToList(),
        };
    }
}
