/*
 * Defines a fixed, read-only strategy profile for each of six car types and looks one up by type.
 * Each profile is built from positional arguments, so the meaning of each ValueRange and nullable
 * slot follows the argument order of CarTypeStrategyProfile. The trailing string array holds
 * readable notes that repeat some of the numbers, e.g. "Pit stops 20-40 s" matches the fifth range
 * (20, 40).
 */
namespace Minotra.Domain.Catalog;

public static class CarTypeProfiles
{
    /// <summary>
    /// This profile is also the fallback that Get returns when no listed profile has the requested
    /// type.
    /// </summary>
    public static readonly CarTypeStrategyProfile Gt3Gt4Sprint = new(
        CarType.Gt3Gt4Sprint,
        "GT3/GT4 sprint",
        new[] { "gt3", "gt4", "gt", "sprint" },
        true,
        new ValueRange(100, 120),
        new ValueRange(2.8f, 3.5f),
        new ValueRange(22, 28),
        new ValueRange(1, 2),
        new ValueRange(20, 40),
        new ValueRange(2, 4),
        DamageSensitivity.High,
        null,
        null,
        null,
        new ValueRange(0, 0),
        new ValueRange(0, 0),
        new[] { "Normal tyres only", "Short sprint stints", "Pit stops 20-40 s", "High damage sensitivity" });

    public static readonly CarTypeStrategyProfile FormulaOpenWheel = new(
        CarType.FormulaOpenWheel,
        "Formula / open-wheel",
        new[] { "formula", "indy", "indycar", "open wheel", "open-wheel", "sprint", "gt" },
        false,
        new ValueRange(110, 160),
        new ValueRange(1.7f, 2.2f),
        new ValueRange(22, 25),
        new ValueRange(1, 2),
        new ValueRange(15, 30),
        new ValueRange(1.5f, 3),
        DamageSensitivity.Medium,
        null,
        null,
        null,
        new ValueRange(0, 0),
        new ValueRange(0, 0),
        new[] { "All tyre compounds allowed", "Fast pit stops", "Pit stops 15-30 s", "Medium damage sensitivity" });

    /// <summary>
    /// Min equals Max in (245, 245), which still passes ValueRange.IsValid. This profile alone sets
    /// the first nullable float slot, here to 0.4.
    /// </summary>
    public static readonly CarTypeStrategyProfile OvalNascar = new(
        CarType.OvalNascar,
        "Oval / NASCAR",
        new[] { "oval" },
        true,
        new ValueRange(245, 245),
        new ValueRange(0.4f, 2.2f),
        new ValueRange(12, 16),
        new ValueRange(3, 6),
        new ValueRange(40, 100),
        new ValueRange(0, 1),
        DamageSensitivity.Low,
        0.4f,
        null,
        null,
        new ValueRange(1, 2),
        new ValueRange(0, 0),
        new[] { "Normal tyres only", "Long laps", "Pit stops 40-100 s", "Slow refuelling", "Low damage sensitivity" });

    /// <summary>
    /// This profile alone fills the two nullable range slots, with (35, 45) and (4, 6), and its
    /// fourth range spans the widest band, 3 to 18.
    /// </summary>
    public static readonly CarTypeStrategyProfile Endurance = new(
        CarType.Endurance,
        "Endurance",
        new[] { "gt4", "gt", "sprint" },
        true,
        new ValueRange(120, 120),
        new ValueRange(2.5f, 3),
        new ValueRange(22, 28),
        new ValueRange(3, 18),
        new ValueRange(40, 60),
        new ValueRange(0, 2),
        DamageSensitivity.High,
        null,
        new ValueRange(35, 45),
        new ValueRange(4, 6),
        new ValueRange(1, 3),
        new ValueRange(0, 0),
        new[] { "Normal tyres only", "Driver swaps required", "Pit stops 40-60 s", "Long stints", "High damage sensitivity" });

    /// <summary>
    /// Every numeric range is (0, 0), which IsValid accepts because Min is not negative and does
    /// not exceed Max. This matches the "No pit stops" and "No refuelling" notes.
    /// </summary>
    public static readonly CarTypeStrategyProfile Rally = new(
        CarType.Rally,
        "Rally",
        new[] { "rally", "wrc", "gt" },
        false,
        new ValueRange(0, 0),
        new ValueRange(0, 0),
        new ValueRange(0, 0),
        new ValueRange(0, 0),
        new ValueRange(0, 0),
        new ValueRange(0, 0),
        DamageSensitivity.Medium,
        null,
        null,
        null,
        new ValueRange(0, 0),
        new ValueRange(0, 0),
        new[] { "Stage based", "No pit stops", "No refuelling", "Medium damage sensitivity" });

    /// <summary>
    /// This is the only profile whose last range is non-zero, (10, 40).
    /// </summary>
    public static readonly CarTypeStrategyProfile Touring = new(
        CarType.Touring,
        "Touring",
        new[] { "oval" },
        false,
        new ValueRange(60, 80),
        new ValueRange(3.5f, 4.5f),
        new ValueRange(12, 18),
        new ValueRange(0, 1),
        new ValueRange(30, 50),
        new ValueRange(0, 1),
        DamageSensitivity.Medium,
        null,
        null,
        null,
        new ValueRange(0, 0),
        new ValueRange(10, 40),
        new[] { "All tyre compounds allowed", "Short laps", "Pit stops 30-50 s", "Frequent safety cars", "Medium damage sensitivity" });

    /// <summary>
    /// The order of this list decides which profile Get returns if two ever share a Type, because
    /// FirstOrDefault takes the first match.
    /// </summary>
    public static readonly IReadOnlyList<CarTypeStrategyProfile> All = new[]
    {
        Gt3Gt4Sprint,
        FormulaOpenWheel,
        OvalNascar,
        Endurance,
        Rally,
        Touring
    };

    public static CarTypeStrategyProfile Get(CarType type)
    {
        // The search is a linear scan of six entries. A type that none of them carries falls back
        // to the GT3/GT4 sprint profile instead of returning null.
        return All.FirstOrDefault(p => p.Type == type) ?? Gt3Gt4Sprint;
    }
}
