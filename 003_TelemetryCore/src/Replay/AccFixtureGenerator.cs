/*
 * Builds a synthetic replay fixture. Generate steps a simulated race frame by frame, then packs
 * three pages per frame: a physics page written at fixed byte offsets, a graphics page marshalled
 * from an AccGraphics struct, and a static page. Each page is Base64 encoded into a
 * TelemetryFrameDump. Every third frame outside the two cut windows also gets broadcast packets,
 * each a type byte followed by fields and length-prefixed UTF-8 strings, hex encoded. Lap, fuel,
 * tyre, brake and spline state live in Generate's locals, and the builders only read whatever
 * values they hold when called. Write runs Generate and passes the frames and a header to
 * TelemetryFixture.Write.
 */
using System.Runtime.InteropServices;
using Talredex.Telemetry.SharedMemory.Structs;

namespace Telemetry.Core.Replay;

/// <summary>
/// Sinh fixture tổng hợp: giải GT3 10 xe chạy trên Barcelona Grand Prix,
/// có pit stop xe player và hai đoạn cắt (replay/pause).
/// </summary>
public static class AccFixtureGenerator
{
    // Format field: track (offset 101, 33), config (offset 340, 33) — xem AccBufferParser.ParseStatic.

    public const int FrameIntervalMs = 40;   // 25 Hz
    /// <summary>
    /// Divisor for trackPos and the NumberOfLaps reported in graphics; e.g. completedLap 3 and
    /// frame 50 give (3 + 0.5) / 12 ≈ 0.292.
    /// </summary>
    public const int Laps = 12;
    /// <summary>
    /// A lap ends after this many non-cut frames, because the frame counter only advances outside
    /// the cut windows.
    /// </summary>
    public const int LapLengthFrames = 100;  // 12 vòng × 100 = 1200 frame (~48s @ 40ms)
    /// <summary>
    /// Used as PlayerCarID, as the focused car, for the "Player" last name and to pick which
    /// broadcast car shows the pit speed and gap.
    /// </summary>
    public const int PlayerCarIndex = 3;
    public const int CarCount = 10;
    /// <summary>
    /// Truncated to int when written into the track data packet, so 4510f becomes 4510.
    /// </summary>
    public const float TrackLengthM = 4510f; // Barcelona

    // ── Dataset chính ─────────────────────────────────────────────────────────

