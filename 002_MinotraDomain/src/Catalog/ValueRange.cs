namespace Minotra.Domain.Catalog;

/// <summary>
/// A float minimum and maximum, where IsValid requires a non-negative Min no greater than Max.
/// </summary>
public readonly record struct ValueRange(float Min, float Max)
{
    public bool IsValid => Min >= 0 && Min <= Max;
}
