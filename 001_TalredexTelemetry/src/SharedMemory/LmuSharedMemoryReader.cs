using Talredex.Telemetry.Mapping;
using Talredex.Telemetry.SharedMemory.Structs;
using static Talredex.Telemetry.SharedMemory.LmuFieldReader;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// Le Mans Ultimate (<c>LMU_Data</c>, API 1.3 layout): the player's telemetry slot in the Evo
/// physics shape and as the scalar values below, the scoring block through
/// <see cref="LmuScoringParser"/>, and the weather. Each read copies the whole block and refreshes
/// the values; <see cref="Load"/> sets them from a copied block.
/// </summary>
public sealed class LmuSharedMemoryReader : MappedPagesReader
{
    /// <summary>Bytes of the LMU_Data block.</summary>
    public const int BlockSize = 324820;
    public const int InfoBase = 1632;
    public const int VehicleBase = 2192;
    /// <summary>telemetry.playerVehicleIdx (u8); playerHasVehicle follows it.</summary>
    public const int PlayerVehicleIdx = 128465;
    public const int TelemBase = 128468;
    public const int TelemStride = 1888;
    const int Wheels = 848, WheelStride = 260;
    const float KpaPerPsi = 6.894757f, Kelvin = 273.15f;
    byte[] _block = new byte[BlockSize];
    bool _read;

    public LmuSharedMemoryReader(ReaderOptions options) : base("LMU_Data") { }

    /// <summary>Takes <paramref name="block"/> as the last read block.</summary>
    public void Load(byte[] block)
    {
        _block = block;
        _read = true;
    }

    /// <summary>"Dry", "Mixed" or "Rain" from the scoring info's rain and cloud; "" before a read.</summary>
    public string Weather => _read
        ? SnapshotMapper.WeatherString(ReadF64(_block, InfoBase + 220), ReadF64(_block, InfoBase + 212))
        : "";

    /// <summary>Virtual energy as a fraction of full; -1 without a player car.</summary>
    public float VirtualEnergy => Telem is var t and >= 0 ? ReadF32(_block, t + 776) : -1f;
    /// <summary>Litres in the tank; -1 without a player car.</summary>
    public float FuelLiters => Telem >= 0 ? F64(524) : -1f;
    public float FuelCapacity => F64(608);
    public float ElapsedTime => F64(12);
    public float LastImpactET => F64(552);
    public float LastImpactMagnitude => F64(560);
    public float WaterTempC => F64(364);
    public float OilTempC => F64(372);
    public bool Overheating => U8(541) == 1;
    public bool PartDetached => U8(542) == 1;
    /// <summary>Dent severity of the eight body parts: 0 none, 1 some, 2 more.</summary>
    public byte[] DentLevels => [.. Enumerable.Range(0, 8).Select(i => U8(544 + i))];
    /// <summary>Surface under each wheel (FL, FR, RL, RR): 0 dry, 1 wet, 2 grass, 3 dirt, 4 gravel, 5 rumble, 6 special.</summary>
    public byte[] WheelSurface => [.. WheelsOf(w => U8(w + 176))];
    public bool[] WheelFlat => [.. WheelsOf(w => U8(w + 177) == 1)];
    public bool[] WheelDetached => [.. WheelsOf(w => U8(w + 178) == 1)];
    public float[] BrakeTempsC => [.. WheelsOf(w => F64(w + 24))];
    public string? FrontTireCompoundName => Telem is var t and >= 0 ? ReadStr(_block, t + 620, 18) : null;
    public string? RearTireCompoundName => Telem is var t and >= 0 ? ReadStr(_block, t + 638, 18) : null;

    /// <summary>The scoring block of a fresh read; null when not connected.</summary>
    public LmuScoring? ReadScoring() => Refresh() ? ParseScoring(_block) : null;

