using Talredex.Telemetry.UdpReaders.Acc;
using Talredex.Telemetry.UdpReaders.Pc2;
using Talredex.Telemetry.UdpReaders.SimHub;
using Talredex.Telemetry.UdpReaders.Project1;
using Talredex.Telemetry.UdpReaders.RFactor2;

namespace Talredex.Telemetry.Snapshot;

/// <summary>
/// Player's car data.
/// </summary>
public sealed record PlayerSection {
    // Car input and state.
    public float Gas { get; init; }
    public float Brake { get; init; }
    public float Clutch { get; init; }
    public float SteerAngle { get; init; }
    public float SteeringPercent { get; init; }
    public float SpeedKmh { get; init; }
    public float Rpms { get; init; }
    public float RpmPercent { get; init; }
    public int Gear { get; init; }
    /// <summary>
    /// Record value equality compares arrays by reference. Two instances whose arrays hold the same
    /// numbers in separate arrays are not equal.
    /// </summary>
    public float[] Velocity { get; init; }                // [vx, vy, vz] world-space m/s
    public float[] AccG { get; init; }                    // [x, y, z] m/s²

    // Attitude / geometry.
    public float Heading { get; init; }                   // heading in degrees
    public float Pitch { get; init; }                     // pitch in degrees
    public float Roll { get; init; }                      // roll in degrees
    public float CgHeight { get; init; }                  // centre of gravity height above ground

    // Fuel / energy.
    public float Fuel { get; init; }
    public float MaxFuel { get; init; }
    public float FuelPerLap { get; init; }
    public float FuelEstimatedLaps { get; init; }
    public float UsedFuel { get; init; }
    /// <summary>
    /// The -1 default means an instance built without setting this field reports "not available"
    /// instead of a real zero.
    /// </summary>
    public float EnergyLeft { get; init; } = -1f;     // -1 if not available
    public float EnergyCapacity { get; init; } = -1f;

    // Impact info.
    public float ImpactAgeSeconds { get; init; } = -1f; // -1 if not available
    public float ImpactMagnitude { get; init; }

    // Damage flags.
    public bool Overheating { get; init; }
    public bool PartDetached { get; init; }
    public bool[] FlatTyres { get; init; }
    public bool[] DetachedWheels { get; init; }
    public int WheelsOffTrack { get; init; } = -1; // -1 if not available

    // Local (car-frame) velocity [x,y,z] m/s — for PC2/RF2.
    public float[] LocalVelocity { get; init; }

    /// <summary>Yaw rate (rad/s). null if not available from this plugin.</summary>
    public float? YawRate { get; init; }

    /// <summary>RF2: total incident points accumulated (max penalty: 150 = DQ). -1 for other plugins.</summary>
    public int IncidentPoints { get; init; } = -1;

    /// <summary>Current pit stop actions: [FR, FL, RR, RL, Fuel]. null if not available.</summary>
    public PitWork? PitWorkNow { get; init; }

    /// <summary>Requested pit stop actions from gui: [FR, FL, RR, RL, Fuel]. null if not available.</summary>
    public PitWork? PitWorkPlanned { get; init; }

    /// <summary>RF2: total pit stop time in seconds from current data (-1 if not available).</summary>
    public float PitStopTotalSeconds { get; init; } = -1f;

    /// <summary>RF2: pit stop elapsed time in seconds (-1 if not available).</summary>
    public float PitStopElapsedSeconds { get; init; } = -1f;

    // Laps & timing.
    public int CompletedLaps { get; init; }
    public int CurrentLapTimeMs { get; init; }
    public int LastLapTimeMs { get; init; }
    public int BestLapTimeMs { get; init; }

    // Position.
    public int Position { get; init; }
    public int TotalDrivers { get; init; }
    public string DriverName { get; init; } = "";
    public string[] CarDrivers { get; init; }   // up to 6 drivers
    /// <summary>
    /// The -1 default stays in place unless a reader sets DriverIndex, and it is written to the
    /// snapshot unchanged.
    /// </summary>
    public int DriverIndex { get; init; } = -1;     // -1 if not available

