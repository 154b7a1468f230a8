/*
 * Builds the canonical player and session records from up to four raw shared-memory structs:
 * physics, graphics, static data and ACC graphics. Map applies whichever sources are present in a
 * fixed order: physics, then graphics, then static, then ACC. Each later stage either overwrites
 * earlier values or fills in only where an earlier stage left zero, so the order decides which
 * source wins. All updates go through record `with` copies. The last step replaces NaN and
 * infinite floats with 0, and the array sanitizer rewrites the arrays it is given in place.
 */
using System.Text;
using Talredex.Telemetry.SharedMemory.Structs;
using Talredex.Telemetry.Snapshot;

namespace Talredex.Telemetry.Mapping;

/// <summary>
/// Holds no fields; every method works only on its arguments, apart from SanArr, which writes into
/// the array passed to it.
/// </summary>
public static class SnapshotMapper
{
    /// <summary>
    /// Convert SDK structs into canonical Player + Session sections.
    /// </summary>
    public static (PlayerSection Player, SessionSection Session) Map(
        SPageFilePhysicsEvo? physics,
        SPageFileGraphicEvo? graphics,
        SPageFileStaticEvo? staticData,
        AccGraphics? acc)
    {
        // Default sections are the base, so any source passed as null leaves its fields at their
        // defaults.
        var player = new PlayerSection();
        var session = new SessionSection();

        // The `is { } p` pattern unwraps the nullable struct; a null source skips its stage
        // entirely.
        if (physics is { } p)
            player = MapPhysics(p, player);

        // Graphics must run after physics because Gas, Brake, AirTemp, FuelPerLap and
        // FuelEstimatedLaps take the graphics value only when physics left exactly 0.
        if (graphics is { } g)
            (player, session) = MapGraphics(g, player, session);

        // Static data touches only the session section.
        if (staticData is { } st)
            session = MapStatic(st, session);

        // ACC runs last, so its unconditional assignments (FuelPerLap, UsedFuel,
        // FuelEstimatedLaps, session SessionTimeLeft) replace whatever graphics produced.
        if (acc is { } a)
            (player, session) = MapAccExtensions(a, player, session);

        // Sanitizing once at the end covers values from every stage, including the fallbacks
        // picked above.
        return (SanitizePlayer(player), SanitizeSession(session));
    }

    // ---- Field-level NaN policy (defense-in-depth; SDK values can be corrupt) ----

    public static PlayerSection SanitizePlayer(PlayerSection s) => s with
    {
        Gas = San(s.Gas), Brake = San(s.Brake), Clutch = San(s.Clutch),
        SteerAngle = San(s.SteerAngle), SteeringPercent = San(s.SteeringPercent),
        SpeedKmh = San(s.SpeedKmh), Rpms = San(s.Rpms), RpmPercent = San(s.RpmPercent), Gear = s.Gear,
        Velocity = SanArr(s.Velocity), AccG = SanArr(s.AccG),
        Heading = San(s.Heading), Pitch = San(s.Pitch), Roll = San(s.Roll), CgHeight = San(s.CgHeight),
        Fuel = San(s.Fuel), MaxFuel = San(s.MaxFuel), FuelPerLap = San(s.FuelPerLap),
        FuelEstimatedLaps = San(s.FuelEstimatedLaps), UsedFuel = San(s.UsedFuel),
        CompletedLaps = s.CompletedLaps, CurrentLapTimeMs = s.CurrentLapTimeMs,
        LastLapTimeMs = s.LastLapTimeMs, BestLapTimeMs = s.BestLapTimeMs,
        Position = s.Position, TotalDrivers = s.TotalDrivers,
        TrackPosition = San(s.TrackPosition), GapAhead = San(s.GapAhead), GapBehind = San(s.GapBehind),
        SessionTimeLeft = San(s.SessionTimeLeft),
        Tyres = SanitizeTyres(s.Tyres),
        BrakeTemp = SanArr(s.BrakeTemp), BrakeTorque = SanArr(s.BrakeTorque), PadLife = SanArr(s.PadLife), DiscLife = SanArr(s.DiscLife),
        AirTemp = San(s.AirTemp), RoadTemp = San(s.RoadTemp),
        WindSpeed = San(s.WindSpeed), WindDirection = San(s.WindDirection), RainIntensity = s.RainIntensity,
        Flag = s.Flag, TrackStatus = s.TrackStatus,
        InPitLane = s.InPitLane, InPitBox = s.InPitBox, PitLimiterOn = s.PitLimiterOn,
        Tc = San(s.Tc), Abs = San(s.Abs), BrakeBias = San(s.BrakeBias),
        TurboBoost = San(s.TurboBoost), Ballast = San(s.Ballast), AirDensity = San(s.AirDensity), WaterTemp = San(s.WaterTemp),
        OilTempC = San(s.OilTempC), OilPressureBar = San(s.OilPressureBar),
        EngineBrake = San(s.EngineBrake), PerformanceMeter = San(s.PerformanceMeter), FinalFf = San(s.FinalFf),
        MaxRpm = s.MaxRpm, IsEngineRunning = s.IsEngineRunning,
        CarDamage = SanArr(s.CarDamage), SuspensionDamage = SanArr(s.SuspensionDamage),
        PosX = San(s.PosX), PosY = San(s.PosY), PosZ = San(s.PosZ),
    };

