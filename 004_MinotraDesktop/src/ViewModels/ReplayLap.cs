using System;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// One completed lap of a recorded session — a value, not a view.
/// </summary>
public sealed record ReplayLap(
    DateTime Ts,
    string Game,
    int Session,
    int Lap,
    int LapTimeMs,
    int Position,
    float GapAhead,
    float Fuel,
    float FuelPerLap,
    float WearMax,
    float GapBehind = 0f,
    float? TyreLife = null,
    bool Pit = false,
    string SessionType = "",
    string Track = "");

/// <summary>One coaching call from a recorded session.</summary>
public sealed record ReplayCall(DateTime Ts, string Game, int Lap, string Kind, string Message, string Confidence = "");