    /// <summary>The scoring info and vehicles of <paramref name="block"/>, with the player's telemetry slot.</summary>
    public static LmuScoring? ParseScoring(byte[] block) =>
        LmuScoringParser.Parse(block, block.Length, InfoBase, VehicleBase, PlayerTelem(block), -1);

    /// <summary>The player's telemetry slot; empty while the player has no car (spectating), so the
    /// scoring is still read.</summary>
    public override bool TryReadPhysics(out SPageFilePhysicsEvo physics)
    {
        physics = default;
        if (!Refresh()) return false;
        if (Telem is var t and >= 0) physics = ParsePhysics(_block, t);
        return true;
    }

    /// <summary>A live graphics page; LiveGameSource lays the scoring over it.</summary>
    public override bool TryReadGraphics(out SPageFileGraphicEvo graphics)
    {
        graphics = new SPageFileGraphicEvo { Status = AcEvoStatus.AcLive };
        return IsConnected;
    }

    public override bool TryReadStatic(out SPageFileStaticEvo staticData)
    {
        bool ok = Refresh();
        staticData = ok ? ParseStatic(_block, InfoBase) : default;
        return ok;
    }

    /// <summary>Track name and session type from a scoring info at <paramref name="info"/>.</summary>
    public static SPageFileStaticEvo ParseStatic(byte[] block, int info) => new()
    {
        Track = AccBufferParser.Utf8(ReadStr(block, info, 64)),
        Session = LmuScoringParser.MapS397Session(ReadI32(block, info + LmuScoringParser.InfoSession)),
    };

    /// <summary>
    /// A TelemInfoV01 slot at <paramref name="t"/> in the Evo physics shape: gear shifted to 0 = R,
    /// 1 = N; acceleration left in m/s² (the hub divides it by g); tyre pressure in psi and
    /// centre tyre temperature in °C.
    /// </summary>
    public static SPageFilePhysicsEvo ParsePhysics(byte[] b, int t)
    {
        float[] V(int off) => [(float)ReadF64(b, t + off), (float)ReadF64(b, t + off + 8), (float)ReadF64(b, t + off + 16)];
        float[] W(int off, float scale, float shift) =>
            [.. Enumerable.Range(0, 4).Select(w => (float)ReadF64(b, t + Wheels + WheelStride * w + off) * scale + shift)];
        var vel = V(184);
        return new SPageFilePhysicsEvo
        {
            Gear = ReadI32(b, t + 352) + 1,
            Rpms = (int)ReadF64(b, t + 356),
            CurrentMaxRpm = (int)ReadF64(b, t + 532),
            Fuel = (float)ReadF64(b, t + 524),
            WaterTemp = (float)ReadF64(b, t + 364),
            SpeedKmh = MathF.Sqrt(vel[0] * vel[0] + vel[1] * vel[1] + vel[2] * vel[2]) * 3.6f,
            LocalVelocity = vel,
            AccG = V(208),
            LocalAngularVel = V(304),
            BrakeTemp = W(24, 1f, 0f),
            WheelsPressure = W(120, 1f / KpaPerPsi, 0f),
            TyreTemp = W(136, 1f, -Kelvin),
        };
    }

    /// <summary>Offset of the player's telemetry slot; -1 when the player has no car.</summary>
    static int PlayerTelem(byte[] block) =>
        block.Length > PlayerVehicleIdx + 1 && block[PlayerVehicleIdx + 1] != 0 && block[PlayerVehicleIdx] < 104
            ? TelemBase + TelemStride * block[PlayerVehicleIdx]
            : -1;

    bool Refresh() => ReadPage(0, _block) && (_read = true);
    int Telem => PlayerTelem(_block);
    float F64(int off) => Telem is var t and >= 0 ? (float)ReadF64(_block, t + off) : 0f;
    byte U8(int off) => Telem is var t and >= 0 ? _block[t + off] : (byte)0;
    static IEnumerable<T> WheelsOf<T>(Func<int, T> read) =>
        Enumerable.Range(0, 4).Select(w => read(Wheels + WheelStride * w));
}
