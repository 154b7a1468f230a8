/*
 * Defines tyre compound profiles and a static catalog of six fixed instances that are looked up by
 * key string. Get always resolves a key to one of these instances and falls back to the medium
 * compound.
 */
using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Catalog;

public sealed record CompoundProfile(
    string Key,
    string Label,
    float Grip,
    float Durability,
    float OptimalTempC,
    float TempSensitivity,
    float CliffLapFraction,
    bool IsWet,
    float WearModifier)
{
    /// <summary>
    /// Scales linearly with distance from the optimum, one TempSensitivity step per 20 °C. DrySoft
    /// at 95 °C gives 1 + 0.5 × 20 / 20 = 1.5, and at 55 °C gives 0.5. The result is not clamped.
    /// </summary>
    public float TempFactor(float roadTempC) => 1f + TempSensitivity * (roadTempC - OptimalTempC) / 20f;
}

public static class CompoundCatalog
{
    /// <summary>Keys of the dry compounds, and the prefix they share.</summary>
    public const string Soft = "dry_soft";
    public const string Medium = "dry_medium";
    public const string Hard = "dry_hard";
    /// <summary>
    /// Only the three dry slick keys carry this prefix. HardSlick is not wet, yet its key lacks the
    /// prefix, so a prefix test does not match it.
    /// </summary>
    public const string DryPrefix = "dry_";

    public static CompoundProfile Get(string key)
    {
        // Null, empty or whitespace-only keys return the medium compound without searching.
        if (string.IsNullOrWhiteSpace(key))
        {
            return DryMedium;
        }

        // Uses an exact, case-sensitive match in list order. Any unmatched key also yields
        // DryMedium, so Get never returns null.
        return All.FirstOrDefault(profile => profile.Key == key) ?? DryMedium;
    }

    public static readonly CompoundProfile DryHard = new(
        Key: "dry_hard",
        Label: "Dry Hard",
        Grip: 0.7f,
        Durability: 1.0f,
        OptimalTempC: 85f,
        TempSensitivity: 0.3f,
        CliffLapFraction: 0.85f,
        IsWet: false,
        WearModifier: 0.6f);

    public static readonly CompoundProfile DryMedium = new(
        Key: "dry_medium",
        Label: "Dry Medium",
        Grip: 0.85f,
        Durability: 0.7f,
        OptimalTempC: 80f,
        TempSensitivity: 0.4f,
        CliffLapFraction: 0.80f,
        IsWet: false,
        WearModifier: 1.0f);

    public static readonly CompoundProfile DrySoft = new(
        Key: "dry_soft",
        Label: "Dry Soft",
        Grip: 1.0f,
        Durability: 0.45f,
        OptimalTempC: 75f,
        TempSensitivity: 0.5f,
        CliffLapFraction: 0.75f,
        IsWet: false,
        WearModifier: 1.5f);

    public static readonly CompoundProfile Wet = new(
        Key: "wet",
        Label: "Wet",
        Grip: 0.6f,
        Durability: 1.0f,
        OptimalTempC: 30f,
        TempSensitivity: 0.1f,
        CliffLapFraction: 0.95f,
        IsWet: true,
        WearModifier: 0.5f);

    public static readonly CompoundProfile Inter = new(
        Key: "inter",
        Label: "Intermediate",
        Grip: 0.65f,
        Durability: 0.8f,
        OptimalTempC: 55f,
        TempSensitivity: 0.2f,
        CliffLapFraction: 0.90f,
        IsWet: true,
        WearModifier: 0.9f);

    public static readonly CompoundProfile HardSlick = new(
        Key: "hard_slick",
        Label: "Hard Slick",
        Grip: 0.65f,
        Durability: 1.2f,
        OptimalTempC: 90f,
        TempSensitivity: 0.2f,
        CliffLapFraction: 0.88f,
        IsWet: false,
        WearModifier: 0.5f);

    /// <summary>
    /// Declared after the six profiles because static initializers run in textual order, so the
    /// profiles are already built when this list is created.
    /// </summary>
    public static readonly IReadOnlyList<CompoundProfile> All =
    [
        DryHard,
        DryMedium,
        DrySoft,
        Wet,
        Inter,
        HardSlick,
    ];
}
