namespace Minotra.Domain;

/// <summary>How much damage a car carries, normalised to 0 (undamaged) .. 1 (wrecked) across
/// every game this tool reads.
///
///   acc, ac1, acevo — damage is already 0-1 and passes through;
///   raccoroom — the game reports remaining health, which is turned into damage (1 - health);
///                      heavy front or rear damage marks the car undrivable;
///   lemansultimate — the worst value is read as a damage level, mapped to a fixed damage
///                      value for level 1 and for level 2 and up.</summary>
public static class GameDamage
{
    /// <summary>Game IDs.</summary>
    public const string Acc = "acc";
    public const string Ac1 = "ac1";
    public const string AcEvo = "acevo";
    public const string RaceRoom = "raccoroom";
    public const string LeMans = "lemansultimate";

    /// <summary>LMU's Level-1 damage value.</summary>
    public const float LmuLevel1 = 0.1f;

    /// <summary>LMU's Level-2-and-up damage value.</summary>
    public const float LmuLevel2 = 0.5f;

    /// <summary>RaceRoom front or rear damage at or above which the car is undrivable.</summary>
    public const float UndrivableMechanical = 0.6f;

    private const float NoiseFloor = 0.05f;

    private static readonly string[] CarAreas = ["Front", "Rear", "Left", "Right", "Centre"];

    private static readonly string[] RaccCarAreas = ["FrontBodywork", "RearBodywork", "Bodywork"];

    private static readonly string[] Corners = ["FL", "FR", "RL", "RR"];

    /// <summary>Read one car's damage off a block's raw <c>float[]</c> arrays.</summary>
    public static DamageReading Read(
        string gameId,
        float[]? carDamage,
        float[]? suspensionDamage)
    {
        switch (gameId)
        {
            case Acc or Ac1 or AcEvo:
                // Only the first 5 body values and the first 4 suspension values are read.
                return Reading(Worst(carDamage, 5), Worst(suspensionDamage, 4),
                    Area(carDamage, CarAreas, 5), Area(suspensionDamage));

            case RaceRoom:
                // From here on both arrays hold damage, not health.
                carDamage = OverallMechanicalDamage(carDamage);
                suspensionDamage = OverallMechanicalDamage(suspensionDamage);
                var front = Value(carDamage, 0);
                var rear = Value(carDamage, 1);
                var suspension = Value(carDamage, 2);
                // Body damage is the worst of front, rear and the value at index 2.
                var structural = Math.Max(front, rear);
                var racc = Reading(Math.Max(structural, suspension),
                    Worst(suspensionDamage, 4),
                    Area(carDamage, RaccCarAreas, 3), Area(suspensionDamage));
                // Damage of 0.6 means health of 0.4 or lower. A tie between front and rear names
                // the front.
                if (structural >= UndrivableMechanical)
                {
                    return racc with
                    {
                        Undrivable = true,
                        Area = front >= rear ? "FrontBodywork" : "RearBodywork",
                    };
                }

                return racc;

            case LeMans:
                // Math.Round rounds halves to even. A worst of 0.25 gives 0.5, which rounds to
                // level 0. A worst of 0.75 gives 1.5, which rounds to level 2.
                var level = (int)Math.Round(Worst(carDamage, 8) * 2);
                var lmu = level switch
                {
                    >= 2 => LmuLevel2,
                    1 => LmuLevel1,
                    _ => 0f,
                };
                // Suspension is always 0 here, so the body area is always chosen and the
                // suspension area argument is always empty.
                return Reading(lmu, 0f, level > 0 ? "Bodywork" : "",
                    Area(null!, Array.Empty<string>(), 4));

            default:
                // An unknown game with both arrays null reports nothing. Otherwise its values are
                // read as 0..1 with no area.
                return carDamage == null && suspensionDamage == null
                    ? DamageReading.NotReported
                    : Reading(
                        Worst(carDamage, 5), Worst(suspensionDamage, 4),"", "");
        }
    }

    private static DamageReading Reading(
        float body, float suspension, string bodyArea, string suspensionArea)
    {
        var car = Calibrated(body);
        var corner = Calibrated(suspension);
        // The suspension area wins only on strictly greater damage. It falls back to plain
        // "Suspension" when no corner stands out.
        var area = corner > car ? suspensionArea.Length > 0 ? suspensionArea : "Suspension" : bodyArea;
        // The area is blanked when both values calibrate to zero.
        return new DamageReading(car, corner, true, (car == 0f) && (corner == 0f) ? "" : area);
    }

    private static string Area(float[]? values, string[] names, int limit = -1)
    {
        if (values == null) return "";
        var count = Math.Min(limit < 0 ? names.Length : limit, values.Length);
        var worstIndex = -1;
        // Values under the noise floor never name an area. Because the test is >=, ties go to the
        // later index.
        var worst = NoiseFloor;
        for (var i = 0; i < count && i < names.Length; i++)
        {
            if (values[i] >= worst)
            {
                worst = values[i];
                worstIndex = i;
            }
        }

        return worstIndex >= 0 ? names[worstIndex] : "";
    }

    private static string Area(float[]? values)
    {
        var corner = Area(values, Corners, 4);
        return corner.Length > 0 ? "Suspension " + corner : "Suspension";
    }

    private static float Calibrated(float value)
        => value < NoiseFloor ? 0f : Math.Min(value, 1f);

    private static float Worst(float[]? values, int limit)
    {
        if (values == null) return 0f;
        var worst = 0f;
        // Starting at 0 keeps negative values from pulling the result below zero.
        for (var i = 0; i < Math.Min(values.Length, limit); i++)
            worst = Math.Max(worst, values[i]);
        return worst;
    }

    private static float[]? OverallMechanicalDamage(float[]? health)
    {
        if (health == null) return null;
        var damage = new float[health.Length];
        for (var i = 0; i < health.Length; i++)
            damage[i] = health[i] < 0f ? 0f : 1f - Math.Min(health[i], 1f);
        return damage;
    }

    private static float Value(float[]? values, int index)
        => values == null || index >= values.Length ? 0f : values[index];
}
