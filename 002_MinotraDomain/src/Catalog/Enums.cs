/*
 * Defines car categories and damage sensitivity levels, both written to JSON as member names, not
 * numbers.
 */
using System.Text.Json.Serialization;

namespace Minotra.Domain.Catalog;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CarType
{
    Gt3Gt4Sprint,
    FormulaOpenWheel,
    OvalNascar,
    Endurance,
    Rally,
    Touring,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DamageSensitivity
{
    Low,
    Medium,
    High,
}
