using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talredex.Telemetry.Acc;

/// <summary>
/// Client of ACC's broadcasting interface. Live, it registers with the game on 127.0.0.1 over UDP
/// and decodes what the game sends; in replay mode it decodes the packets handed to
/// <see cref="IngestPacket"/>. It keeps the car list, the last realtime update and the track.
/// Every packet is a message type byte and its body; strings are a u16 byte count and UTF-8.
/// Bytes after a known body are ignored.
/// </summary>
public sealed class AccBroadcastService : IDisposable
{
    /// <summary>ACC's default broadcasting port (udpListenerPort in its broadcasting.json).</summary>
    public const int DefaultPort = 9000;
    private const byte ProtocolVersion = 4;
    private const int RealtimeUpdateIntervalMs = 100;
    private static readonly TimeSpan EntryListRequestInterval = TimeSpan.FromSeconds(1);

    private const byte RegistrationResultMessage = 1, RealtimeUpdateMessage = 2, RealtimeCarUpdateMessage = 3,
        EntryListMessage = 4, TrackDataMessage = 5, EntryListCarMessage = 6;
    private const byte RegisterRequest = 1, UnregisterRequest = 9, EntryListRequest = 10, TrackDataRequest = 11;

    private readonly object _lock = new();
    private readonly Dictionary<int, CarEntry> _cars = new();
    private readonly List<(DateTime ReceivedAt, byte[] Packet)> _packets = new();
    private readonly OrderedDictionary<(byte Type, int CarIndex), byte[]> _setupPackets = new();
    private readonly UdpClient? _udp;
    private readonly IPEndPoint? _game;
    private readonly CancellationTokenSource _cts = new();
    private int _connectionId = -1;
    private long _messageCount;
    private bool _logPackets;
    private DateTime _lastEntryListRequest;

    /// <summary>
    /// In live mode, binds a local UDP port, sends the registration to the game's broadcasting
    /// port on 127.0.0.1 and starts receiving. In replay mode nothing is opened.
    /// </summary>
    public AccBroadcastService(bool replayMode, string? displayName = null, string? password = null, int port = DefaultPort)
    {
        IsReplay = replayMode;
        if (replayMode) return;
        _game = new IPEndPoint(IPAddress.Loopback, port);
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        BoundPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _ = Task.Run(ReceiveLoopAsync);
        Send(w =>
        {
            w.Write(RegisterRequest);
            w.Write(ProtocolVersion);
            WriteString(w, displayName ?? "");
            WriteString(w, password ?? "");
            w.Write(RealtimeUpdateIntervalMs);
            WriteString(w, ""); // command password
        });
    }

    public bool IsReplay { get; }
    /// <summary>True once the game (or the replay) has accepted the registration.</summary>
    public bool IsConnected { get; private set; }
    /// <summary>The local UDP port the client listens on; 0 in replay mode.</summary>
    public int BoundPort { get; }
    public long MessageCount => Interlocked.Read(ref _messageCount);
    public string LastError { get; private set; } = "";
    public RegistrationResult? RegisterResult { get; private set; }
    /// <summary>UTC time of the last packet, live or replayed; MinValue before the first.</summary>
    public DateTime LastPacketTime { get; private set; } = DateTime.MinValue;
    public RealtimeUpdateInfo LastRealtimeUpdate { get; private set; } = new();
    public string TrackName { get; private set; } = "";
    public float TrackLengthM { get; private set; }

    /// <summary>
    /// While on, every packet is kept for <see cref="DrainPackets"/>, after the last registration, entry list,
    /// entry-list cars and track data already received; switching off drops the kept ones.
    /// </summary>
    public bool LogPackets
    {
        get { lock (_lock) return _logPackets; }
        set
        {
            lock (_lock)
            {
                if (value && !_logPackets) _packets.AddRange(_setupPackets.Values.Select(p => (DateTime.UtcNow, p)));
                _logPackets = value;
                if (!value) _packets.Clear();
            }
        }
    }

    /// <summary>The packets kept since the last call, oldest first.</summary>
    public IReadOnlyList<(DateTime ReceivedAt, byte[] Packet)> DrainPackets()
    {
        lock (_lock)
        {
            var drained = _packets.ToArray();
            _packets.Clear();
            return drained;
        }
    }

    /// <summary>The known cars, by car index.</summary>
    public CarEntry[] GetAllCars()
    {
        lock (_lock) return _cars.Values.OrderBy(c => c.CarIndex).ToArray();
    }

