using Talredex.Telemetry.Mapping;
using Talredex.Telemetry.SharedMemory.Structs;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// Parses the <c>LMU_Data</c> plugin block: rF2 scoring info + per-vehicle scoring slots
/// (and optionally player telemetry).
///
/// Offsets are hardcoded to the v1.2.5 SDK layout (default info base 1632, default vehicle
/// base 2192, 584-byte vehicle stride). No scoring block ⇒ null.
/// </summary>
public static class LmuScoringParser
{
    // rF2ScoringInfo field offsets relative to the info base.
    public const int InfoSession = 16 + 48;               // mSession @64 (after mTrackName[64])
    public const int InfoCurrentET = 16 + 52;             // mCurrentET @68
    public const int InfoEndET = 16 + 60;                 // mEndET @76
    public const int InfoMaxLaps = 16 + 68;               // mMaxLaps @84
    public const int InfoLapDist = 16 + 72;               // mLapDist @88
    public const int InfoNumVehicles = 16 + 88;           // mNumVehicles @104
    public const int InfoGamePhase = 16 + 92;             // mGamePhase @108
    public const int InfoYellowFlagState = 16 + 93;       // mYellowFlagState @109
    public const int InfoSectorFlags = 16 + 94;           // mSectorFlag[3] @110..112
    public const int InfoDarkCloud = 16 + 196;            // mDarkCloud @212
    public const int InfoRaining = 16 + 204;              // mRaining @220
    public const int InfoAmbientTemp = 16 + 212;          // mAmbientTemp @228
    public const int InfoTrackTemp = 16 + 220;            // mTrackTemp @236
    public const int InfoSessionTimeRemaining = 16 + 324; // mSessionTimeRemaining @340
    public const int InfoSize = 552;

    // rF2VehicleScoring — LMU v1.2.5: 584-byte stride.
    public const int VehStride = 584;
    public const int VsId = 0;
    public const int VsDriverName = 4;        // 32B
    public const int VsVehicleName = 36;      // 64B
    public const int VsTotalLaps = 100;       // short @100
    public const int VsSector = 102;          // signed: 0=S3/finish, 1=S1, 2=S2
    public const int VsFinishStatus = 103;    // signed: 0 none, 1 finished, 2 DNF
    public const int VsLapDist = 104;         // @104
    public const int VsBestLapTime = 144;
    public const int VsLastLapTime = 168;
    public const int VsBestSector1 = 128;
    public const int VsBestSector2 = 136;
    public const int VsLastSector1 = 152;
    public const int VsLastSector2 = 160;
    public const int VsNumPitstops = 192;
    public const int VsIsPlayer = 196;
    public const int VsControl = 197;
    public const int VsInPits = 198;
    public const int VsPlace = 199;
    public const int VsVehicleClass = 200;    // Class cell.
    public const int VsTimeBehindNext = 232;
    public const int VsLapsBehindNext = 240;
    public const int VsTimeBehindLeader = 244;
    public const int VsLapsBehindLeader = 252;
    public const int VsPos = 264;             // double × 3
    public const int VsTimeIntoLap = 464;
    public const int VsEstimatedLapTime = 472;
    public const int VsInGarageStall = 507;
    public const int VsNumPenalties = 194;
    public const int VsFlag = 504;
    public const int VsUnderYellow = 505;

    /// <summary>Vehicle entry 0 in the <b>common</b> section (v1.2.5).</summary>
    public const int DefaultVehicleBase = 2192;
    public const int DefaultInfoBase = 1632;

    // Telemetry slot fields.
    private const int TiElapsedTime = 12;
    private const int TiLapNumber = 20;
    private const int TiLapStartET = 24;
    private const int TiEngineRpm = 356;
    private const int TiEngineMaxRpm = 532;
    private const int TiFuelCapacity = 608;
    private const int TiGapCarAhead = 780;
    private const int TiGapCarBehind = 784;