    /// <summary>
    /// Only the float arrays are scrubbed; Compound, TyreSet, RainTyres and NumberOfTyresOut are
    /// copied unchanged.
    /// </summary>
    public static TyreSection SanitizeTyres(TyreSection t) => t with
    {
        TyreWear = SanArr(t.TyreWear), TyreCoreTemperature = SanArr(t.TyreCoreTemperature), TyreDirtyLevel = SanArr(t.TyreDirtyLevel),
        WheelsPressure = SanArr(t.WheelsPressure), TyreTempI = SanArr(t.TyreTempI), TyreTempM = SanArr(t.TyreTempM), TyreTempO = SanArr(t.TyreTempO), TyreTemp = SanArr(t.TyreTemp),
        WheelSlip = SanArr(t.WheelSlip), WheelLoad = SanArr(t.WheelLoad), WheelAngularSpeed = SanArr(t.WheelAngularSpeed), CamberRad = SanArr(t.CamberRad), SuspensionTravel = SanArr(t.SuspensionTravel),
        SlipRatio = SanArr(t.SlipRatio), SlipAngle = SanArr(t.SlipAngle), Mz = SanArr(t.Mz), Fx = SanArr(t.Fx), Fy = SanArr(t.Fy),
        Compound = t.Compound, TyreSet = t.TyreSet, RainTyres = t.RainTyres, NumberOfTyresOut = t.NumberOfTyresOut
    };

    /// <summary>
    /// Only these four floats are scrubbed; every other session field passes through as it is.
    /// </summary>
    public static SessionSection SanitizeSession(SessionSection s) => s with
    {
        SessionTimeLeft = San(s.SessionTimeLeft), TrackLengthM = San(s.TrackLengthM),
        DriverStintTimeLeftS = San(s.DriverStintTimeLeftS), DriverTotalTimeLeftS = San(s.DriverTotalTimeLeftS)
    };

    /// <summary>
    /// The nullable lap times keep null as null, and only a present value is scrubbed; for example,
    /// a NaN BestLapTime becomes 0 while a missing one stays null.
    /// </summary>
    public static OpponentEntry SanitizeEntry(OpponentEntry e) => e with
    {
        SpeedKmh = San(e.SpeedKmh),
        BestLapTime = e.BestLapTime.HasValue ? San(e.BestLapTime.Value) : null,
        LastLapTime = e.LastLapTime.HasValue ? San(e.LastLapTime.Value) : null,
        CurrentLapTime = e.CurrentLapTime.HasValue ? San(e.CurrentLapTime.Value) : null,
        GapToLeader = San(e.GapToLeader), GapToPlayer = San(e.GapToPlayer), TrackPositionPercent = San(e.TrackPositionPercent),
        PosX = San(e.PosX), PosY = San(e.PosY), PosZ = San(e.PosZ),
    };

