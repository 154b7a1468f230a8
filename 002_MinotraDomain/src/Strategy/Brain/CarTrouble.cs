namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// A non-weather, non-traffic breakage the model can't see coming: what broke, the
/// on-track loss it costs, the repair stacked onto the flag, and where it happened.
/// </summary>
/// <param name="Corner">Where it happened. Label only, no number. Empty when unknown.</param>
public sealed record CarTrouble(
    // a damaged tyre — forces a stop
    bool Puncture = false,
    bool WheelOff = false,
    bool PartOff = false,   // a part off the car (wing, bodywork, floor, skid block)
    bool Undrivable = false, // an engine/driver breakage — race over for this car
    bool Overheating = false, // brakes; a flag, not a call
    string Repair = "",     // Series | Event
    float LossPerLapSeconds = 0f, // the on-track slowdown (estimated)
    float LossToFlagSeconds = 0f, // repair stacked onto the flag
    string Corner = "")           // display only
{
    /// <summary>
    /// Every flag is off and both losses are zero, so IsTerminalNow is false. Overheating never
    /// makes a car terminal, because it is only a flag.
    /// </summary>
    public static readonly CarTrouble None = new();

    /// <summary>Terminal: this car won't complete the race as set.</summary>
    public bool IsTerminalNow => Puncture || WheelOff || PartOff || Undrivable;
}
