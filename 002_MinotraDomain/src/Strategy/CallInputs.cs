namespace Minotra.Domain.Strategy;

/// <summary>
/// Race-state inputs consumed by the call engine every lap.
/// </summary>
/// <param name="CurrentLap">Lap the strategy engine considers current.</param>
/// <param name="LapsOfFuelLeft">Available fuel laps.</param>
/// <param name="StopNeeded">Whether a fuel stop is still needed.</param>
/// <param name="FuelWindowOpenLap">Planned open lap of the pit window.</param>
/// <param name="FuelWindowCloseLap">Planned close lap of the pit window.</param>
/// <param name="UndercutGainSeconds">Net seconds gained by boxing now; null when no rival is set.</param>
/// <param name="RivalName">Rival target driver's name, when one is set.</param>
/// <param name="ClearTrackLaps">Laps until clear track.</param>
/// <param name="PaceEolImminent">Current per-lap fuel burn cannot reach the next stop.</param>
/// <param name="RainOnSlicks">Rain forecast while the driver is on slicks.</param>
/// <param name="Mode">Session mode.</param>
/// <param name="CautionBox">Pit under the caution.</param>
/// <param name="MandatoryStopsLeft">How many mandatory stops remain.</param>
/// <param name="MandatoryOpenLap">First lap of the mandatory-stop window.</param>
/// <param name="MandatoryCloseLap">Last lap of the mandatory-stop window.</param>
/// <param name="TyreWorn">Tyre wear, when known.</param>
/// <param name="BoxForSlicks">Box to switch to slicks.</param>
/// <param name="FuelSavePerLap">Fuel saving per lap.</param>
/// <param name="FuelSaveTarget">Fuel saving target.</param>
/// <param name="UndercutConfident">Whether the undercut estimate can be trusted.</param>
/// <param name="Limiter">What limits the stint.</param>
public sealed record CallInputs(
    int CurrentLap,
    int LapsOfFuelLeft,
    bool StopNeeded,
    int? FuelWindowOpenLap,
    int? FuelWindowCloseLap,
    float? UndercutGainSeconds,
    string? RivalName,
    int? ClearTrackLaps,
    bool PaceEolImminent,
    bool RainOnSlicks,
    string Mode = "Race",
    bool CautionBox = false,
    int MandatoryStopsLeft = 0,
    int? MandatoryOpenLap = null,
    int? MandatoryCloseLap = null,
    float? TyreWorn = null,
    bool BoxForSlicks = false,
    float? FuelSavePerLap = null,
    float? FuelSaveTarget = null,
    bool UndercutConfident = true,
    string Limiter = "fuel");