    /// <summary>Decodes one recorded packet given as hex (type byte first).</summary>
    public void IngestPacket(string hexPayload)
    {
        byte[] data;
        try { data = Convert.FromHexString(hexPayload); }
        catch (FormatException ex) { LastError = ex.Message; return; }
        Ingest(data);
    }

    private void Ingest(byte[] data)
    {
        if (data.Length == 0) return;
        var now = DateTime.UtcNow;
        LastPacketTime = now;
        Interlocked.Increment(ref _messageCount);
        bool wantEntryList = false;
        lock (_lock)
        {
            if (_logPackets) _packets.Add((now, data));
            using var r = new BinaryReader(new MemoryStream(data, 1, data.Length - 1), Encoding.UTF8);
            try
            {
                switch (data[0])
                {
                    case RegistrationResultMessage: ReadRegistration(r); break;
                    case RealtimeUpdateMessage: LastRealtimeUpdate = ReadRealtimeUpdate(r); break;
                    case RealtimeCarUpdateMessage: wantEntryList = ReadCarUpdate(r); break;
                    case EntryListMessage: ReadEntryList(r); break;
                    case TrackDataMessage: ReadTrackData(r); break;
                    case EntryListCarMessage: ReadEntryListCar(r); break;
                }
                if (data[0] is RegistrationResultMessage or EntryListMessage or TrackDataMessage or EntryListCarMessage)
                    _setupPackets[(data[0], data[0] == EntryListCarMessage ? BitConverter.ToUInt16(data, 1) : 0)] = data;
            }
            catch (EndOfStreamException)
            {
                LastError = $"Broadcast message {data[0]} is {data.Length} bytes, too short";
            }
        }
        if (wantEntryList && !IsReplay && _connectionId >= 0 && now - _lastEntryListRequest > EntryListRequestInterval)
        {
            _lastEntryListRequest = now;
            SendRequest(EntryListRequest);
        }
    }

    // ConnectionId i32, success u8, read-only u8, error message.
    private void ReadRegistration(BinaryReader r)
    {
        var result = new RegistrationResult(r.ReadInt32(), r.ReadByte() != 0, r.ReadByte() != 0, ReadString(r));
        RegisterResult = result;
        _connectionId = result.ConnectionId;
        IsConnected = result.Success;
        if (!result.Success) LastError = result.ErrorMessage;
        else if (!IsReplay)
        {
            SendRequest(EntryListRequest);
            SendRequest(TrackDataRequest);
        }
    }

    // EventIndex u16, SessionIndex u16, SessionType u8, Phase u8, SessionTime f32, SessionEndTime f32,
    // FocusedCarIndex i32, camera set, camera, HUD page, IsReplayPlaying u8.
    private static RealtimeUpdateInfo ReadRealtimeUpdate(BinaryReader r) => new()
    {
        EventIndex = r.ReadUInt16(),
        SessionIndex = r.ReadUInt16(),
        SessionType = r.ReadByte(),
        Phase = r.ReadByte(),
        SessionTime = r.ReadSingle(),
        SessionEndTime = r.ReadSingle(),
        FocusedCarIndex = r.ReadInt32(),
        ActiveCameraSet = ReadString(r),
        ActiveCamera = ReadString(r),
        CurrentHudPage = ReadString(r),
        IsReplayPlaying = r.ReadByte() != 0,
    };

    // CarId u16, DriverId u16, DriverCount u8, Gear u8, WorldPosX/Y f32, Yaw f32, CarLocation u8,
    // Kmh u16, Position u16, CupPosition u16, TrackPosition u16, Spline f32, Laps u16, Delta i32 (ms),
    // then the best, last and current laps. True when the car is not in the entry list yet.
    private bool ReadCarUpdate(BinaryReader r)
    {
        int carId = r.ReadUInt16(), driverId = r.ReadUInt16();
        r.ReadByte();
        int gear = r.ReadByte() - 1; // the game sends R as 1; CarEntry counts R as 0
        float x = r.ReadSingle(), y = r.ReadSingle();
        r.ReadSingle();
        byte location = r.ReadByte();
        int kmh = r.ReadUInt16(), position = r.ReadUInt16();
        r.ReadUInt16();
        int trackPosition = r.ReadUInt16();
        float spline = r.ReadSingle();
        int laps = r.ReadUInt16(), delta = r.ReadInt32();
        float best = ReadLap(r), last = ReadLap(r), current = ReadLap(r);

        bool unknown = !_cars.TryGetValue(carId, out var car);
        if (car is null) _cars[carId] = car = new CarEntry { CarIndex = carId };
        car.DriverIndex = driverId;
        car.Gear = gear;
        car.CarPosX = x;
        car.CarPosY = y;
        // Car location: 0 none, 1 track, 2 pit lane, 3 pit entry, 4 pit exit.
        car.PitStatus = location switch { 1 => "track", 2 or 3 or 4 => "pitlane", _ => "" };
        car.SpeedKmh = kmh;
        car.Position = position;
        car.TrackPosition = trackPosition;
        car.SplinePosition = spline;
        car.CompletedLaps = laps;
        car.DeltaMs = delta;
        car.LastLapTime = last;
        car.BestLapTime = best;
        car.CurrentLapTime = current;
        return unknown;
    }