    public static List<TelemetryFrameDump> Generate()
    {
        // At 40 ms per frame this gives timestamps from 0 to 50,360 ms; it also presizes the list.
        int totalFrames = 1260;
        var frames = new List<TelemetryFrameDump>(totalFrames);

        // Increments once per frame, cut frames included, and restarts at 1 when status switches.
        int packetId = 1;
        int status = 0;
        int completedLap = 0;
        int frame = 0;
        float fuelLeft = 90f;
        // These arrays are mutated once per lap and read by BuildPhysicsBuffer, so each frame's
        // page holds the values after that frame's lap update.
        float[] tyreWear = [0.05f, 0.04f, 0.05f, 0.04f];
        float[] brakeTemp = [120, 125, 110, 115];
        float[] tyreCore = [95, 96, 90, 91];

        // Handshake gửi ở frame đầu: registration, entry list, từng xe, track data.
        var handshake = BuildRegistration();
        // BuildRegistration returns a list, so the rest is appended in this order: registration,
        // entry list, one entry-list car per car, then track data.
        handshake.Add(BuildEntryList());
        for (int c = 0; c < CarCount; c++)
            handshake.Add(BuildEntryListCar(c));
        handshake.Add(BuildTrackData());

        // Car i starts at i × 0.08 (car 3 at 0.24, car 9 at 0.72), so the modulo changes nothing
        // at start; later broadcast frames advance and wrap these values.
        var splines = new float[CarCount];
        for (int i = 0; i < CarCount; i++)
            splines[i] = (i * 0.08f) % 1.0f;

        // Declared outside the loop because it is only assigned outside cut frames; during a cut
        // it keeps its last value.
        bool inPitApproach = false;

        // Pit stop xe player và hai đoạn cắt (replay, pause), tính theo chỉ số frame.
        const int pitStartFrame = 480;
        // Windows are half-open: the pit covers frames 480–539, cut 1 covers 600–639 and cut 2
        // covers 900–919.
        const int pitEndFrame = 540;
        const int cut1StartFrame = 600;
        const int cut1EndFrame = 640;
        const int cut2StartFrame = 900;
        const int cut2EndFrame = 920;

        for (int f = 0; f < totalFrames; f++)
        {
            bool inCut1 = f >= cut1StartFrame && f < cut1EndFrame;
            bool inCut2 = f >= cut2StartFrame && f < cut2EndFrame;

            // Runs once, because status then stops being 0. From frame 1180 status becomes 1, and
            // packet id, lap, frame counter and fuel restart. The tyre and brake arrays keep their
            // values.
            if (f >= 1180 && status == 0)
            {
                status = 1;
                packetId = 1;
                completedLap = 0;
                frame = 0;
                fuelLeft = 90f;
            }

            // Skipping this block freezes lap progress, fuel and pit state for the whole cut.
            if (!inCut1 && !inCut2)
            {
                frame++;
                // The counter goes up before the check, so a lap ends on its 100th increment; from
                // a fresh start, frame index 99 completes lap 1.
                bool lapComplete = frame >= LapLengthFrames;
                if (lapComplete)
                {
                    frame = 0;
                    completedLap++;
                    // Drops 2.4 per lap, floored at 0 (90 → 87.6). This matches FuelXLap in the
                    // graphics page.
                    fuelLeft = Math.Max(0f, fuelLeft - 2.4f);

                    for (int i = 0; i < 4; i++)
                    {
                        tyreWear[i] = Math.Min(1f, tyreWear[i] + 0.004f);
                        // Front wheels (indices 0–1) heat 3 per lap and rears 1.5, capped at 800;
                        // wear is capped at 1 and core temperature at 115.
                        brakeTemp[i] = Math.Min(800f, brakeTemp[i] + (i < 2 ? 3f : 1.5f));
                        tyreCore[i] = Math.Min(115f, tyreCore[i] + 0.15f);
                    }
                }

                // Pit stop player.
                inPitApproach = f >= pitStartFrame && f < pitEndFrame;

                // Fuel is set to 30 once, at pit entry; later laps keep subtracting from 30.
                if (f == pitStartFrame)
                    fuelLeft = 30f;
            }

            // Pit wins over cut 1. Otherwise speed swings between 150 and 190 with sin(f/8), and
            // that includes cut 2 frames.
            float speedKmh = inPitApproach ? 35f
                : inCut1 ? 120f
                : 170f + (float)Math.Sin(f / 8.0) * 20f;

            var physics = BuildPhysicsBuffer(packetId, fuelLeft, speedKmh, completedLap, inPitApproach, tyreWear, brakeTemp, tyreCore, inCut1, inCut2);
            // Uses the lap-local frame counter, so the position also stops moving during cuts.
            float trackPos = (completedLap + frame / (float)LapLengthFrames) / Laps;
            // Graphics is built before this frame's broadcast step advances the splines, so its
            // car coordinates use the previous spline values. Cut 1 is passed as replay and cut 2
            // as pause.
            var graphics = BuildGraphicsBuffer(packetId, completedLap, trackPos, inPitApproach, inCut1, inCut2, status, fuelLeft, ref splines);
            // Rebuilt every frame so the status switch at 1180 reaches the static page.
            var staticData = BuildStaticBuffer("barcelona", "Grand Prix", status);

            var broadcast = new List<BroadcastPacketDump>();
            // Frames 0, 3, 6 and so on carry the realtime update followed by one car update per
            // car; cut frames carry no packets.
            if (f % 3 == 0 && !inCut1 && !inCut2)
            {
                broadcast.Add(BuildRealtimeUpdate(status, f, focusedCar: PlayerCarIndex, isReplay: false));
                for (int i = 0; i < CarCount; i++)
                {
                    // Each broadcast frame advances every car by 0.012, so a full loop takes about
                    // 84 broadcast frames.
                    splines[i] = (splines[i] + 0.012f) % 1.0f;
                    bool isPlayer = i == PlayerCarIndex;
                    bool isPitCar = isPlayer && inPitApproach;
                    broadcast.Add(BuildCarUpdate(i,
                        speedKmh: isPitCar ? 30f : 165f + i * 2f,
                        position: i + 1, spline: splines[i], laps: completedLap,
                        gap: isPitCar ? 0.2f : 0.05f + i * 0.03f));
                }
            }

            // On frame 0 the handshake goes ahead of that frame's realtime and car updates.
            if (f == 0)
                broadcast.InsertRange(0, handshake);

            // The timestamp follows the loop index, not lap progress, so cut frames still take 40
            // ms each.
            frames.Add(new TelemetryFrameDump(
                TMs: f * FrameIntervalMs,
                Physics: Convert.ToBase64String(physics),
                Graphics: Convert.ToBase64String(graphics),
                Static: Convert.ToBase64String(staticData),
                Broadcast: broadcast));

            // Incremented after building, so the next frame's pages carry the next id.
            packetId++;
        }

        return frames;
    }