    public static LmuScoring? Parse(byte[] buf, int len, int infoBase, int vehicleBase,
                                    int telemOffset, int playerSlotHint)
    {
        // The length is clamped to the buffer so an oversized len cannot cause reads past its end.
        len = Math.Min(len, buf.Length);
        // A base of 0 or below selects the v1.2.5 default layout.
        if (vehicleBase <= 0) vehicleBase = DefaultVehicleBase;
        // infoBase < 0 means "derive it from the vehicle base" — the info block sits
        // 8 bytes plus InfoSize before vehicle 0.
        if (infoBase < 0) infoBase = vehicleBase - 8 - InfoSize;
        // The last field read is the 4-byte float at 340, so the info block needs 344 bytes from
        // infoBase; a shorter buffer yields null rather than a partial record.
        if (infoBase < 0 || infoBase + InfoSessionTimeRemaining + 4 > len) return null;

        var info = new LmuScoringInfo
        {
            TrackName = LmuFieldReader.ReadStr(buf, infoBase, 64).Trim(),
            Session = LmuFieldReader.ReadI32(buf, infoBase + InfoSession),
            CurrentET = Fin(LmuFieldReader.ReadF64(buf, infoBase + InfoCurrentET)),
            EndET = Fin(LmuFieldReader.ReadF64(buf, infoBase + InfoEndET)),
            MaxLaps = LmuFieldReader.ReadI32(buf, infoBase + InfoMaxLaps),
            LapDistM = Fin(LmuFieldReader.ReadF64(buf, infoBase + InfoLapDist)),
            NumVehicles = LmuFieldReader.ReadI32(buf, infoBase + InfoNumVehicles),
            GamePhase = buf[infoBase + InfoGamePhase],
            YellowFlagState = (sbyte)buf[infoBase + InfoYellowFlagState],
            SectorFlags = new[]
            {
                (sbyte)buf[infoBase + InfoSectorFlags],
                (sbyte)buf[infoBase + InfoSectorFlags + 1],
                (sbyte)buf[infoBase + InfoSectorFlags + 2],
            },
            DarkCloud = Fin(LmuFieldReader.ReadF64(buf, infoBase + InfoDarkCloud)),
            Raining = Fin(LmuFieldReader.ReadF64(buf, infoBase + InfoRaining)),
            AmbientTempC = Fin(LmuFieldReader.ReadF64(buf, infoBase + InfoAmbientTemp)),
            TrackTempC = Fin(LmuFieldReader.ReadF64(buf, infoBase + InfoTrackTemp)),
            SessionTimeRemaining = FinF(LmuFieldReader.ReadF32(buf, infoBase + InfoSessionTimeRemaining)),
        };

        // An out-of-range NumVehicles falls back to scanning all 104 slots (104 × 584 = 60736
        // bytes); the length check below ends the scan early.
        var cap = info.NumVehicles is > 0 and <= 104 ? info.NumVehicles : 104;
        var vehicles = new List<LmuVehicleScoring>(cap);
        LmuVehicleScoring? player = null;
        for (var i = 0; i < cap; i++)
        {
            var off = vehicleBase + i * VehStride;
            // The loop breaks rather than continues, because every later slot lies further into
            // the buffer.
            if (off + VehStride > len) break;
            // Some LMU builds leave scoring slots unfilled. A real car always has a name;
            // drop the empties (slot 0 is kept when the vehicle count is plausible).
            var vehicleName = LmuFieldReader.ReadStr(buf, off + VsVehicleName, 64);
            // Unnamed slots are skipped, so Index keeps the raw slot number and can differ from
            // the position in Vehicles.
            if (vehicleName.Length == 0 && !(info.NumVehicles is > 0 and <= 104 && i == 0)) continue;

            var v = new LmuVehicleScoring
            {
                Index = i,
                Id = LmuFieldReader.ReadI32(buf, off + VsId),
                DriverName = LmuFieldReader.ReadStr(buf, off + VsDriverName, 32).Trim(),
                VehicleName = vehicleName,
                VehicleClass = LmuFieldReader.ReadStr(buf, off + VsVehicleClass, 32).Trim(),
                TotalLaps = BitConverter.ToInt16(buf, off + VsTotalLaps),
                FinishStatus = (sbyte)buf[off + VsFinishStatus],
                Sector = (sbyte)buf[off + VsSector],
                Flag = buf[off + VsFlag],
                UnderYellow = buf[off + VsUnderYellow] != 0,
                NumPenalties = BitConverter.ToInt16(buf, off + VsNumPenalties),
                LapDist = Fin(LmuFieldReader.ReadF64(buf, off + VsLapDist)),
                BestLapTime = Fin(LmuFieldReader.ReadF64(buf, off + VsBestLapTime)),
                LastLapTime = Fin(LmuFieldReader.ReadF64(buf, off + VsLastLapTime)),
                BestSector1 = Fin(LmuFieldReader.ReadF64(buf, off + VsBestSector1)),
                BestSector2 = Fin(LmuFieldReader.ReadF64(buf, off + VsBestSector2)),
                LastSector1 = Fin(LmuFieldReader.ReadF64(buf, off + VsLastSector1)),
                LastSector2 = Fin(LmuFieldReader.ReadF64(buf, off + VsLastSector2)),
                NumPitstops = BitConverter.ToInt16(buf, off + VsNumPitstops),
                IsPlayer = buf[off + VsIsPlayer] == 1,
                Control = (sbyte)buf[off + VsControl],
                InPits = buf[off + VsInPits] != 0,
                InGarageStall = buf[off + VsInGarageStall] != 0,
                Place = buf[off + VsPlace],
                TimeBehindNext = Fin(LmuFieldReader.ReadF64(buf, off + VsTimeBehindNext)),
                LapsBehindNext = LmuFieldReader.ReadI32(buf, off + VsLapsBehindNext),
                TimeBehindLeader = Fin(LmuFieldReader.ReadF64(buf, off + VsTimeBehindLeader)),
                LapsBehindLeader = LmuFieldReader.ReadI32(buf, off + VsLapsBehindLeader),
                PosX = Fin(LmuFieldReader.ReadF64(buf, off + VsPos)),
                PosY = Fin(LmuFieldReader.ReadF64(buf, off + VsPos + 8)),
                PosZ = Fin(LmuFieldReader.ReadF64(buf, off + VsPos + 16)),
                TimeIntoLap = Fin(LmuFieldReader.ReadF64(buf, off + VsTimeIntoLap)),
                EstimatedLapTime = Fin(LmuFieldReader.ReadF64(buf, off + VsEstimatedLapTime)),
            };
            vehicles.Add(v);
            // The slot hint wins over the IsPlayer flag, but only if that slot survived the
            // empty-name filter; a negative hint never matches.
            if (i == playerSlotHint) player = v;
        }
        // If there is no usable hint, the first slot flagged IsPlayer is used; if none is flagged,
        // Player stays null.
        player ??= vehicles.FirstOrDefault(v => v.IsPlayer);

        LmuPlayerTelemetry? tel = null;
        // A telemetry offset of 0 or below means absent; the slot must reach the end of the
        // GapCarBehind float (784 + 4 = 788 bytes).
        if (telemOffset > 0 && telemOffset + TiGapCarBehind + 4 <= len)
        {
            tel = new LmuPlayerTelemetry
            {
                ElapsedTime = Fin(LmuFieldReader.ReadF64(buf, telemOffset + TiElapsedTime)),
                LapNumber = LmuFieldReader.ReadI32(buf, telemOffset + TiLapNumber),
                LapStartET = Fin(LmuFieldReader.ReadF64(buf, telemOffset + TiLapStartET)),
                EngineRpm = Fin(LmuFieldReader.ReadF64(buf, telemOffset + TiEngineRpm)),
                EngineMaxRpm = Fin(LmuFieldReader.ReadF64(buf, telemOffset + TiEngineMaxRpm)),
                FuelCapacity = Fin(LmuFieldReader.ReadF64(buf, telemOffset + TiFuelCapacity)),
                GapCarAhead = FinF(LmuFieldReader.ReadF32(buf, telemOffset + TiGapCarAhead)),
                GapCarBehind = FinF(LmuFieldReader.ReadF32(buf, telemOffset + TiGapCarBehind)),
            };
        }

        return new LmuScoring
        {
            Info = info,
            Vehicles = vehicles,
            Player = player,
            PlayerTelemetry = tel,
            Weather = SnapshotMapper.WeatherString(info.Raining, info.DarkCloud),
        };
    }