    /// <summary>
    /// A null array stays null. Otherwise the same array instance is returned after its elements
    /// are overwritten, so every other holder of that array sees the scrubbed values.
    /// </summary>
    public static float[]? SanArr(float[]? arr)
    {
        if (arr is null) return null;
        for (int i = 0; i < arr.Length; i++) arr[i] = San(arr[i]);
        return arr;
    }

    // ---- Physics mapping ----

    private static PlayerSection MapPhysics(SPageFilePhysicsEvo p, PlayerSection s)
    {
        // LocalVelocity copies only the first three components into a new array; a shorter or null
        // source gives null. YawRate takes index 1 of LocalAngularVel and becomes null when fewer
        // than two values exist. Integer flags become true for any nonzero value. Tyres is
        // replaced by a fresh TyreSection, so Compound and TyreSet stay at their defaults until a
        // later stage sets them.
        s = s with
        {
            Gas = p.Gas,
            Brake = p.Brake,
            Clutch = p.Clutch,
            SteerAngle = p.SteerAngle,
            SpeedKmh = p.SpeedKmh,
            Rpms = p.Rpms,
            Gear = p.Gear,
            Fuel = p.Fuel,
            Heading = p.Heading,
            Pitch = p.Pitch,
            Roll = p.Roll,
            CgHeight = p.CgHeight,
            Velocity = p.Velocity,
            AccG = p.AccG,
            LocalVelocity = p.LocalVelocity is { Length: >= 3 } lv
                ? new[] { lv[0], lv[1], lv[2] }
                : null,
            YawRate = p.LocalAngularVel is { Length: >= 2 } la ? la[1] : (float?)null,
            PitLimiterOn = p.PitLimiterOn != 0,
            // Assists & aero
            Tc = p.Tc,
            Abs = p.Abs,
            BrakeBias = p.BrakeBias,
            TurboBoost = p.TurboBoost,
            Ballast = p.Ballast,
            AirDensity = p.AirDensity,
            AirTemp = p.AirTemp,
            RoadTemp = p.RoadTemp,
            WaterTemp = p.WaterTemp,
            FinalFf = p.FinalFf,
            PerformanceMeter = p.PerformanceMeter,
            EngineBrake = p.EngineBrake,
            IsEngineRunning = p.IsEngineRunning != 0,
            MaxRpm = p.CurrentMaxRpm,
            // Damage
            CarDamage = p.CarDamage,
            SuspensionDamage = p.SuspensionDamage,
            BrakeTemp = p.BrakeTemp,
            BrakeTorque = p.BrakeTorque,
            PadLife = p.PadLife,
            DiscLife = p.DiscLife,
            Tyres = new TyreSection
            {
                TyreWear            = p.TyreWear,
                TyreDirtyLevel      = p.TyreDirtyLevel,
                TyreCoreTemperature = p.TyreCoreTemperature,
                WheelsPressure      = p.WheelsPressure,
                TyreTempI           = p.TyreTempI,
                TyreTempM           = p.TyreTempM,
                TyreTempO           = p.TyreTempO,
                TyreTemp            = p.TyreTemp,
                WheelSlip           = p.WheelSlip,
                WheelLoad           = p.WheelLoad,
                WheelAngularSpeed   = p.WheelAngularSpeed,
                CamberRad           = p.CamberRad,
                SuspensionTravel    = p.SuspensionTravel,
                SlipRatio           = p.SlipRatio,
                SlipAngle           = p.SlipAngle,
                Mz                  = p.Mz,
                Fx                  = p.Fx,
                Fy                  = p.Fy,
                NumberOfTyresOut    = p.NumberOfTyresOut,
            },
        };

        return s;
    }

    // ---- Graphics mapping ----

