using Minotra.Domain.Catalog;

namespace Minotra.Domain.Strategy;

/// <summary>A compound recommendation: the <see cref="CompoundProfile.Key"/> for game-API / AI-bridge use plus a human-readable reason.</summary>
public sealed record CompoundAdvice(string Key, string Label, string Reason);

/// <summary>
/// Heuristic compound advisor for race-start guidance. Logic is intentionally kept simple and deterministic,
/// and returns the <see cref="CompoundProfile.Key"/> for game-API / AI-bridge consumption alongside a
/// human-readable reason string.
/// </summary>
public static class CompoundAdvisor
{
    /// <summary>Preference order used to pick the best compound available at the current track.</summary>
    private static readonly string[] Preference = [CompoundCatalog.Soft, CompoundCatalog.Medium, CompoundCatalog.Hard];

    /// <summary>Stint length above which Hard is preferred.</summary>
    public const float HardStintThresholdLaps = 28f;

    /// <summary>Stint length at or above which Medium is preferred.</summary>
    public const float MediumStintThresholdLaps = 16f;

    /// <summary>Road temperature (°C) at or above which Hard is preferred even for shorter stints.</summary>
    public const float HotTrackC = 30f;

    /// <summary>
    /// Produce a race-start compound recommendation based on the manual stint-length slider, current road
    /// temperature, and which compounds are available at the current track.
    /// </summary>
    /// <param name="stintLaps">Planned stint length in laps (the current manual UI slider value).</param>
    /// <param name="roadTempC">Current road temperature in degrees Celsius.</param>
    /// <param name="availableCompounds">Known compound keys from game data (e.g. the tyre data library keys).</param>
    public static CompoundAdvice Recommend(float stintLaps, float roadTempC, IReadOnlyList<string> availableCompounds)
    {
        // Keep the compounds whose key starts with the catalogue prefix.
        var dryAvailable = (availableCompounds ?? [])
            .Where(c => c.StartsWith(CompoundCatalog.DryPrefix, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Fall back to the non-rain compounds if none matched, and last-resort to Medium.
        if (dryAvailable.Count == 0)
            dryAvailable = (availableCompounds ?? []).Where(c => !c.Contains("W") && c != "INT").ToList();

        // This guarantees a key for CompoundCatalog.Get below, even when the input list is null or
        // empty.
        if (dryAvailable.Count == 0)
            dryAvailable = [CompoundCatalog.Medium];

        // The comparison is inclusive, so a road at exactly 30 °C counts as hot.
        bool hotTrack = roadTempC >= HotTrackC;

        string selectedKey;
        string reason;

        // A single option wins regardless of stint length or track temperature.
        if (dryAvailable.Count == 1)
        {
            // Only one option — no choice to make.
            selectedKey = dryAvailable[0];
            reason = "only one dry compound available at this track";
        }
        else if (dryAvailable.Contains(CompoundCatalog.Hard) && (stintLaps > HardStintThresholdLaps || hotTrack))
        {
            // The stint must be strictly above 28 laps, so a 28-lap stint on a 25 °C road falls
            // through to Medium. When both reasons hold, the text names the stint.
            selectedKey = CompoundCatalog.Hard;
            string reasonClause =
                stintLaps > HardStintThresholdLaps
                    ? $"{stintLaps:F0} lap stint"
                    : "hot track";
            reason = reasonClause;
        }
        else if (dryAvailable.Contains(CompoundCatalog.Medium) && stintLaps >= MediumStintThresholdLaps)
        {
            // This covers 16 to 28 laps, plus longer stints or hot tracks when Hard isn't
            // available.
            selectedKey = CompoundCatalog.Medium;
            reason = $"{stintLaps:F0} lap stint";
        }
        else if (dryAvailable.Contains(CompoundCatalog.Soft))
        {
            selectedKey = CompoundCatalog.Soft;
            // F0 rounds the shown figure, so a 15.6-lap stint stays under the Medium threshold yet
            // reads "16-lap sprint". Zero or negative laps read as no stint model.
            string reasonClause = stintLaps > 0
                ? $"{stintLaps:F0}-lap sprint"
                : "no stint model yet";
            reason = reasonClause;
        }
        else
        {
            // Soft not available — use whatever is there, preferring Medium then Hard.
            selectedKey = Preference.FirstOrDefault(dryAvailable.Contains) ?? dryAvailable[0];
            reason = "preferred compound not available; using best alternative";
        }

        var profile = CompoundCatalog.Get(selectedKey);
        return new CompoundAdvice(profile.Key, profile.Label, reason);
    }
}