    // LaptimeMs i32, CarId u16, DriverId u16, split count u8, splits i32 each, then four flag bytes.
    // Seconds, or -1 when the lap has no time.
    private static float ReadLap(BinaryReader r)
    {
        int ms = r.ReadInt32();
        r.ReadUInt16();
        r.ReadUInt16();
        for (int i = r.ReadByte(); i > 0; i--) r.ReadInt32();
        r.ReadInt32();
        return ms > 0 && ms != int.MaxValue ? ms / 1000f : -1f;
    }

    // ConnectionId i32, count u16, car ids u16 each. Cars not listed are dropped.
    private void ReadEntryList(BinaryReader r)
    {
        r.ReadInt32();
        var ids = new int[r.ReadUInt16()];
        for (int i = 0; i < ids.Length; i++) ids[i] = r.ReadUInt16();
        var old = new Dictionary<int, CarEntry>(_cars);
        _cars.Clear();
        foreach (int id in ids)
            _cars[id] = old.TryGetValue(id, out var car) ? car : new CarEntry { CarIndex = id };
    }

    // CarId u16, model u8, team, race number i32, cup category u8, current driver u8, nationality
    // u16, driver count u8, then per driver: first name, last name, short name, category u8,
    // nationality u16.
    private void ReadEntryListCar(BinaryReader r)
    {
        int carId = r.ReadUInt16(), model = r.ReadByte();
        string team = ReadString(r);
        int raceNumber = r.ReadInt32();
        r.ReadByte();
        int currentDriver = r.ReadByte();
        r.ReadUInt16();
        var drivers = new (string First, string Last, string Short)[r.ReadByte()];
        for (int i = 0; i < drivers.Length; i++)
        {
            drivers[i] = (ReadString(r), ReadString(r), ReadString(r));
            r.ReadByte();
            r.ReadUInt16();
        }

        if (!_cars.TryGetValue(carId, out var car)) _cars[carId] = car = new CarEntry { CarIndex = carId };
        car.CarModel = model.ToString(CultureInfo.InvariantCulture);
        car.TeamName = team;
        car.RaceNumber = raceNumber;
        car.EntryDriverIndex = currentDriver;
        car.AllDrivers = drivers.Select(d => $"{d.First} {d.Last}".Trim()).ToList();
        if (drivers.Length > 0)
            (car.DriverName, car.DriverSurname, car.ShortName) = drivers[currentDriver < drivers.Length ? currentDriver : 0];
    }

    // ConnectionId i32, track name, track id i32, track length i32 (metres).
    private void ReadTrackData(BinaryReader r)
    {
        r.ReadInt32();
        string name = ReadString(r);
        r.ReadInt32();
        float length = r.ReadInt32();
        TrackName = name;
        TrackLengthM = length;
    }

    private static string ReadString(BinaryReader r)
    {
        int length = r.ReadUInt16();
        byte[] bytes = r.ReadBytes(length);
        if (bytes.Length < length) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(bytes);
    }

    private static void WriteString(BinaryWriter w, string s)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(s);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    private void SendRequest(byte type) => Send(w => { w.Write(type); w.Write(_connectionId); });

    private void Send(Action<BinaryWriter> write)
    {
        if (_udp is null) return;
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true)) write(w);
        try { _udp.Send(ms.ToArray(), (int)ms.Length, _game); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { LastError = ex.Message; }
    }

    private async Task ReceiveLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var received = await _udp!.ReceiveAsync(_cts.Token);
                Ingest(received.Buffer);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                // Windows reports an unreachable game port here; keep listening.
                LastError = ex.Message;
            }
        }
    }

    /// <summary>Unregisters from the game (live mode) and closes the port.</summary>
    public void Dispose()
    {
        if (_cts.IsCancellationRequested) return;
        if (IsConnected && !IsReplay) SendRequest(UnregisterRequest);
        _cts.Cancel();
        _udp?.Dispose();
        IsConnected = false;
    }
}