    private static (PlayerSection Player, SessionSection Session) MapGraphics(SPageFileGraphicEvo g, PlayerSection s, SessionSection session)
    {
        // Tyre temperatures: only taken over when the front-left tyre reports any value
        TyreSection tyres = s.Tyres;
        // The check looks only at the front-left corner. If its temperature, pressure and brake
        // temperature are all 0, the physics tyre and brake values are kept, even when the other
        // corners report data.
        if (g.TyreLf.TyreTemperatureC != 0 || g.TyreLf.TyrePression != 0 || g.TyreLf.BrakeTemperatureC != 0)
        {
            // Corner order in each array is LF, RF, LR, RR, matching the order of the four structs
            // read here.
            var tyreTemp = new[] { g.TyreLf.TyreTemperatureC, g.TyreRf.TyreTemperatureC, g.TyreLr.TyreTemperatureC, g.TyreRr.TyreTemperatureC };
            var tyrePres = new[] { g.TyreLf.TyrePression, g.TyreRf.TyrePression, g.TyreLr.TyrePression, g.TyreRr.TyrePression };
            var brakeTmp = new[] { g.TyreLf.BrakeTemperatureC, g.TyreRf.BrakeTemperatureC, g.TyreLr.BrakeTemperatureC, g.TyreRr.BrakeTemperatureC };
            // The single per-tyre temperature array is assigned to TyreTemp and to all three of
            // the I/M/O fields, so any inner/middle/outer spread from physics is lost. All four
            // properties then point to one array, so a later SanArr or any other write to one of
            // them affects all of them.
            tyres = tyres with { TyreTemp = tyreTemp, TyreTempI = tyreTemp, TyreTempM = tyreTemp, TyreTempO = tyreTemp, WheelsPressure = tyrePres };
            // Brake temperatures from graphics replace the physics values only inside this branch.
            s = s with { BrakeTemp = brakeTmp };
        }

        // Tyre compound string (null-terminated from byte[])
        string compound = g.TyreLf.TyreCompoundFront is { Length: > 0 }
            ? ByteStr(g.TyreLf.TyreCompoundFront)
            : s.Tyres.Compound;

        // Driver name (may be empty string if not loaded yet)
        string driver = (ByteStr(g.DriverName) + " " + ByteStr(g.DriverSurname)).Trim();

        // Rpms uses graphics only when it is positive. Gas and Brake use graphics only when
        // physics gave exactly 0, which also happens with a fully released pedal. CompletedLaps
        // prefers a positive TotalLapCount, otherwise CurrentLap minus 1: for example, 0 and 4
        // give 3, and both 0 keep the prior value. SessionTimeLeft converts milliseconds to
        // seconds, so 90000 becomes 90. The tyre record used is the possibly updated `tyres`, with
        // Compound replaced.
        s = s with
        {
            DriverName = driver.Length > 0 ? driver : s.DriverName,
            Rpms = g.Rpm > 0 ? g.Rpm : s.Rpms,
            RpmPercent = g.RpmPercent,
            SteeringPercent = g.SteeringPercent,
            Gas = s.Gas == 0f ? g.GasPercent : s.Gas,
            Brake = s.Brake == 0f ? g.BrakePercent : s.Brake,
            CurrentLapTimeMs = g.CurrentLapTimeMs,
            LastLapTimeMs = g.LastLaptimeMs,
            BestLapTimeMs = g.BestLaptimeMs,
            CompletedLaps = g.TotalLapCount > 0 ? g.TotalLapCount : g.SessionState.CurrentLap > 0 ? g.SessionState.CurrentLap - 1 : s.CompletedLaps,
            Position = (int)g.CurrentPos,
            TotalDrivers = (int)g.TotalDrivers,
            TrackPosition = g.Npos,
            GapAhead = g.GapAhead,
            GapBehind = g.GapBehind,
            SessionTimeLeft = g.SessionState.TimeLeftMs > 0 ? g.SessionState.TimeLeftMs / 1000f : s.SessionTimeLeft,
            InPitLane = g.IsInPitLane,
            InPitBox = g.IsInPitBox,
            Flag = FlagToString(g.Flag),
            OilTempC = g.OilTemperatureC,
            OilPressureBar = g.OilPressureBar,
            AirTemp = s.AirTemp == 0f && g.AirTemperatureC != 0 ? g.AirTemperatureC : s.AirTemp,
            Fuel = g.FuelLiterCurrentQuantity > 0f ? g.FuelLiterCurrentQuantity : s.Fuel,
            FuelPerLap = s.FuelPerLap == 0f && g.FuelLiterPerLap > 0f ? g.FuelLiterPerLap : s.FuelPerLap,
            FuelEstimatedLaps = s.FuelEstimatedLaps == 0f && g.LapsPossibleWithFuel > 0f ? g.LapsPossibleWithFuel : s.FuelEstimatedLaps,
            Tyres = tyres with { Compound = compound, TyreSet = s.Tyres.TyreSet },
        };

        // TotalLaps and SessionTimeLeft on the session are set only from positive values, so zeros
        // leave the defaults in place.
        if (g.SessionState.TotalLap > 0)
            session = session with { TotalLaps = g.SessionState.TotalLap };
        if (g.SessionState.TimeLeftMs > 0)
            session = session with { SessionTimeLeft = g.SessionState.TimeLeftMs / 1000f };

        return (s, session);
    }

