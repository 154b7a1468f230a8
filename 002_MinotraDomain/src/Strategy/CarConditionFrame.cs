namespace Minotra.Domain.Strategy;

/// <summary>Live car condition from the simhub game-data JSON (or the synthetic sim). Damage values are the <b>global</b> 0..1 indicators, so they are only a hint; the per-corner / boolean fields are the hard signals.</summary>
public sealed record CarConditionFrame(
    float[] CarDamage,          // 5 areas: [AERO, SUSP, ENGINE, TRANS, SUSP-PART]
    float[] SuspensionDamage,   // 4 corners: [LF, RF, LR, RR]
    float ImpactAgeSeconds,     // -1 = no recent impact
    bool Overheating,
    bool PartDetached,
    bool[] FlatTyres,           // 4: LF RF LR RR
    int WheelsOffTrack,
    string Flag,                // currentFlag string ("" / blue / yellow / red ...)
    bool InPitLane,
    string Area = "",           // previous-contact area (e.g. "FRONT-LEFT"), "" if none
    bool Undrivable = false,    // sudden catastrophic damage (structural or over-threshold change) — race over
    bool[]? DetachedWheels = null); // 4 corners LF RF LR RR — a sheared suspension part ⇒ that wheel is off the car for good (null/short ⇒ treated as all attached)
