/*
 * Record holding a car class's race-strategy parameters, mostly as value ranges, with nullable
 * fields where a value may not apply to a class.
 */
using System;
using System.Collections.Generic;

namespace Minotra.Domain.Catalog;

public sealed record CarTypeStrategyProfile(
    CarType Type,
    string Label,
    IReadOnlyList<string> Compounds,
    bool Refuelling,
    ValueRange TankLiters,
    ValueRange FuelPerLapLiters,
    ValueRange PitDeltaSeconds,
    ValueRange TypicalStops,
    ValueRange StintLifeLaps,
    ValueRange UndercutGainSeconds,
    DamageSensitivity DamageSensitivity,
    float? CautionFraction,
    ValueRange? DriverChangeSeconds,
    ValueRange? BrakePadChangeHours,
    ValueRange FuelSaveSecondsPerLap,
    ValueRange SuccessBallastKg,
    IReadOnlyList<string> StrategyLevers)
{
    /// <summary>
    /// Depends only on the upper bound: a class whose typical-stops range tops out at 0 reports no
    /// pit stops.
    /// </summary>
    public bool HasPitStops => TypicalStops.Max > 0f;
}