    // ---- Static mapping ----

    private static SessionSection MapStatic(SPageFileStaticEvo st, SessionSection session)
    {
        // ByteStr reads each fixed buffer up to its first zero byte.
        string sessionName = ByteStr(st.SessionName);
        // The name-based lookup wins, and the numeric code is used only when the name is not
        // recognized. For example, "Free Practice" gives "Practice", while an unrecognized name
        // with code 2 gives "Race".
        string sessionType = SessionTypeFromName(sessionName)
                             ?? SessionTypeToString((int)st.Session);
        return session with
        {
            TrackName = ByteStr(st.Track),
            TrackConfiguration = ByteStr(st.TrackConfiguration),
            TrackLengthM = st.TrackLengthM,
            SessionType = sessionType,
            SessionName = sessionName,
        };
    }

    // ---- ACC Extensions ----

    private static (PlayerSection player, SessionSection session) MapAccExtensions(
        AccGraphics a, PlayerSection s, SessionSection session)
    {
        // Gaps convert from milliseconds to seconds only when positive, so 1500 becomes 1.5.
        // CompletedLaps and Position accept 0 because they use >= 0, and only negative values keep
        // the earlier value. The pit flags are OR-ed, so true from either source stays true.
        // Player SessionTimeLeft and PenaltyTime are filled only when still 0. The fuel fields are
        // overwritten even with 0.
        s = s with
        {
            FuelPerLap = a.FuelXLap,
            UsedFuel = a.UsedFuel,
            FuelEstimatedLaps = a.FuelEstimatedLaps,
            GapAhead = a.GapAhead > 0 ? a.GapAhead / 1000f : s.GapAhead,
            GapBehind = a.GapBehind > 0 ? a.GapBehind / 1000f : s.GapBehind,
            SessionTimeLeft = s.SessionTimeLeft == 0f ? a.SessionTimeLeft / 1000f : s.SessionTimeLeft,
            WindSpeed = a.WindSpeed,
            WindDirection = a.WindDirection,
            RainIntensity = a.RainIntensity,
            TrackStatus = a.TrackStatus,
            Tyres = s.Tyres with
            {
                Compound = a.TyreCompound.Length > 0 ? a.TyreCompound : s.Tyres.Compound,
                TyreSet = a.CurrentTyreSet,
                RainTyres = a.RainTyres,
            },
            CompletedLaps = a.CompletedLaps >= 0 ? a.CompletedLaps : s.CompletedLaps,
            Position = a.Position >= 0 ? a.Position : s.Position,
            CurrentLapTimeMs = a.CurrentTime > 0 ? a.CurrentTime : s.CurrentLapTimeMs,
            LastLapTimeMs = a.LastTime > 0 ? a.LastTime : s.LastLapTimeMs,
            BestLapTimeMs = a.BestTime > 0 ? a.BestTime : s.BestLapTimeMs,
            InPitLane = a.IsInPitLane != 0 || s.InPitLane,
            InPitBox = a.IsInPit != 0 || s.InPitBox,
            PenaltyTime = s.PenaltyTime == 0f && a.PenaltyTime > 0f ? a.PenaltyTime : s.PenaltyTime,
        };
        // Unlike the player section, session SessionTimeLeft is overwritten unconditionally here.
        // Rain forecasts are clamped to 0..5, so 7 becomes 5 and -1 becomes 0. Stint times become
        // seconds when non-negative (45000 becomes 45) and -1 when negative.
        session = session with
        {
            SessionIndex = a.SessionIndex,
            SessionTimeLeft = a.SessionTimeLeft / 1000f,
            TotalLaps = a.NumberOfLaps > 0 ? a.NumberOfLaps : session.TotalLaps,
            Weather = WeatherString(a.RainIntensity, a.TrackStatus),
            RainIn10Min = Math.Clamp(a.RainIntensityIn10min, 0, 5),
            RainIn30Min = Math.Clamp(a.RainIntensityIn30min, 0, 5),
            DriverStintTimeLeftS = a.DriverStintTimeLeft >= 0 ? a.DriverStintTimeLeft / 1000f : -1f,
            DriverTotalTimeLeftS = a.DriverStintTotalTimeLeft >= 0 ? a.DriverStintTotalTimeLeft / 1000f : -1f,
            MandatoryPitsDone = a.MandatoryPitDone,
            MandatoryPitsMissing = a.MissingMandatoryPits,
        };

        return (s, session);
    }

