namespace Minotra.Domain.Strategy;

/// <summary>Race-damage → lap-time cost. Body and suspension damage (0..1) are each taken at
/// their worst value and costed per lap, so the driver can see whether pitting for repairs is
/// cheaper than carrying it.</summary>
public static class DamageModel
{
    public const float CarDamageSecondsPerUnit = 3.0f;
    public const float SuspensionSecondsPerUnit = 0.5f;
    public const float NoiseFloor = 0.05f;

    public static float PenaltyPerLap(float[] carDamage, float[] suspensionDamage)
    {
        // Full body damage costs 3 s a lap and full suspension damage 0.5 s, so 0.4 body plus 0.2
        // suspension gives 1.3 s.
        var carSec = Worst(carDamage) * CarDamageSecondsPerUnit;
        var suspSec = Worst(suspensionDamage) * SuspensionSecondsPerUnit;
        return carSec + suspSec;
    }

    public static float Worst(float[]? damage)
    {
        // Max() throws on an empty array, so null and empty both mean no damage.
        if (damage == null || damage.Length == 0) return 0f;
        var value = Math.Clamp(damage.Max(), 0f, 1f);
        // Values under 0.05 count as undamaged, so sensor noise adds no cost.
        return value < NoiseFloor ? 0f : value;
    }
}
