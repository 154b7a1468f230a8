namespace Minotra.Domain;

/// <summary>One car's damage on the same scale — 0 is undamaged, 1 is a car that will
/// not go in a straight line. <see cref="Reported"/> is what lets a 0.00 mean "nothing
/// broke" instead of "this feed has never seen damage at all", which unlabeled zeros
/// could not say.</summary>
public readonly record struct DamageReading(
    float Body,
    float Suspension,
    bool Reported,
    string Area = "",
    bool Undrivable = false)
{
    /// <summary>The damage as a single-element array.</summary>
    public float[] CarArray => [Body];

    /// <inheritdoc cref="CarArray"/>
    public float[] SuspensionArray => [Suspension];

    /// <summary>No telemetry in this game's block. Indistinguishable from an
    /// undamaged car here, so it carries no reading at all.</summary>
    public static readonly DamageReading NotReported = new(0f, 0f, false);
}