    // ---- Enum translations ----

    public static string WeatherString(int rainIntensity, string trackStatus)
    {
        // Intensity 3 or more, or a track status containing "wet" in any case, gives Rain. For
        // example, intensity 1 with "Wet" gives Rain, 1 with "Dry" gives Mixed, and 0 with "Dry"
        // gives Dry.
        if (rainIntensity >= 3 || trackStatus.Contains("Wet", StringComparison.OrdinalIgnoreCase)) return "Rain";
        if (rainIntensity > 0) return "Mixed";
        return "Dry";
    }

    /// <summary>
    /// This overload works on fractional values with a 0.3 threshold, and rain is checked before
    /// cloud. For example, raining 0.2 with darkCloud 0.5 gives Mixed, and exactly 0.3 does not
    /// count as rain.
    /// </summary>
    public static string WeatherString(double raining, double darkCloud)
    {
        if (raining > 0.3) return "Rain";
        if (darkCloud > 0.3) return "Mixed";
        return "Dry";
    }

    /// <summary>
    /// Codes outside the listed set keep their number in the text, so 7 becomes "Session7".
    /// </summary>
    public static string SessionTypeToString(int sessionType) => sessionType switch
    {
        0 => "Practice",
        1 => "Qualifying",
        2 => "Race",
        3 => "Hotlap",
        -1 => "Unknown",
        _ => $"Session{sessionType}",
    };

    /// <summary>
    /// Map known session names to SessionType. Returns null for unrecognized
    /// names — caller then falls back to the numeric SessionType.
    /// </summary>
    public static string? SessionTypeFromName(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "practice" or "free practice" => "Practice",
        "qualification" or "qualifying" or "qualify" or "quali" => "Qualifying",
        "race" => "Race",
        "hotstint" or "hot lap" or "hotlap" or "hot stint" => "Hotlap",
        _ => null,
    };

    /// <summary>
    /// Any flag value not listed here, including a no-flag value, maps to "None".
    /// </summary>
    public static string FlagToString(AcEvoFlagType flag) => flag switch
    {
        AcEvoFlagType.AcBlueFlag => "Blue",
        AcEvoFlagType.AcYellowFlag => "Yellow",
        AcEvoFlagType.AcBlackFlag => "Black",
        AcEvoFlagType.AcWhiteFlag => "White",
        AcEvoFlagType.AcCheckeredFlag => "Checkered",
        AcEvoFlagType.AcPenaltyFlag => "Penalty",
        AcEvoFlagType.AcGreenFlag => "Green",
        AcEvoFlagType.AcOrangeFlag => "Orange",
        _ => "None",
    };

    /// <summary>
    /// Null or empty input gives "". Without a zero byte the whole buffer is decoded as UTF-8. For
    /// example, bytes 0x41, 0x42, 0, 0x43 give "AB".
    /// </summary>
    public static string ByteStr(byte[]? buf)
    {
        if (buf is null || buf.Length == 0) return "";
        int end = Array.IndexOf(buf, (byte)0);
        if (end < 0) end = buf.Length;
        return Encoding.UTF8.GetString(buf, 0, end);
    }

    public static float San(float v)
    {
        // Only NaN and positive or negative infinity become 0; negative and out-of-range finite
        // values pass through unchanged.
        if (float.IsNaN(v) || float.IsInfinity(v)) return 0f;
        return v;
    }
}
