using Talredex.Telemetry.SharedMemory;
using Talredex.Telemetry.SharedMemory.Structs;
using static Talredex.Telemetry.SharedMemory.LmuFieldReader;

namespace Talredex.Telemetry.RFactor2;

/// <summary>
/// rFactor 2 through the rF2SharedMemoryMapPlugin's telemetry and scoring buffers (plugin 3.7.15.1
/// layout). Its scoring and telemetry slots have LMU's layouts, so LMU's parsers read them.
/// </summary>
public sealed class RFactor2SharedMemoryReader : MappedPagesReader
{
    /// <summary>Bytes of the $rFactor2SMMP_Telemetry$ buffer.</summary>
    public const int TelemetrySize = 241680;
    /// <summary>Bytes of the $rFactor2SMMP_Scoring$ buffer.</summary>
    public const int ScoringSize = 75312;
    /// <summary>Scoring info, after the version block and mBytesUpdatedHint.</summary>
    public const int InfoBase = 12;
    public const int VehicleBase = 560;
    const int VehStride = 584, TelemVehicles = 16, TelemStride = 1888, MaxVehicles = 128;

    public RFactor2SharedMemoryReader() : base("$rFactor2SMMP_Telemetry$", "$rFactor2SMMP_Scoring$") { }

    /// <summary>The cars of a fresh scoring read, as ParseOpponents gives them; no entries when not connected.</summary>
    public Dictionary<string, object> ReadOpponentsRaw() => ParseOpponents(ReadBuffer(1, ScoringSize) ?? []);

    /// <summary>"entries": one dictionary per car with index (mID), name, laps, place, isPlayer, inPits and posX/posY/posZ.</summary>
    public static Dictionary<string, object> ParseOpponents(byte[] scoring)
    {
        var entries = new List<Dictionary<string, object>>();
        int n = Math.Clamp(ReadI32(scoring, InfoBase + LmuScoringParser.InfoNumVehicles), 0, MaxVehicles);
        for (int i = 0; i < n && VehicleBase + (i + 1) * VehStride <= scoring.Length; i++)
        {
            int v = VehicleBase + i * VehStride;
            entries.Add(new Dictionary<string, object>
            {
                ["index"] = ReadI32(scoring, v + LmuScoringParser.VsId),
                ["name"] = ReadStr(scoring, v + LmuScoringParser.VsDriverName, 32),
                ["laps"] = (int)BitConverter.ToInt16(scoring, v + LmuScoringParser.VsTotalLaps),
                ["place"] = (int)scoring[v + LmuScoringParser.VsPlace],
                ["isPlayer"] = scoring[v + LmuScoringParser.VsIsPlayer] == 1,
                ["inPits"] = scoring[v + LmuScoringParser.VsInPits] != 0,
                ["posX"] = (float)ReadF64(scoring, v + LmuScoringParser.VsPos),
                ["posY"] = (float)ReadF64(scoring, v + LmuScoringParser.VsPos + 8),
                ["posZ"] = (float)ReadF64(scoring, v + LmuScoringParser.VsPos + 16),
            });
        }
        return new Dictionary<string, object> { ["entries"] = entries };
    }

    /// <summary>The player's telemetry slot: the one whose mID is the scoring player's.</summary>
    public override bool TryReadPhysics(out SPageFilePhysicsEvo physics)
    {
        physics = default;
        if (ReadBuffer(1, ScoringSize) is not { } scoring || ReadBuffer(0, TelemetrySize) is not { } telemetry
            || ReadScoring(scoring)?.Player is not { } me)
            return false;
        int n = Math.Clamp(ReadI32(telemetry, 12), 0, MaxVehicles);
        for (int i = 0; i < n; i++)
        {
            int t = TelemVehicles + i * TelemStride;
            if (ReadI32(telemetry, t) != me.Id) continue;
            physics = LmuSharedMemoryReader.ParsePhysics(telemetry, t);
            return true;
        }
        return false;
    }

    /// <summary>A live graphics page with the player's scoring laid over it.</summary>
    public override bool TryReadGraphics(out SPageFileGraphicEvo graphics)
    {
        graphics = new SPageFileGraphicEvo { Status = AcEvoStatus.AcLive };
        if (ReadScoring() is not { } s) return false;
        graphics = LmuScoringParser.ApplyToGraphics(graphics, s);
        return true;
    }

    public override bool TryReadStatic(out SPageFileStaticEvo staticData)
    {
        var page = ReadBuffer(1, ScoringSize);
        staticData = page is null ? default : LmuSharedMemoryReader.ParseStatic(page, InfoBase);
        if (page is not null && ReadScoring(page) is { } s)
            staticData = LmuScoringParser.ApplyToStatic(staticData, s);
        return page is not null;
    }

    LmuScoring? ReadScoring(byte[]? page = null) =>
        (page ?? ReadBuffer(1, ScoringSize)) is { } p ? ParseScoring(p) : null;

    /// <summary>The scoring buffer through LMU's parser; rF2 has no mSessionTimeRemaining, so the time left is mEndET minus mCurrentET.</summary>
    public static LmuScoring? ParseScoring(byte[] scoring) =>
        LmuScoringParser.Parse(scoring, scoring.Length, InfoBase, VehicleBase, 0, -1) is { } s
            ? s with { Info = s.Info with { SessionTimeRemaining = (float)Math.Max(0, s.Info.EndET - s.Info.CurrentET) } }
            : null;

    /// <summary>A copy taken while the plugin was not writing (mVersionUpdateBegin equal to
    /// mVersionUpdateEnd), trying three times; null when not connected or never consistent.</summary>
    byte[]? ReadBuffer(int index, int size)
    {
        for (int i = 0; i < 3; i++)
        {
            if (ReadPage(index, size) is not { } page) return null;
            if (ReadI32(page, 0) == ReadI32(page, 4)) return page;
        }
        return null;
    }
}