    /// <summary>
    /// Overlay the player's scoring onto the graphics struct — lap/position/sector
    /// record data the native source can't otherwise fill.
    /// </summary>
    public static SPageFileGraphicEvo ApplyToGraphics(SPageFileGraphicEvo g, LmuScoring s)
    {
        var info = s.Info;
        // MaxLaps can be a huge sentinel on time/fuel sessions: treat implausible values
        // as unknown.
        var totalLap = info.MaxLaps is > 0 and < 10000 ? info.MaxLaps : 0;
        var tel = s.PlayerTelemetry;

        var ss = g.SessionState;
        ss.TotalLap = totalLap;
        // Seconds are truncated to milliseconds, e.g. 90.5 s gives 90500.
        ss.TimeLeftMs = (int)(info.SessionTimeRemaining * 1000f);
        // A new buffer is only allocated when none exists, so an existing TimeLeft is left
        // untouched.
        ss.TimeLeft ??= new byte[15];
        // Metres are converted to km, e.g. 5200 m gives 5.2; a missing length gives 0.
        ss.LapLengthKm = info.LapDistM > 0 ? (float)(info.LapDistM / 1000.0) : 0f;
        // Scoring's LapNumber is shifted by one, so 0 shows as lap 1; without telemetry CurrentLap
        // keeps its prior value.
        if (tel != null) ss.CurrentLap = tel.LapNumber + 1;
        g.SessionState = ss;

        // On LMU the scoring row is the only source for the driver count; keep it at least 1.
        g.TotalDrivers = (uint)Math.Max(1, info.NumVehicles);

        if (tel != null)
        {
            // Below 100 max rpm the ratio is skipped to avoid dividing by zero, and RpmPercent
            // keeps its prior value; e.g. 7200/9000 gives 0.8.
            if (tel.EngineMaxRpm > 100) g.RpmPercent = (float)(tel.EngineRpm / tel.EngineMaxRpm);
            g.GapAhead = tel.GapCarAhead;
            g.GapBehind = tel.GapCarBehind;
            g.MaxFuel = (float)tel.FuelCapacity;
        }

        var p = s.Player;
        if (p != null)
        {
            var lap = tel?.LapNumber ?? 0;
            // When scoring reports no completed laps, this falls back to the telemetry lap number,
            // or 0 without telemetry.
            g.TotalLapCount = p.TotalLaps > 0 ? p.TotalLaps : lap;
            g.CurrentPos = p.Place;
            // Times are converted from seconds to truncated milliseconds, e.g. 92.3456 s gives
            // 92345; a value of 0 or below, including non-finite input zeroed by Fin, reads as no
            // time.
            g.LastLaptimeMs = p.LastLapTime > 0 ? (int)(p.LastLapTime * 1000.0) : 0;
            g.BestLaptimeMs = p.BestLapTime > 0 ? (int)(p.BestLapTime * 1000.0) : 0;
            // Telemetry timing is preferred when the lap has started and the clock has not run
            // behind it, e.g. 1500.2 − 1410.0 s gives 90200 ms; otherwise scoring TimeIntoLap is
            // used.
            g.CurrentLapTimeMs = tel is { LapStartET: > 0, ElapsedTime: >= 0 } && tel.ElapsedTime >= tel.LapStartET
                ? (int)((tel.ElapsedTime - tel.LapStartET) * 1000.0)
                : (int)(p.TimeIntoLap * 1000.0);
            // Npos is only filled when the native value is unset; the fraction is clamped, e.g.
            // 2600 m of a 5200 m lap gives 0.5.
            if (g.Npos <= 0 && info.LapDistM > 0)
                g.Npos = (float)Math.Clamp(p.LapDist / info.LapDistM, 0d, 1d);
            g.IsInPitLane = p.InPits;
            g.IsInPitBox = p.InGarageStall;
        }
        return g;
    }

