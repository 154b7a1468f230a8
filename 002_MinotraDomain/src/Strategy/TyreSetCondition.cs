/*
 * Defines four fixed tyre-set choices, each pairing a life multiplier and a penalty multiplier
 * with a display label, and maps text names onto them ignoring case.
 */
namespace Minotra.Domain.Strategy;

public sealed record TyreSetCondition(string Name, float LifeModifier, float PenaltyModifier, string Label)
{
    public static readonly TyreSetCondition New = new("New", 1.0f, 1.0f, "New tyres");
    public static readonly TyreSetCondition Scrubbed = new("Scrubbed", 0.95f, 1.2f, "Scrubbed (5% life, slower warm-up)");
    public static readonly TyreSetCondition Used = new("Used", 0.80f, 1.5f, "Used (20% life lost, slower warm-up)");
    /// <summary>
    /// This is the only choice with a zero penalty multiplier.
    /// </summary>
    public static readonly TyreSetCondition KeepExisting = new("Keep existing", 1.0f, 0.0f, "Keep existing set");

    /// <summary>The set choices the race setup offers, each a name <see cref="Parse"/> reads.</summary>
    public const string NewSet = "New";
    public const string ThreeQuarter = "Scrubbed";
    public const string HalfUsed = "Used";
    public const string AgedSet = "Keep";

    /// <summary>
    /// Null or empty input and "keep" both give KeepExisting, and any unrecognised name falls back
    /// to New, so Parse never returns null.
    /// </summary>
    public static TyreSetCondition Parse(string name) => (name ?? "").ToLowerInvariant() switch
    {
        "new" => New,
        "scrubbed" => Scrubbed,
        "used" => Used,
        "" or "keep" or "keep existing" => KeepExisting,
        _ => New,
    };
}
