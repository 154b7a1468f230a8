using System.Text.Json.Serialization;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Kinds of disruption the tracker (<c>CarHealthTracker</c>) reports to
/// the <c>StrategyBrainPolicy</c>. Independent of MINOTRA's existing
/// <c>CarStatus</c> enum (which is the iRacing-native binary OK / DAMAGED /
/// BROKEN classification); CarEventKind is the policy-domain typed disruption
/// signal the brain decides against, with finer granularity — most notably the
/// <see cref="WheelOff"/> case where the wheel-on/wheel-off flag flips but
/// iRacing's coarse <c>PlrIsInPitStall</c> is still false.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CarEventKind
{
    /// <summary>A racing-incident contact (recent SessionTimeWindow bump with non-trivial severity).</summary>
    Contact = 0,

    /// <summary>A flat tyre. Inferred by the tracker because iRacing does NOT expose FlatTyreLF/RF/LR/RR SDK vars.</summary>
    FlatTyre = 1,

    /// <summary>One or more wheel-attached parts detached (bodywork/spoiler/etc., not bumper).</summary>
    PartDetached = 2,

    /// <summary>Approaching the pre-stop heat zone (water or oil). The tracker trends VelocityMs to infer this (no SDK off-track / temp channels).</summary>
    Overheating = 3,

    /// <summary>A blue flag is currently active.</summary>
    BlueFlag = 4,

    /// <summary>Sustained slow progress aligned with Contact — the typical off-track signature.</summary>
    OffTrack = 5,

    /// <summary>Inferred all-wheels-off driveline damage. NOT exposed directly by SDK; inferred from sustained-low-speed-without-flag heuristic in the tracker.</summary>
    Undrivable = 6,

    /// <summary>PlayerTrackSurfaceIsInPitStall=True while still at speed — wheel change in progress.</summary>
    WheelOff = 7,

    /// <summary>An impact; the same as <see cref="Contact"/>.</summary>
    Impact = Contact,
    /// <summary>A puncture; the same as <see cref="FlatTyre"/>.</summary>
    Puncture = FlatTyre,
    /// <summary>An aero or body part lost; the same as <see cref="PartDetached"/>.</summary>
    Aero = PartDetached,
    /// <summary>A sheared suspension part; the same as <see cref="WheelOff"/>.</summary>
    Suspension = WheelOff,
    /// <summary>The car can't be driven on; the same as <see cref="Undrivable"/>.</summary>
    Driveability = Undrivable,
}