    // Track progress.
    public int CurrentSector { get; init; }
    public float TrackPosition { get; init; }              // normalized [0,1]
    public float GapAhead { get; init; }                  // seconds, -1 if unknown
    public float GapBehind { get; init; }                 // seconds, -1 if unknown
    public float SessionTimeLeft { get; init; }
    public float PenaltyTime { get; init; }

    public TyreSection Tyres { get; init; } = new TyreSection();
    public float[] BrakeTemp { get; init; } // brake discs temperature (4 wheels). in celsius
    public float[] BrakeTorque { get; init; } // brake torque (4 wheels). in Nm
    public float[] PadLife { get; init; } // percentage of brake pad remaining in [0-1]
    public float[] DiscLife { get; init; } // percentage of brake disc remaining in [0-1]

    // Weather.
    public float AirTemp { get; init; }
    public float RoadTemp { get; init; }
    public float WindSpeed { get; init; }
    public float WindDirection { get; init; }
    public int RainIntensity { get; init; }

    // Penalties / flags.
    public string Flag { get; init; } = "";
    public string TrackStatus { get; init; } = "";
    public bool InPitLane { get; init; }
    public bool InPitBox { get; init; }
    public bool PitLimiterOn { get; init; }

    // Car setup (from plugin; defaults when unavailable)
    public float Tc { get; init; }                         // traction control level
    public float Abs { get; init; }                        // ABS level
    public float BrakeBias { get; init; }                  // front brake bias
    public float TurboBoost { get; init; }                 // turbo boost level
    public float Ballast { get; init; }                    // ballast weight
    public float AirDensity { get; init; }                 // kg/m³

    // SimHub
    public float WaterTemp { get; init; }
    public float OilTempC { get; init; }
    public float OilPressureBar { get; init; }
    public float EngineBrake { get; init; }
    public float PerformanceMeter { get; init; }
    public float FinalFf { get; init; }
    public int MaxRpm { get; init; }
    public bool IsEngineRunning { get; init; }
    public float[] CarDamage { get; init; } // [front, rear, left, right] 0=OK, 1=dest
    public float[] SuspensionDamage { get; init; } // [FL, FR, RL, RR] 0=OK, 1=dest

    // World position.
    public float PosX { get; init; }
    public float PosY { get; init; }
    public float PosZ { get; init; }