    public static void Write(string fixtureDir, string name)
    {
        string path = Path.Combine(fixtureDir, $"{name}.ndjson");
        // Header version 1, game "acc", local time stamp and source "synthetic"; the file name is
        // just name plus .ndjson.
        var header = new FixtureHeader(1, "acc", name,
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "synthetic");
        TelemetryFixture.Write(path, header, Generate());
        Console.WriteLine($"Fixture written: {path}");
    }

    // ── SPageFilePhysics (800 bytes) ──

    public static byte[] BuildPhysicsBuffer(int packetId, float fuel, float speedKmh, int completedLaps,
        bool inPit, float[] tyreWear, float[] brakeTemp, float[] tyreCore, bool isReplay, bool isPause)
    {
        // Only the listed offsets are written; every gap, such as 420–563, stays zero.
        var buf = new byte[800];

        W(buf, 0, packetId);
        // A paused frame gets 0 at offset 4 instead of 0.65.
        W(buf, 4, isPause ? 0f : 0.65f);
        W(buf, 8, 0f);
        W(buf, 12, fuel);
        W(buf, 16, 4);
        W(buf, 20, 6200);
        W(buf, 24, 0.05f);
        W(buf, 28, speedKmh);                   // speedKmh
        // The same speed in m/s, e.g. 170 km/h → about 47.2.
        W(buf, 32, speedKmh / 3.6f);
        W(buf, 36, 0f);
        W(buf, 40, 0f);
        W(buf, 44, 0.3f);
        W(buf, 48, 0f);
        W(buf, 52, 0f);
        for (int i = 0; i < 4; i++) W(buf, 56 + i * 4, 0.08f);

        for (int i = 0; i < 4; i++) W(buf, 72 + i * 4, 4000f);
        for (int i = 0; i < 4; i++) W(buf, 88 + i * 4, 27.5f + i * 0.1f);
        for (int i = 0; i < 4; i++) W(buf, 104 + i * 4, 180f);
        for (int i = 0; i < 4; i++) W(buf, 120 + i * 4, tyreWear[i]);     // tyreWear
        for (int i = 0; i < 4; i++) W(buf, 136 + i * 4, 0.2f);
        for (int i = 0; i < 4; i++) W(buf, 152 + i * 4, tyreCore[i]);
        for (int i = 0; i < 4; i++) W(buf, 168 + i * 4, 0.05f);
        for (int i = 0; i < 4; i++) W(buf, 184 + i * 4, 0.06f);

        W(buf, 200, 0);
        W(buf, 204, 0.3f);
        W(buf, 208, 0.2f);
        W(buf, 212, 0.01f);
        W(buf, 216, 0.02f);
        W(buf, 220, 0.42f);

        W(buf, 224, 0f);
        W(buf, 228, 0f);
        W(buf, 232, 0f);
        W(buf, 236, 0f);
        W(buf, 240, 0f);

        W(buf, 244, 0);
        W(buf, 248, inPit ? 1 : 0);             // isInPitLane (offset 248)
        W(buf, 252, 8f);
        W(buf, 256, 0f);
        W(buf, 260, 0f);
        W(buf, 264, 0);
        W(buf, 268, 0.07f);
        W(buf, 272, 0.07f);
        W(buf, 276, 0.4f);
        W(buf, 280, 0f);
        W(buf, 284, 1.2f);
        W(buf, 288, 26f);
        W(buf, 292, 34f);
        W(buf, 296, 0f);
        W(buf, 300, 0f);
        W(buf, 304, 0f);
        W(buf, 308, 0.5f);
        W(buf, 312, 0.3f);
        W(buf, 316, 3);
        W(buf, 320, 0);
        W(buf, 324, 0);
        W(buf, 328, 0);
        W(buf, 332, 0);

        W(buf, 336, 0f);
        W(buf, 340, 0);
        W(buf, 344, 0);

        for (int i = 0; i < 4; i++) W(buf, 348 + i * 4, brakeTemp[i]);    // brakeTemp (offset 348)
        W(buf, 364, 0f);
        // Three more wheel blocks derived from core temperature: core 95 writes 100, 103 and 105.
        for (int i = 0; i < 4; i++) W(buf, 368 + i * 4, tyreCore[i] + 5);
        for (int i = 0; i < 4; i++) W(buf, 384 + i * 4, tyreCore[i] + 8);
        for (int i = 0; i < 4; i++) W(buf, 400 + i * 4, tyreCore[i] + 10);
        W(buf, 416, 0);

        W(buf, 564, 0.57f);
        for (int i = 0; i < 4; i++) W(buf, 640 + i * 4, 0.05f);
        for (int i = 0; i < 4; i++) W(buf, 656 + i * 4, 0.02f);
        for (int i = 0; i < 4; i++) W(buf, 680 + i * 4, 0f);
        W(buf, 712, 88f);
        for (int i = 0; i < 4; i++) W(buf, 716 + i * 4, 800f + i * 10f);
        for (int i = 0; i < 4; i++) W(buf, 740 + i * 4, 0.9f);
        for (int i = 0; i < 4; i++) W(buf, 756 + i * 4, 0.95f);
        W(buf, 772, 1);
        W(buf, 776, 1);
        W(buf, 780, 1);
        W(buf, 784, 0.1f);
        W(buf, 788, 0.05f);
        W(buf, 792, 0.08f);
        W(buf, 796, 0.02f);

        return buf;
    }

