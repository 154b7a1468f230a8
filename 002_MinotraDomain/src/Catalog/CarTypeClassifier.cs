/*
 * Sorts a car key or label into a CarType by looking for known substrings in a normalised copy of
 * the text, and maps that type to its strategy profile. Classify returns null for blank input or
 * when nothing matches.
 */
namespace Minotra.Domain.Catalog;

public static class CarTypeClassifier
{
    public static CarType? Classify(string? keyOrLabel)
    {
        if (string.IsNullOrWhiteSpace(keyOrLabel)) return null;
        // Normalising lowercases the text and turns underscores and hyphens into spaces, e.g.
        // "Cooper_S-RAC" becomes "cooper s rac", so the substring checks below see one spelling.
        var normalised = Normalise(keyOrLabel);
        // The groups are tried in this order and the first hit wins, so text matching several
        // groups, e.g. "mini cooper wrc charger", is classed as Rally.
        if (normalised.Contains("mini cooper") || normalised.Contains("cooper s rac") || normalised.Contains("tc rally") || normalised.Contains("wrc"))
            return CarType.Rally;
        if (normalised.Contains("charger") || normalised.Contains("mustang") || normalised.Contains("challenger") || normalised.Contains("nascar"))
            return CarType.OvalNascar;
        if (normalised.Contains("formula") || normalised.Contains("formel") || normalised.Contains("indy") || normalised.Contains("pm1"))
            return CarType.FormulaOpenWheel;
        if (normalised.Contains("371") || normalised.Contains("28r") || normalised.Contains("el57") || normalised.Contains("dpi") || normalised.Contains("406") || normalised.Contains("911 gt1"))
            return CarType.Endurance;
        if (normalised.Contains("xsi gt") || normalised.Contains("eurofoil") || normalised.Contains("v8 gt") || normalised.Contains("tcr"))
            return CarType.Touring;
        if (normalised.Contains("mclaren") || normalised.Contains("aston martin") || normalised.Contains("corvette") || normalised.Contains("bmw m") || normalised.Contains("porsche") || normalised.Contains("lamborghini"))
            return CarType.Gt3Gt4Sprint;
        return null;
    }

    private static string Normalise(string value)
    {
        return value.Trim().ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
    }

    public static CarTypeStrategyProfile ProfileFor(string? keyOrLabel)
    {
        // A null classification becomes default(CarType), the enum member whose value is zero,
        // before the profile lookup.
        var type = Classify(keyOrLabel).GetValueOrDefault();
        return CarTypeProfiles.Get(type);
    }
}
