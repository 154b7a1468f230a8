namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Typed, structured calls emitted by the Strategy Brain. The wire
/// `message` is a thin default rendering of (kind, args); tone packs reshape
/// `args` (e.g. PitLap → yamsPitLap) without touching this contract. The
/// numeric values are the COMPILE manifest's `integerValues` and travel
/// bit-exactly across the plugin↔iRadio IPC. Reorder none; append only.
/// </summary>
public enum BrainCallKind
{
    /// <summary>
    /// Monitor is 0, so a zeroed or defaulted kind reads as Monitor, never a box call.
    /// </summary>
    Monitor = 0,
    BoxNow = 1,
    BoxThisLap = 2,
    BoxNextLap = 3,
    BoxSoon = 4,
    BoxWindowOpen = 5,
    StayOut = 6,
    Undercut = 7,
    Overcut = 8,
    Cover = 9,
    FuelSave = 10,
    EnergySave = 11,
    Push = 12,
    Manage = 13,
    TyreManage = 14,
    RepairStop = 15,
    ServePenalty = 16,
    CautionStop = 17,
    CautionStayOut = 18,
    SwitchCompound = 19,
    DriverSwap = 20,
    MandatoryStop = 21,
    PlanChanged = 22,
    PlanAdvisory = 23,
    BringItHome = 24,
    Hold = 25,
    LetThemBy = 26,
    OutLap = 27,
    CoolDown = 28,
    LiftAndCoast = 29,
    /// <summary>
    /// New kinds go after Retire, starting at 31; existing values are never reused.
    /// </summary>
    Retire = 30,
    /// <summary>Hold everything: the feed, the flag or the session stops the race.</summary>
    Standby = 31,
    /// <summary>Rain is on its way while the car is on slicks.</summary>
    RainIncoming = 32,
    /// <summary>A warning to heed without stopping: incidents, track limits, damage.</summary>
    Warning = 33,
    /// <summary>A better stop count offered to the driver; the same as <see cref="PlanAdvisory"/>.</summary>
    ReplanOffered = PlanAdvisory,
}