    // ── SPageFileGraphics / AccGraphics ───────────────────────────

    public static byte[] BuildGraphicsBuffer(int packetId, int completedLaps, float trackPos, bool inPit, bool isReplay, bool isPause,
        int sessionIndex, float fuel, ref float[] splines)
    {
        // The ternary gives replay → 1, else pause → 3, else 2. SessionTimeLeft drops 4 per lap,
        // and used fuel is 90 − fuel, so fuel 30 gives 60 used and 12.5 estimated laps. Only the
        // first CarCount slots of the 60-entry arrays are filled; the rest keep default values.
        var graphics = new AccGraphics
        {
            PacketId = packetId,
            Status = isReplay ? 1 : (isPause ? 3 : 2), // 2=LIVE, 3=PAUSE
            Session = sessionIndex,
            SessionIndex = sessionIndex,
            CurrentTimeString = "00:00:00",
            LastTimeString = "00:00:00",
            BestTimeString = "00:00:00",
            SplitString = "",
            CompletedLaps = completedLaps,
            Position = 4,
            CurrentTime = 0,
            LastTime = 105000,
            BestTime = 102500,
            SessionTimeLeft = 3600f - completedLaps * 4f,
            IsInPit = inPit ? 1 : 0,
            IsInPitLane = inPit ? 1 : 0,
            NumberOfLaps = Laps,
            TyreCompound = "Dry",
            NormalizedCarPosition = trackPos,
            ActiveCars = CarCount,
            CarCoordinates = new AccCoordinates[60],
            CarIDs = new int[60],
            PlayerCarID = PlayerCarIndex,
            Flag = 0,
            FuelXLap = 2.4f,
            UsedFuel = 90f - fuel,
            FuelEstimatedLaps = fuel / 2.4f,
            TrackStatus = "Green",
            Clock = completedLaps * 4f,
            CurrentTyreSet = 1,
            RainTyres = 0,
            WindSpeed = 2f,
            WindDirection = 180f,
            GapAhead = 2500,
            GapBehind = 1800,
            TC = 4,
            ABS = 3,
            EngineMap = 1,
        };

        for (int i = 0; i < CarCount; i++)
        {
            // Maps each spline onto a circle of radius 1000 in X/Z; spline 0.25 gives angle π/2,
            // so X ≈ 0 and Z = 1000.
            double angle = splines[i] * Math.PI * 2;
            graphics.CarCoordinates[i] = new AccCoordinates
            {
                X = (float)(1000 * Math.Cos(angle)),
                Y = 0,
                Z = (float)(1000 * Math.Sin(angle)),
            };
            graphics.CarIDs[i] = i;
        }

        // The array is pinned so the garbage collector cannot move it while StructureToPtr writes
        // through the raw address. The handle is freed in finally even if marshalling throws.
        var bytes = new byte[Marshal.SizeOf<AccGraphics>()];
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(graphics, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }
        return bytes;
    }

