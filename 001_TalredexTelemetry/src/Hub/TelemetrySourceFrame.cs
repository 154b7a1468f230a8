using Talredex.Telemetry.SharedMemory.Structs;

namespace Talredex.Telemetry.Hub;

/// <summary>
/// A normalized telemetry frame from the hub (named to avoid the R3E-derived
/// <see cref="TelemetryFrame"/> naming). Acc* are ACC-only extras with no Evo
/// equivalent; null for every other source.
/// </summary>
public sealed record TelemetrySourceFrame(
    SPageFilePhysicsEvo? Physics,
    SPageFileGraphicEvo? Graphics,
    SPageFileStaticEvo? Static,
    AccGraphics? AccGraphics,
    DateTime Timestamp,
    bool IsNew,
    IReadOnlyList<(DateTime Timestamp, byte[] Packet)>? BroadcastPackets);