    /// <summary>
    /// Overlay scoring onto the static struct: the session type always, and the track
    /// length only when the static struct has none and the scoring value is plausible.
    /// </summary>
    public static SPageFileStaticEvo ApplyToStatic(SPageFileStaticEvo st, LmuScoring s)
    {
        // The session type is overwritten unconditionally, unlike the track length below.
        st.Session = MapS397Session(s.Info.Session);
        // S397 mTrackLength (m) → MaxTrackLength. Only fill when zero (honour native
        // values); plausibility-bounded.
        if (st.TrackLengthM <= 0)
        {
            var lapDist = s.Info.LapDistM;
            // Plausibility bounds for a track length in metres — stops a garbage/absurd
            // scoring value from being treated as real session length.
            const double MinTrackLengthM = 500d;    // shorter than any circuit/oval we'd pace
            const double MaxTrackLengthM = 30000d;  // longer than the Nürburgring Nordschleife (~21 km)
            // Both bounds are exclusive, so exactly 500 m or 30000 m is rejected.
            if (lapDist > MinTrackLengthM && lapDist < MaxTrackLengthM) st.TrackLengthM = (float)s.Info.LapDistM;
        }
        return st;
    }

    /// <summary>Raw S397 session enum → the SPageFile mode nibble (low byte of
    /// AC_EVO_SESSION_TYPE): 5..8 qual/warmup-ish, 10..13 race, else practice.</summary>
    public static AcEvoSessionType MapS397Session(int s397)
    {
        // Examples: 11 maps to race, 6 to qualify, and 4 or 9 to practice.
        if (s397 is >= 10 and <= 13) return AcEvoSessionType.AcRace;
        if (s397 is >= 5 and <= 8) return AcEvoSessionType.AcQualify;
        return AcEvoSessionType.AcPractice;
    }

    // NaN/∞ both come out 0 so no numeric can poison a downstream comparison.
    private static double Fin(double d) => double.IsFinite(d) ? d : 0;
    private static float FinF(float f) => float.IsFinite(f) ? f : 0;
}