    // ── SPageFileStatic (512 bytes) ────────────────────────────────────────────

    public static byte[] BuildStaticBuffer(string track, string config, int sessionIndex)
    {
        // WriteAscii writes no terminator, so strings shorter than their slot end at the zeroed
        // bytes after them.
        var buf = new byte[512];
        WriteAscii(buf, 0, "1.0", 15);
        WriteAscii(buf, 15, "1.9.1", 15);
        W(buf, 60, 3);
        WriteAscii(buf, 101, track, 33);   // track (offset 101)
        WriteAscii(buf, 340, config, 33);  // trackConfiguration (offset 340)
        return buf;
    }

    // ── UDP broadcast packets ─────────────────────────────

    private static readonly int[] CarModels = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9];
    private static readonly int[] RaceNumbers = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10];
    private static readonly string[] Teams = ["Apex Racing", "Velocity Esports", "Midfield Motorsport", "Pole Position Team", "Apex GT", "Racing Dynamics", "Team Vortex", "Blue Flag Racing", "Sprint Line", "Corner Speed"];

    /// <summary>RegistrationResult: message → struct có LoadData=1, ReadOnly=0, ErrorMessage=""</summary>
    public static List<BroadcastPacketDump> BuildRegistration()
    {
        return
        [
            BuildPacket(1, w =>
            {
                w.Write(1); // ConnectionId
                w.Write((byte)1); // LoadData = 1
                w.Write((byte)0); // ReadOnly = 0
                WriteStr(w, ""); // ErrorMessage
            })
        ];
    }

    /// <summary>EntryList: message → struct có Count=10 + 10 CarIds</summary>
    public static BroadcastPacketDump BuildEntryList()
    {
        // Packet types used in this class: 1 registration, 2 realtime update, 3 car update, 4
        // entry list, 5 track data, 6 entry-list car.
        return BuildPacket(4, w =>
        {
            w.Write(1); // ConnectionId
            w.Write((ushort)CarCount); // Count = 10
            for (int i = 0; i < CarCount; i++)
                w.Write((ushort)i); // CarIds
        });
    }

    /// <summary>EntryListCar cho từng carIndex</summary>
    public static BroadcastPacketDump BuildEntryListCar(int carIndex)
    {
        return BuildPacket(6, w =>
        {
            w.Write((ushort)carIndex); // CarId
            w.Write((byte)CarModels[carIndex]); // CarModel
            WriteStr(w, Teams[carIndex]); // TeamName
            w.Write(RaceNumbers[carIndex]); // RaceNumber
            w.Write((byte)0); // CupCategory
            w.Write((byte)0); // CurrentDriverIndex
            w.Write((ushort)826); // Nationality
            w.Write((byte)1); // Drivers.Count = 1
            // BroadcastDriverInfo
            WriteStr(w, "Driver"); // FirstName
            WriteStr(w, carIndex == PlayerCarIndex ? "Player" : $"Racer{carIndex}"); // LastName
            WriteStr(w, "DRV"); // ShortName
            w.Write((byte)0); // Category
            w.Write((ushort)826); // Nationality
        });
    }

    /// <summary>TrackData</summary>
    public static BroadcastPacketDump BuildTrackData()
    {
        return BuildPacket(5, w =>
        {
            w.Write(1); // ConnectionId
            WriteStr(w, "barcelona"); // TrackName
            w.Write(7); // TrackId
            w.Write((int)TrackLengthM); // TrackLength (metres, i32)
        });
    }

    /// <summary>RealtimeUpdate với focusedCar</summary>
    public static BroadcastPacketDump BuildRealtimeUpdate(int sessionIndex, int eventIndex, int focusedCar, bool isReplay)
    {
        return BuildPacket(2, w =>
        {
            // Generate passes the frame index as eventIndex, so SessionTime is f × 0.1 and the
            // ushort cast never overflows for indices up to 1259.
            w.Write((ushort)eventIndex); // EventId
            w.Write((ushort)sessionIndex); // SessionId
            w.Write((byte)2); // SessionType = Race
            w.Write((byte)2); // SessionPhase = Race
            w.Write(eventIndex * 0.1f); // SessionTime
            w.Write(3600f); // SessionEndTime
            w.Write(focusedCar); // FocusedCarIndex
            WriteStr(w, "0"); // ActiveCameraSet
            WriteStr(w, "TV Cockpit"); // ActiveCamera
            WriteStr(w, "1"); // CurrentHudPage
            w.Write((byte)(isReplay ? 1 : 0)); // IsReplayPlaying
        });
    }

    /// <summary>RealtimeCarUpdate cho từng carId</summary>
    public static BroadcastPacketDump BuildCarUpdate(int carIndex, float speedKmh, int position, float spline, int laps, float gap)
    {
        return BuildPacket(3, w =>
        {
            w.Write((ushort)carIndex); // CarId
            w.Write((ushort)0); // DriverId
            w.Write((byte)1); // DriverCount
            w.Write((byte)6); // Gear
            w.Write(500f); // WorldPosX
            w.Write(200f); // WorldPosY
            w.Write(0.5f); // Yaw
            w.Write((byte)0); // CarLocation
            w.Write((ushort)speedKmh); // Kmh
            w.Write((ushort)position); // Position
            w.Write((ushort)position); // CupPosition
            // Truncated: spline 0.2437 gives 243.
            w.Write((ushort)(spline * 1000f)); // TrackPosition
            w.Write(spline); // SplinePosition
            w.Write((ushort)laps); // Laps
            // Gap in seconds becomes whole milliseconds, truncated; the pit car's 0.2 gives 200.
            w.Write((int)(gap * 1000)); // Delta
            // Best (BroadcastLapInfo)
            WriteLapInfo(w, 103200, carIndex, 0);
            // LastLap (BroadcastLapInfo)
            WriteLapInfo(w, 104000, carIndex, 0);
            // Current (BroadcastLapInfo)
            WriteLapInfo(w, 0, carIndex, 0);
        });
    }

    /// <summary>
    /// Writes a fixed 25-byte lap record. The Splits.Count byte must match the three split values
    /// that follow it.
    /// </summary>
    private static void WriteLapInfo(BinaryWriter w, int ms, int carIndex, int driverIndex)
    {
        w.Write(ms); // LaptimeMS
        w.Write((ushort)carIndex); // CarId
        w.Write((ushort)driverIndex); // DriverId
        w.Write((byte)3); // Splits.Count
        w.Write(35000); // Split 0
        w.Write(69000); // Split 1
        w.Write(104000); // Split 2
        w.Write((byte)0); // IsInvalid = False
        w.Write((byte)1); // IsValidForBest = True
        w.Write((byte)0); // OptionalIndicators
        w.Write((byte)0); // Type
    }

    /// <summary>
    /// Every packet is its type byte followed by the body the callback writes. The result carries
    /// TMs 0 and an uppercase hex payload.
    /// </summary>
    private static BroadcastPacketDump BuildPacket(byte type, Action<BinaryWriter> write)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);

        w.Write(type);
        write(w);

        return new BroadcastPacketDump(
            TMs: 0,
            Payload: Convert.ToHexString(ms.ToArray()));
    }

    private static void WriteStr(BinaryWriter w, string s)
    {
        // The prefix is the UTF-8 byte count, not the character count; "TV Cockpit" writes 10 and
        // then 10 bytes. Convert.ToUInt16 throws above 65,535 bytes.
        var bytes = System.Text.Encoding.UTF8.GetBytes(s);
        w.Write(Convert.ToUInt16(bytes.Length));
        w.Write(bytes);
    }

    /// <summary>
    /// Overload choice sets the written type: an int literal such as W(buf, 16, 4) writes an Int32,
    /// and a float literal writes a Single. Both copy 4 bytes in host byte order and throw if
    /// offset + 4 exceeds the array.
    /// </summary>
    public static void W(byte[] b, int offset, int value) => BitConverter.GetBytes(value).CopyTo(b, offset);
    public static void W(byte[] b, int offset, float value) => BitConverter.GetBytes(value).CopyTo(b, offset);

    public static void WriteAscii(byte[] b, int offset, string s, int maxLen)
    {
        // ASCII encoding turns non-ASCII characters into '?', and anything past maxLen bytes is
        // dropped.
        var bytes = System.Text.Encoding.ASCII.GetBytes(s);
        var length = Math.Min(bytes.Length, maxLen);
        Array.Copy(bytes, 0, b, offset, length);
    }
}
