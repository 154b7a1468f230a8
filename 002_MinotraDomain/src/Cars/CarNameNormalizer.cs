using System;
using System.Collections.Generic;
using System.Linq;
using Minotra.Domain.Data;

namespace Minotra.Domain.Cars;

/// <summary>
/// Resolves iRacing broadcast car names (as they appear in screen text) to canonical car keys.
/// Covers name changes, typos and missing diacritics.
/// </summary>
public static class CarNameNormalizer
{
    // iRacing comment / rename → current official car name
    static readonly Dictionary<string, string> Renames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ferrari 296 GT3"] = "Ferrari 296 GT3",
        ["BMW Z4 GT3"] = "BMW Z4 G3",
        ["Aston Martin Vantage"] = "Aston Martin Vantage GT3 Evo",
        ["Jaguar G3"] = "Jaguar G3 G3",
        ["Mercedes G3"] = "Mercedes-AMG GT3",
        ["BMW M4 G2"] = "BMW M4 GT3",
        ["Mercedes G2"] = "Mercedes-AMG GT2",
        ["Honda Civic G2"] = "Honda Civic Type R TCR",
        ["Subaru G2"] = "Subaru WRX STI",
        ["Porsche 992.1"] = "Porsche 911 GT3 R (992)",
        ["Porsche 991.2"] = "Porsche 911 GT3 Cup (992)",
        ["Porsche 997.2"] = "Porsche 911 GT3 Cup (997)",
        ["Toyota Camry GT4"] = "Toyota GR Supra GT4",
        ["Cupra Leon TCR"] = "Cupra Leon Competición",
        ["Toyota GR86"] = "Toyota GR86 Cup",
        ["Mercedes AMG GT4"] = "Mercedes-AMG GT4",
        ["Aston Martin Vantage GT4"] = "Aston Martin Vantage GT4",
        ["BMW M4 GT4"] = "BMW M4 GT4",
        ["McLaren 570S GT4"] = "McLaren 570S GT4",
        // Touring renames
        ["Audi A4 06"] = "Audi A4 DTM 2023",
        ["Toyota Supra A90"] = "Toyota GR Supra GT4",
        // Common comment names
        ["Lamborghini Huracan GT3"] = "Lamborghini Hurac\u00e1n GT3",
        ["Honda NSX"] = "Acura NSX GT3",
        ["McLaren 720S GT3"] = "McLaren 720S GT3",
        ["Aston Martin GT3"] = "Aston Martin Vantage GT3",
        ["Mercedes GT3"] = "Mercedes-AMG GT3",
        ["Mercedes GT2"] = "Mercedes-AMG GT2",
        ["Jaguar GT3"] = "Jaguar G3 G3",
        ["BMW GT3"] = "BMW M4 GT3",
        ["Holden Commodore"] = "Holden Commodore VE",
        ["Volvo 240"] = "Volvo 240 Turbo",
    };

    /// <summary>Normalizes a broadcast string to a canonical car key for the game, or null if not a car.</summary>
    public static string? Normalize(string gameId, string broadcastName)
    {
        if (string.IsNullOrWhiteSpace(broadcastName)) return null;
        // Trimmed because the exact and rename lookups ignore case but not surrounding spaces.
        var input = broadcastName.Trim();
        var data = GameDataCatalog.Get(gameId);

        // 1) already canonical
        var cars = data.Cars;
        var exact = cars.FirstOrDefault(c => c.Key.Equals(input, StringComparison.OrdinalIgnoreCase)
                                          || c.Label.Equals(input, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact.Key;

        // 2) rename map
        if (Renames.TryGetValue(input, out var renamed))
        {
            // A rename target must equal a catalog key, not a label. If none matches, the fuzzy
            // step runs on the original input, not the renamed one.
            var c = cars.FirstOrDefault(x => x.Key.Equals(renamed, StringComparison.OrdinalIgnoreCase));
            if (c != null) return c.Key;
        }

        // 3) fuzzy: strip diacritics/punctuation and compare
        var norm = Normalize(input);
        // Single-argument call uses the private letters-and-digits overload below. Each car's key
        // and label are reduced on every call, and the first car in catalog order wins.
        var match = cars.FirstOrDefault(c => Normalize(c.Key) == norm || Normalize(c.Label) == norm);
        return match?.Key;
    }

    /// <summary>Returns broadcast names that could not be resolved (candidates for review).</summary>
    public static IEnumerable<string> UnresolvedBroadcastNames(string gameId, IEnumerable<string> broadcastNames)
    {
        foreach (var raw in broadcastNames)
        {
            // Blank entries are skipped rather than reported, since Normalize would return null
            // for them.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // skip obvious non-car UI text
            if (raw.StartsWith("iRacing")) continue;
            // Yields the raw, untrimmed text. Duplicates are reported once per occurrence.
            if (Normalize(gameId, raw) == null) yield return raw;
        }
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Mercedes-AMG GT3" and "mercedes amg gt3" both
    /// become "mercedesamggt3".
    /// </summary>
    static string Normalize(string s) =>
        new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
