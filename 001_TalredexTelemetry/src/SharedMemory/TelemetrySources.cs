/*
 * Declares car-class and per-car flag categories, plus the reader contracts for shared-memory
 * pages and for car positions.
 */
namespace Talredex.Telemetry.SharedMemory;

using System;
using System.Collections.Generic;
using Talredex.Telemetry.Acc;
using Talredex.Telemetry.Hub;

public enum CarClassCategory {
    Unknown = 0,
    Hypercar = 1,
    Lmp2 = 2,
    Lmp3 = 3,
    Gte = 4,
    Gt3 = 5,
    Gt4 = 6,
    Touring = 7,
    Formula = 8,
    Cup = 9,
    Other = 10
}

/// <summary>
/// CarFlag uses byte as its underlying type, so every value fits in one byte.
/// </summary>
public enum CarFlag : byte {
    None = 0,
    Yellow = 1,
    Blue = 2,
    Penalty = 3,
    Checkered = 4,
    Retired = 5
}

/// <summary>
/// Each TryRead method reports success as a bool and hands back its page through the out parameter.
/// </summary>
public interface ISharedMemoryReader : IDisposable {
    bool IsConnected { get; }
    event Action? GameConnected;
    event Action? GameDisconnected;
    bool TryConnect();
    void Disconnect();
    bool TryReadPhysics(out SharedMemory.Structs.SPageFilePhysicsEvo physics);
    bool TryReadGraphics(out SharedMemory.Structs.SPageFileGraphicEvo graphics);
    bool TryReadStatic(out SharedMemory.Structs.SPageFileStaticEvo staticData);
}

public interface ICarPositionSource {
    /// <summary>
    /// Takes a list supplied by the caller to fill instead of returning a new one.
    /// </summary>
    void ReadCarPositions(List<CarPosition> cars);
}
