namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// The Brain's caution dispatch. <see cref="Box"/> is a new caller/actuator
/// composition: yellow-flag pit entry via the supported pit API with compound
/// 0, the untouched MINOTRA opportunistic pit service, then (when budget remains)
/// a normal dry stint to the finish. It is NOT the retired yellow-flag KEPT
/// action. <see cref="StayOut"/> is explicit Keep staying out.
/// </summary>
public enum CautionAction
{
    /// <summary>
    /// None is 0, so a defaulted action dispatches nothing; members are implicitly numbered, so
    /// inserting one renumbers.
    /// </summary>
    None,
    Box,
    StayOut,
}
