using System;

namespace Minotra.Domain.History;

/// <summary>
/// Telemetry sample captured during a racing session.
/// Contains speed, gas, brake, fuel, tyre temperatures/pressures, brake temperatures, and track position.
/// </summary>
public readonly record struct TelemetrySample(
    double SpeedKmh,
    double Rpms,
    double Gas,
    double Brake,
    double Fuel,
    double TyreTempLf,
    double TyreTempRf,
    double TyreTempLr,
    double TyreTempRr,
    double TyrePressureLf,
    double TyrePressureRf,
    double TyrePressureLr,
    double TyrePressureRr,
    double BrakeTempLf,
    double BrakeTempRf,
    double BrakeTempLr,
    double BrakeTempRr,
    double TrackPosition,
    DateTime Timestamp
);