    /// <summary>Kopiert alle Player-Felder flat in den gegebenen Snapshot.</summary>
    public void WriteFlat(FlatTelemetrySnapshot s) {
        // Keys are the property names. Consumers look values up by these strings, so renaming a
        // key changes what dashboards and logs read.
        s["Gas"] = Gas;
        s["Brake"] = Brake;
        s["Clutch"] = Clutch;
        s["SteerAngle"] = SteerAngle;
        s["SteeringPercent"] = SteeringPercent;
        s["SpeedKmh"] = SpeedKmh;
        s["Rpms"] = Rpms;
        s["RpmPercent"] = RpmPercent;
        s["Gear"] = Gear;
        s["Heading"] = Heading;
        s["Pitch"] = Pitch;
        s["Roll"] = Roll;
        s["CgHeight"] = CgHeight;
        StoreVec(s, Velocity, "Velocity");
        StoreVec(s, AccG, "AccG");
        s["Fuel"] = Fuel;
        s["MaxFuel"] = MaxFuel;
        s["FuelPerLap"] = FuelPerLap;
        s["FuelEstimatedLaps"] = FuelEstimatedLaps;
        s["UsedFuel"] = UsedFuel;
        s["CompletedLaps"] = CompletedLaps;
        s["CurrentLapTimeMs"] = CurrentLapTimeMs;
        s["LastLapTimeMs"] = LastLapTimeMs;
        s["BestLapTimeMs"] = BestLapTimeMs;
        s["Position"] = Position;
        s["TotalDrivers"] = TotalDrivers;
        s["DriverName"] = DriverName;
        s["DriverIndex"] = DriverIndex;
        // Driver names get keys CarDriver_0 to CarDriver_5, and any name past the sixth is
        // dropped. A null array adds no keys, so consumers cannot tell an empty crew from a
        // missing one by key count alone.
        if (CarDrivers is not null) for (int i = 0; i < CarDrivers.Length && i < 6; i++) s[$"CarDriver_{i}"] = CarDrivers[i];
        s["TrackPosition"] = TrackPosition;
        s["GapAhead"] = GapAhead;
        s["GapBehind"] = GapBehind;
        s["SessionTimeLeft"] = SessionTimeLeft;
        s["PenaltyTime"] = PenaltyTime;
        // Tyres defaults to a new TyreSection. This call throws only if an initializer sets Tyres
        // to null explicitly.
        Tyres.WriteFlat(s);
        StoreArr(s, BrakeTemp, "BrakeTemp");
        StoreArr(s, BrakeTorque, "BrakeTorque");
        StoreArr(s, PadLife, "PadLife");
        StoreArr(s, DiscLife, "DiscLife");
        s["AirTemp"] = AirTemp;
        s["RoadTemp"] = RoadTemp;
        s["WindSpeed"] = WindSpeed;
        s["WindDirection"] = WindDirection;
        s["RainIntensity"] = RainIntensity;
        s["Flag"] = Flag;
        s["TrackStatus"] = TrackStatus;
        s["InPitLane"] = InPitLane;
        s["InPitBox"] = InPitBox;
        s["PitLimiterOn"] = PitLimiterOn;
        s["Tc"] = Tc;
        s["Abs"] = Abs;
        s["BrakeBias"] = BrakeBias;
        s["TurboBoost"] = TurboBoost;
        s["Ballast"] = Ballast;
        s["AirDensity"] = AirDensity;
        s["WaterTemp"] = WaterTemp;
        s["OilTempC"] = OilTempC;
        s["OilPressureBar"] = OilPressureBar;
        s["EngineBrake"] = EngineBrake;
        s["PerformanceMeter"] = PerformanceMeter;
        s["FinalFf"] = FinalFf;
        s["MaxRpm"] = MaxRpm;
        s["IsEngineRunning"] = IsEngineRunning;
        StoreArr(s, CarDamage, "CarDamage");
        StoreArr(s, SuspensionDamage, "SuspensionDamage");
        // LocalVelocity goes through StoreArr, so at most four entries are written. A
        // three-component vector fits.
        StoreArr(s, LocalVelocity, "LocalVelocity");
        // YawRate and the two pit work values are written only when present. Consumers must treat
        // a missing key as "not available" rather than expect zero.
        if (YawRate is { } yr) s["YawRate"] = yr;
        // The -1 sentinels are copied as they are, so readers of the flat snapshot must check for
        // -1 themselves.
        s["IncidentPoints"] = IncidentPoints;
        // The pit work value is stored as its int form, not as a name.
        if (PitWorkNow is { } now) s["PitWorkNow"] = (int)now;
        if (PitWorkPlanned is { } fut) s["PitWorkPlanned"] = (int)fut;
        s["PitStopTotalSeconds"] = PitStopTotalSeconds;
        s["PitStopElapsedSeconds"] = PitStopElapsedSeconds;
    }

    /// <summary>
    /// Writes every element as key_0, key_1 and so on, with no upper bound. A null array adds no
    /// keys at all. For example, Velocity [1, 2, 3] becomes Velocity_0=1, Velocity_1=2 and
    /// Velocity_2=3.
    /// </summary>
    internal static void StoreVec(FlatTelemetrySnapshot s, float[] arr, string key) {
        if (arr is null) return;
        for (int i = 0; i < arr.Length; i++) s[$"{key}_{i}"] = arr[i];
    }
    /// <summary>
    /// Uses the same key scheme but stops after four entries, matching the four-wheel and four-part
    /// arrays. A five-element BrakeTemp writes BrakeTemp_0 to BrakeTemp_3 and drops the fifth. A
    /// two-element array writes only key_0 and key_1. A null array adds no keys.
    /// </summary>
    internal static void StoreArr(FlatTelemetrySnapshot s, float[] arr, string key) {
        if (arr is null) return;
        for (int i = 0; i < arr.Length && i < 4; i++) s[$"{key}_{i}"] = arr[i];
    }
}
