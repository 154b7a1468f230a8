using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Talredex.Telemetry.Acc;
using Talredex.Telemetry.Mapping;
using Talredex.Telemetry.RFactor2;
using Talredex.Telemetry.SharedMemory;
using Talredex.Telemetry.Snapshot;
using Structs = Talredex.Telemetry.SharedMemory.Structs;

namespace Talredex.Telemetry.Hub;

/// <summary>
/// Core hub class: owns an <see cref="ITelemetrySource"/> and a polling thread.
/// Produces snapshots from the game's shared memory files or the ACC broadcast feed.
/// Acts as a lightweight fan-out broker: in-process consumers subscribe to
/// receive serialised JSON snapshots.
/// </summary>
public sealed class TelemetryHub : IDisposable
{
	// ---- Polling loop timing (ticks) ----
	/// <summary>Base tick interval in real time (ms) — how often we check for new data <b>while connected</b>.</summary>
	public const int PlayerIntervalMs = 40;  // 25 Hz
	/// <summary>How often we refresh opponent telemetry from the source (ms).</summary>
	public const int OpponentIntervalMs = 100;  // 10 Hz
	/// <summary>
	/// How often the hub looks for a game source while idle (ms). The player frame
	/// still runs at <see cref="PlayerIntervalMs"/>; only the "find a source" part
	/// runs on this slower cadence.
	/// </summary>
	public const int IdleScanIntervalMs = 500;
	/// <summary>Milliseconds after the last broadcast packet before opponents are marked stale.</summary>
	public const long OpponentStaleAfterMs = 1000;
	/// <summary>Standard gravity, used to convert LMU accelerations from m/s² to G.</summary>
	internal const float LmuMetresPerSecondSquaredPerG = 9.80665f;

	private readonly TelemetryHubOptions _options;
	private readonly object _sync = new();
	private readonly OpponentMergeService _merge = new();

	private ITelemetrySource? _source;
	private GameInfo? _game;
	private AccBroadcastService? _broadcast;
	private Task? _loop;
	private long _frameNumber;
	private int _sessionEpoch;
	private volatile GameStatus _status;
	private TelemetrySnapshot? _latest;
	private OpponentSection? _lastOpponents;
	private long _lastOpponentMergeMs;
	private (float X, float Y, float Z)? _lastPlayerPos;
	/// <summary>Cached dictionary from <see cref="OpponentMergeService.BuildAccGraphicsDict"/>
	/// — reused across broadcast frames until the ACC graphics packet id changes.</summary>
	private Dictionary<string, object?>? _lastOppDict;
	private int _lastOppDictPacketId = -1;
	private bool _opponentsMergedOnce;
	private readonly ConcurrentDictionary<Guid, Channel<string>> _subscribers = new();
	private readonly CancellationTokenSource _cts = new();
	private readonly List<R3eDriverEntry> _r3eDrivers = [];
	private readonly LocalFrameCheck _frameCheck = new();
	private readonly List<CarPosition> _carPositions = [];
	private int _readCount;
	private int _lastSessionIndex = -1;
	private int _lastPlayerCarId = -1;
	private int _lastGraphicsPacketId = -1;
	private DateTime _lastActivity = DateTime.MinValue;

	public TelemetryHub(TelemetryHubOptions? options = null)
	{
		_options = options ?? new TelemetryHubOptions();
	}

	// ---- Public properties ----

	/// <summary>
	/// When true, the polling loop scans for a running game while no source is
	/// connected. Embedders can clear it to freeze detection (e.g. during
	/// manual recording).
	/// </summary>
	public bool AutoDetect { get; set; } = true;

	public event Action<TelemetrySnapshot>? SnapshotPublished;
	public event Action? StatusChanged;
	public event Action? SessionChanged;

	/// <summary>
	/// Optional sink that receives raw frames while it is recording. Owned by the
	/// embedder; the hub only supplies the frame. Null ⇒ recording disabled.
	/// </summary>
	public ITelemetryFrameSink? FrameSink { get; set; }

	public TelemetryHubOptions Options => _options;
	public TelemetrySnapshot? Latest { get { lock (_sync) return _latest; } }
	public GameInfo? CurrentGame { get { lock (_sync) return _game; } }
	public bool IsConnected { get { lock (_sync) return _source?.IsConnected ?? false; } }
	public GameStatus Status => _status;
	public int ReadCount => _readCount;
	public DateTime LastActivity => _lastActivity;
	public long FrameNumber => _frameNumber;

	/// <summary>
	/// Session counter — reset on connect and incremented at every detected
	/// session boundary.
	/// </summary>
	public int SessionEpoch => _sessionEpoch;
	public string CurrentGameId { get { lock (_sync) return _game?.Id ?? ""; } }
	public ITelemetrySource? CurrentSource { get { lock (_sync) return _source; } }
	public AccBroadcastService? Broadcast { get { lock (_sync) return _broadcast; } }

	/// <summary>
	/// The local player's car model string from the ACC broadcast; empty when unknown.
	/// </summary>
	public string PlayerCarModel
	{
		get
		{
			lock (_sync)
			{
				// -1 until the first ACC broadcast merge records the player car.
				if (_broadcast is null || _lastPlayerCarId < 0) return "";
				var p = _broadcast.GetAllCars().FirstOrDefault(c => c.CarIndex == _lastPlayerCarId);
				return p?.CarModel ?? "";
			}
		}
	}

	/// <summary>
	/// Last exception message from the polling loop (for embedder diagnostics).
	/// Null when the loop is running cleanly.
	/// </summary>
	public string? LastLoopError { get; private set; }

	// ---- Lifecycle ----

	public void Start()
	{
		if (_loop is not null) return;
		// Only the first call starts a loop; later calls do nothing.
		_loop = Task.Run(LoopAsync);
	}

	/// <summary>
	/// Connect to a game by id. Creates the source and starts polling.
	/// Returns false (and populates <paramref name="message"/>) if the game is not running.
	/// </summary>
	public (bool ok, string message) Connect(string gameId)
	{
		lock (_sync)
		{
			// Any existing connection is dropped and StatusChanged fires before the new game is
			// validated. A failed Connect still leaves the hub disconnected.
			DisconnectLocked();
			var info = GameCatalog.Find(gameId);
			// Replay is refused here; a recorded replay must come in through the overload that
			// takes a source.
			if (info is null || info == GameCatalog.Replay)
				return (false, "Unknown game: " + gameId);

			if (info.Id == "acc")
				_broadcast = NewBroadcast();

			var reader = info.ReaderFactory(_options.ReaderOptions);
			_source = new LiveGameSource(info.Id, reader, _broadcast);
			_game = info;
			return ConnectSourceLocked();
		}
	}

	/// <summary>
	/// Connect to an externally-supplied source (e.g. a recorded replay). Bypasses
	/// the game catalog. <paramref name="broadcast"/> is optional.
	/// </summary>
	public (bool ok, string message) Connect(ITelemetrySource source, GameInfo game, AccBroadcastService? broadcast = null)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(game);

		lock (_sync)
		{
			DisconnectLocked();
			_source = source;
			_game = game;
			_broadcast = broadcast;
			return ConnectSourceLocked();
		}
	}

	private AccBroadcastService NewBroadcast() =>
		new(false, _options.AccBroadcastDisplayName, _options.AccBroadcastPassword);

	// connect-side: reset state and flip to Live on success. All connect paths end here.
	private (bool ok, string message) ConnectSourceLocked()
	{
		// Precondition: every caller sets _source (and _game) before calling this.
		ITelemetrySource source = _source!;
		if (!source.TryConnect())
		{
			string msg = source is ITelemetrySourceError e && !string.IsNullOrEmpty(e.LastError)
				? e.LastError
				: "Cannot connect. Is the game running?";
			// The hub owns the source and broadcast it is given. On a failed connect both are
			// disposed, including ones passed in by the caller.
			source.Dispose();
			_source = null; _game = null; _broadcast?.Dispose(); _broadcast = null;
			return (false, msg);
		}
		// Per-connection counters restart, so FrameNumber and SessionEpoch start again from 0 on
		// each connect.
		_frameNumber = 0;
		_sessionEpoch = 0;
		_lastSessionIndex = -1;
		_lastGraphicsPacketId = -1;
		_lastOpponents = null;
		_lastOpponentMergeMs = 0;
		_opponentsMergedOnce = false;
		_status = GameStatus.Live;
		_lastActivity = DateTime.UtcNow;
		// Raised while _sync is held. Handlers run on the connecting thread, inside the lock.
		StatusChanged?.Invoke();
		return (true, "Connected to " + _game!.DisplayName);
	}

	public void Disconnect()
	{
		lock (_sync)
		{
			DisconnectLocked();
		}
	}

	private void DisconnectLocked()
	{
		if (_source is null) return;
		_source.Dispose();
		_source = null;
		_game = null;
		_broadcast?.Dispose();
		_broadcast = null;
		_lastOpponents = null;
		_status = GameStatus.Disconnected;
		_lastActivity = DateTime.UtcNow;
		StatusChanged?.Invoke();
	}

	// ---- Main polling loop ----

	public bool RawCapture
	{
		get { lock (_sync) return _source is IRawFrameSource raw && raw.CaptureRawBuffers; }
		set { lock (_sync) if (_source is IRawFrameSource raw) raw.CaptureRawBuffers = value; }
	}

	private async Task LoopAsync()
	{
		var ct = _cts.Token;
		long lastIdleScan = 0;
		var sw = Stopwatch.StartNew();
		// The first tick is due one interval after start. Later ticks are spaced from this due
		// time, not from the actual wake-up time.
		long nextTick = sw.ElapsedMilliseconds + PlayerIntervalMs;
		while (!ct.IsCancellationRequested)
		{
			long now = sw.ElapsedMilliseconds;
			try
			{
				ITelemetrySource? source;
				lock (_sync) source = _source;
				if (source is not null)
				{
					if (source.IsConnected)
					{
						var frame = source.TryReadFrame();
						// A frame that is not new produces no snapshot; it only re-checks whether
						// opponents have gone stale.
						if (frame is not null && frame.IsNew)
						{
							HandleFrame(source, frame, now);
						}
						else if (frame is null)
						{
							// Game stopped running: drop back to waiting.
							HandleSourceLost();
						}
						else
						{
							CheckOpponentStaleness();
						}
					}
					else
					{
						HandleSourceLost();
					}
				}
				else if (AutoDetect && now - lastIdleScan >= IdleScanIntervalMs)
				{
					// No source: scan for running games on its own slower cadence.
					// Skipped while someone else (e.g. manual recording) owns
					// source selection.
					lastIdleScan = now;
					AutoDetectOnce();
				}
			}
			catch (Exception ex)
			{
				// The loop records the error and carries on; the exception never ends polling.
				LastLoopError = $"{DateTime.Now:HH:mm:ss.fff} {ex.GetType().Name}: {ex.Message}";
			}

			now = sw.ElapsedMilliseconds;
			long delay = nextTick - now;
			try
			{
				// A zero or negative delay means this tick is overdue, so the next iteration
				// starts at once.
				if (delay > 0)
					await Task.Delay((int)delay, ct);
			}
			catch (OperationCanceledException)
			{
				break;
			}
			// Schedule the next tick relative to when this one was due —
			// NOT to when it actually woke up — so a slow tick gets the
			// remaining budget back instead of stretching the whole loop.
			// Real lag (> 8 ticks behind) is absorbed by a hard resync.
			nextTick += PlayerIntervalMs;
			// Catch-up example: if one tick stalls for 1000 ms, nextTick ends up about 960 ms
			// behind. Without this check the loop would run about 24 ticks back to back with no
			// delay. Once the schedule is more than 8 ticks (320 ms) late, it is reset to one
			// interval from now.
			if (nextTick < sw.ElapsedMilliseconds - PlayerIntervalMs * 8)
				nextTick = sw.ElapsedMilliseconds + PlayerIntervalMs;
		}
	}

	private void HandleFrame(ITelemetrySource source, TelemetrySourceFrame frame, long nowMs)
	{
		GameInfo? game = _game;
		if (game is null) return;

		// Session boundary detection.
		bool sessionBoundary = false;
		// A packet id lower than the last one seen counts as a session boundary. The first frame
		// after connect never does, because the stored id is -1.
		if (frame.Graphics is { } g && g.PacketId != unchecked((int)_lastGraphicsPacketId))
		{
			if (_lastGraphicsPacketId >= 0 && g.PacketId < _lastGraphicsPacketId)
			{
				sessionBoundary = true;
			}
			_lastGraphicsPacketId = g.PacketId;
		}

		// Session index comes from ACC graphics, else from the last broadcast realtime update. -1
		// means unknown; it neither triggers a boundary nor overwrites the stored index.
		int curSessionIndex = frame.AccGraphics?.SessionIndex ?? _broadcast?.LastRealtimeUpdate.SessionIndex ?? -1;
		if (curSessionIndex >= 0 && _lastSessionIndex >= 0 && curSessionIndex != _lastSessionIndex)
		{
			sessionBoundary = true;
		}
		if (curSessionIndex >= 0) _lastSessionIndex = curSessionIndex;

		// This must run before opponents are read below. HandleSessionBoundary clears
		// _lastOpponents, so a boundary frame does not carry the previous session's opponent list.
		if (sessionBoundary) HandleSessionBoundary();

		// Map to snapshot.
		_status = StatusFromFrame(frame);
		var (playerDto, sessionDto) = SnapshotMapper.Map(frame.Physics, frame.Graphics, frame.Static, frame.AccGraphics);

		// ACC-specific driver info.
		if (game.Id is "acc" or "replay" && _broadcast is not null)
		{
			// With no ACC graphics, the broadcast's focused car is used as the player.
			int playerCarId = frame.AccGraphics?.PlayerCarID ?? _broadcast.LastRealtimeUpdate.FocusedCarIndex;
			var player = _broadcast.GetAllCars().FirstOrDefault(c => c.CarIndex == playerCarId);
			if (player is not null)
			{
				if (player.AllDrivers.Count > 0) playerDto = playerDto with { CarDrivers = [.. player.AllDrivers] };
				// Driver index priority: the current driver index, then the entry driver index,
				// each only if in range. Otherwise the name is built from first name and surname,
				// and only when the mapper gave none.
				int idx = player.DriverIndex >= 0 && player.DriverIndex < player.AllDrivers.Count
					? player.DriverIndex
					: player.EntryDriverIndex >= 0 && player.EntryDriverIndex < player.AllDrivers.Count
						? player.EntryDriverIndex
						: -1;
				if (idx >= 0)
					playerDto = playerDto with { DriverIndex = idx, DriverName = player.AllDrivers[idx] };
				else if (playerDto.DriverName.Length == 0)
					playerDto = playerDto with { DriverName = string.Concat(player.DriverName, " ", player.DriverSurname).Trim() };
			}
		}

		// Le Mans Ultimate enrichment from rF2 shared memory.
		if (game.Id == "lemansultimate" && source is LiveGameSource lmuSource)
		{
			// LMU reports acceleration in m/s² — scale to G so the widget contract
			// (G units) holds for every source.
			float[]? accG = playerDto.AccG;
			if (accG is not null && accG.Length > 0)
				playerDto = playerDto with { AccG = accG.Select(x => x / LmuMetresPerSecondSquaredPerG).ToArray() };

			// Weather reported by the source.
			string w = lmuSource.PlayerWeather;
			if (w.Length > 0 && sessionDto.Weather != w)
				sessionDto = sessionDto with { Weather = w };

			var lmuScoring = lmuSource.LastLmuScoring;
			if (lmuScoring is not null && lmuScoring.Info.GamePhase == 6) // FullCourseYellow
				sessionDto = sessionDto with { Caution = "FCY" };

			// Session phase from scoring.
			var rawPhase = lmuSource.LastLmuScoring;
			if (rawPhase is not null)
				sessionDto = sessionDto with { Phase = MapLmuPhase(rawPhase.Info.GamePhase) };

			// Spectating: player vehicle not found in scoring → spectator mode.
			var sp = lmuSource.LastLmuScoring;
			if (sp is not null && sp.Vehicles is { Count: > 0 })
			{
				var playerVeh = sp.Vehicles.FirstOrDefault(v => v.IsPlayer);
				if (playerVeh is null)
					sessionDto = sessionDto with { Spectating = true };
			}

			// Sector from vehicle scoring.
			var scoring = lmuSource.LastLmuScoring;
			var veh = scoring?.Vehicles.FirstOrDefault(v => v.IsPlayer);
			if (veh is not null && veh.Sector is >= 0 and <= 2)
			{
				playerDto = playerDto with
				{
					CurrentSector = veh.Sector == 0 ? 3 : veh.Sector // LMU: 0 = sector 3
				};
			}

			// Yellow flag sectors (1-indexed for widget compatibility).
			var scoringInfo = lmuSource.LastLmuScoring;
			if (scoringInfo is not null && scoringInfo.Info.SectorFlags.Length == 3)
			{
				sessionDto = sessionDto with
				{
					YellowSectors = Enumerable.Range(0, 3)
						.Where(i => scoringInfo.Info.SectorFlags[i] == 1)
						.Select(i => i + 1)
						.ToArray()
				};
			}

			// LMU shared-memory overlay. The PlayerSection fields default to 0 —
			// only override when the reader actually has a value.
			var shared = (ISharedMemoryReader?)lmuSource.Reader;
			if (shared is LmuSharedMemoryReader lmu)
			{
				// A negative VirtualEnergy means the reader has no value. When it does,
				// EnergyCapacity 1.0 makes EnergyLeft a fraction of full.
				if (lmu.VirtualEnergy >= 0f) playerDto = playerDto with { EnergyLeft = lmu.VirtualEnergy, EnergyCapacity = 1.0f };
				if (lmu.FuelLiters >= 0f && playerDto.Fuel <= 0f) playerDto = playerDto with { Fuel = lmu.FuelLiters };
				if (lmu.FuelCapacity > 0 && playerDto.MaxFuel <= 0f) playerDto = playerDto with { MaxFuel = lmu.FuelCapacity };
				playerDto = playerDto with
				{
					CarDamage = lmu.DentLevels.Select(d => d / 2f).ToArray(),
					ImpactAgeSeconds = lmu.LastImpactET > 0f && lmu.ElapsedTime >= lmu.LastImpactET
						? lmu.ElapsedTime - lmu.LastImpactET
						: -1f,
					ImpactMagnitude = lmu.LastImpactMagnitude,
					Overheating = lmu.Overheating,
					PartDetached = lmu.PartDetached || lmu.WheelDetached.Any(w => w),
					FlatTyres = lmu.WheelFlat.ToArray(),
					DetachedWheels = lmu.WheelDetached.ToArray(),
					WheelsOffTrack = lmu.WheelSurface.Count(s => s == 2 || s == 3 || s == 4),
					WaterTemp = playerDto.WaterTemp > 0f ? playerDto.WaterTemp : lmu.WaterTempC,
					OilTempC = playerDto.OilTempC > 0f ? playerDto.OilTempC : lmu.OilTempC,
					BrakeTemp = playerDto.BrakeTemp is { Length: 4 } existing && existing.Any(b => b > 0f)
						? existing : lmu.BrakeTempsC.ToArray()
				};

				// Tyre compound from telemetry (better than session-file compound).
				string? fc = lmu.FrontTireCompoundName, rc = lmu.RearTireCompoundName;
				if (!string.IsNullOrEmpty(fc) || !string.IsNullOrEmpty(rc))
				{
					// Examples: front "Soft", rear "Medium" gives "Soft / Medium"; front missing,
					// rear "Wet" gives "Wet"; matching names give just the front name.
					string compound = !string.IsNullOrEmpty(rc) && rc != fc
						? $"{(string.IsNullOrEmpty(fc) ? rc : $"{fc} / {rc}")}"
						: fc ?? rc ?? "";
					// A case-insensitive substring match, so "Intermediate" and "WET" both set
					// RainTyres to 1.
					bool rain = compound.Contains("wet", StringComparison.OrdinalIgnoreCase) ||
								compound.Contains("rain", StringComparison.OrdinalIgnoreCase) ||
								compound.Contains("inter", StringComparison.OrdinalIgnoreCase);
					playerDto = playerDto with { Tyres = playerDto.Tyres with { Compound = compound, RainTyres = rain ? 1 : 0 } };
				}
			}

			var scoringInfo2 = lmuSource.LastLmuScoring?.Info;
			if (scoringInfo2 is not null)
			{
				// Session time remaining: prefer mSessionTimeRemaining over the
				// mEndET-derived value.
				float timeLeft = scoringInfo2.SessionTimeRemaining > 0f
					? scoringInfo2.SessionTimeRemaining
					: (scoringInfo2.EndET > 0 && scoringInfo2.EndET > scoringInfo2.CurrentET
						? (float)(scoringInfo2.EndET - scoringInfo2.CurrentET)
						: 0f);
				if (timeLeft > 0f && playerDto.SessionTimeLeft <= 0f) playerDto = playerDto with { SessionTimeLeft = timeLeft };
				if (timeLeft > 0f && sessionDto.SessionTimeLeft <= 0f) sessionDto = sessionDto with { SessionTimeLeft = timeLeft };
				// Lap limits of 10000 or more are treated as unset.
				if (scoringInfo2.MaxLaps > 0 && scoringInfo2.MaxLaps < 10000 && sessionDto.TotalLaps <= 0) sessionDto = sessionDto with { TotalLaps = scoringInfo2.MaxLaps };
				// Track and ambient temperatures from LmuScoring.Info.
				if (playerDto.AirTemp == 0f && scoringInfo2.AmbientTempC != 0.0) playerDto = playerDto with { AirTemp = (float)scoringInfo2.AmbientTempC };
				if (playerDto.RoadTemp == 0f && scoringInfo2.TrackTempC != 0.0) playerDto = playerDto with { RoadTemp = (float)scoringInfo2.TrackTempC };
			}

			// Flag state from player scoring (Blue, Yellow, Checkered, Penalty).
			var playerScoring = lmuSource.LastLmuScoring?.Player;
			if (playerScoring is not null)
			{
				// Precedence: Checkered, then Yellow, then Blue, then Penalty. An empty result
				// leaves the mapped flag unchanged.
				string flag = playerScoring.FinishStatus == 1 ? "Checkered"
					: playerScoring.UnderYellow ? "Yellow"
					: playerScoring.Flag == 6 ? "Blue"
					: playerScoring.NumPenalties > 0 ? "Penalty"
					: "";
				if (flag.Length > 0) playerDto = playerDto with { Flag = flag };
				if (playerScoring.DriverName.Length > 0 && playerDto.DriverName.Length == 0)
					playerDto = playerDto with { DriverName = playerScoring.DriverName };
			}
		}

		// RaceRoom enrichment: fuel capacity, virtual energy, track limits, pit work, session phase, lights and yellows.
		if (source is LiveGameSource rrSource &&
			rrSource.Reader is RaceroomSharedMemoryReader rr)
		{
			// Max fuel from the reader when the mapped value is missing.
			if (rr.FuelCapacity > 0f && playerDto.MaxFuel <= 0f)
				playerDto = playerDto with { MaxFuel = rr.FuelCapacity };
			// Virtual energy, when the car has it.
			if (rr.EnergyCapacity > 0f)
				playerDto = playerDto with { EnergyLeft = rr.EnergyLeft, EnergyCapacity = rr.EnergyCapacity };
			playerDto = playerDto with
			{
				WheelsOffTrack = RaceroomSharedMemoryReader.CountWheelsOffTrack(rr.TireOnMtrl),
				LocalVelocity = rr.LocalVelocityForward,
				YawRate = rr.YawRate,
				IncidentPoints = rr.IncidentPoints,
				PitWorkNow = RaceroomSharedMemoryReader.MapPitAction(rr.PitAction),
				PitWorkPlanned = rr.PlannedPitWork(),
				PitStopTotalSeconds = rr.PitTotalDuration > 0f ? rr.PitTotalDuration : -1f,
				PitStopElapsedSeconds = rr.PitTotalDuration > 0f && rr.PitElapsedTime >= 0f
					? rr.PitElapsedTime
					: -1f
			};
			sessionDto = sessionDto with
			{
				Phase = RaceroomSharedMemoryReader.MapPhase(rr.SessionPhase),
				StartLights = rr.StartLights,
				YellowSectors = rr.YellowSectors,
				YellowDistanceM = rr.ClosestYellowM
			};
			if (rr.PlayerName.Length > 0 && playerDto.DriverName.Length == 0)
				playerDto = playerDto with { DriverName = rr.PlayerName };
		}

		// Per-source frame policy.
		playerDto = _frameCheck.Apply(game.Id, playerDto);

		// Opponent merge, throttled to OpponentIntervalMs. _opponentsMergedOnce
		// guards the first pass so the very first frame always populates.
		bool shouldMergeOpponents = !_opponentsMergedOnce
			|| (nowMs - _lastOpponentMergeMs) >= OpponentIntervalMs;
		// This is the cached list unless a merge runs this frame. Between throttled merges,
		// snapshots repeat the last merged opponents.
		OpponentSection? opponents = _lastOpponents;
		if (game.HasOpponents && shouldMergeOpponents)
		{
			opponents = MergeOpponents(game, source, frame);
			if (opponents is not null)
			{
				_lastOpponents = opponents;
				_lastOpponentMergeMs = nowMs;
				_opponentsMergedOnce = true;
			}
		}

		// Check ACC broadcast staleness.
		if (opponents is not null && _broadcast is not null)
		{
			// Measured against the wall-clock time of the last broadcast packet. Local sources
			// have no broadcast and are never marked stale here.
			if (DateTime.UtcNow - _broadcast.LastPacketTime > TimeSpan.FromMilliseconds(OpponentStaleAfterMs))
			{
				// Skips the copy when the section is already stale.
				if (!opponents.IsStale)
					opponents = opponents with { IsStale = true };
			}
		}

		// Player world position, from the opponent entries (or the cached ACC position).
		if (opponents is not null)
		{
			// The player's race position is passed so the R3E lookup can fall back to the entry at
			// that place.
			var playerPos = FindPlayerPosition(game.Id, opponents, playerDto.Position);
			if (playerPos is { } pos)
				playerDto = playerDto with { PosX = pos.X, PosY = pos.Y, PosZ = pos.Z };
		}

		// Assemble.
		var snap = new TelemetrySnapshot(
			GameId: game.Id,
			Timestamp: DateTime.UtcNow,
			Status: _status,
			IsStale: opponents?.IsStale ?? false,
			Player: playerDto,
			Session: sessionDto,
			Opponents: opponents,
			FrameNumber: ++_frameNumber
		);

		// Store under lock for synchronous consumers (same pattern as Latest).
		lock (_sync)
		{
			_latest = snap;
			_readCount++;
			_lastActivity = DateTime.UtcNow;
		}

		// Recording: offer the raw buffers + packets to the sink when one is attached and
		// recording. A source must still implement IRawFrameSource to expose buffers.
		var sink = FrameSink;
		if (sink is { IsRecording: true } && source is IRawFrameSource raw)
		{
			// The sink gets stopwatch milliseconds from the loop, not wall-clock time.
			sink.AddFrame(nowMs,
				raw.LastRawPhysics, raw.LastRawGraphics, raw.LastRawStatic,
				frame.BroadcastPackets);
		}

		Publish(snap);
	}

	private void HandleSourceLost()
	{
		lock (_sync)
		{
			// The source may already be gone after a Disconnect.
			if (_source is null)
				return;
			_status = GameStatus.Disconnected;
			_source.Dispose();
			_source = null;
			_game = null;
			_broadcast?.Dispose();
			_broadcast = null;
			_lastOpponents = null;
			_lastActivity = DateTime.UtcNow;
		}
		// Raised after _sync is released, unlike DisconnectLocked, which raises while holding it.
		StatusChanged?.Invoke();
	}

	private void CheckOpponentStaleness()
	{
		// Latest takes the lock; the rest of this check reads fields without it.
		TelemetrySnapshot? latest = Latest;
		OpponentSection? op = latest?.Opponents;
		if (op is null)
			return;
		if (_broadcast is null)
			return; // local source — no remote packet age to check
		if (op.IsStale)
			return; // already stale; nothing to emit
		if (DateTime.UtcNow - _broadcast.LastPacketTime < TimeSpan.FromMilliseconds(OpponentStaleAfterMs))
			return; // fresh enough

		// Once marked stale, the early return above stops this from publishing again. It repeats
		// the last frame number with a new timestamp.
		_lastOpponents = op with { IsStale = true };
		var snap = latest! with { Timestamp = DateTime.UtcNow, IsStale = true, Opponents = _lastOpponents };
		lock (_sync)
		{
			_latest = snap;
		}
		Publish(snap);
	}

	private void HandleSessionBoundary()
	{
		_sessionEpoch++;
		_lastOpponents = null;
		SessionChanged?.Invoke();
	}

	// ---- Opponent merge ----

	private OpponentSection? MergeOpponents(GameInfo game, ITelemetrySource source, TelemetrySourceFrame frame)
	{
		try
		{
			// The game's OpponentSource declares which shared memory reader (and
			// therefore which structured merge) applies.
			var reader = (source as LiveGameSource)?.Reader;
			switch (game.OpponentSource)
			{
				case OpponentSourceKind.Broadcast:
					return MergeAccBroadcast(frame);
				case OpponentSourceKind.SharedMemory:
					switch (reader)
					{
						case RaceroomSharedMemoryReader rr:
							rr.ReadDrivers(_r3eDrivers);
							return _merge.MergeR3e(_r3eDrivers);
						case LmuSharedMemoryReader:
							return (source as LiveGameSource)?.LastLmuScoring is { } lmu
								? _merge.MergeLmu(lmu) : null;
						case RFactor2SharedMemoryReader rf2:
							return _merge.MergeRf2(rf2.ReadOpponentsRaw());
						default:
							return null;
					}
				case OpponentSourceKind.CoordsOnly:
					if (reader is ICarPositionSource carSrc)
					{
						carSrc.ReadCarPositions(_carPositions);
						return _merge.MergeEvo(_carPositions);
					}
					return null;
				default:
					return null;
			}
		}
		catch (Exception ex)
		{
			// Reader or merge can fail on transient parse/race conditions —
			// record it in LastLoopError and return the last good opponent
			// snapshot marked stale rather than crashing the polling loop.
			LastLoopError = $"{DateTime.Now:HH:mm:ss.fff} opponents merge failed for {game.Id}: {ex.GetType().Name}: {ex.Message}";
			// The fallback is the last good list marked stale, or null if there is none. The
			// caller then keeps its previous _lastOpponents.
			return _lastOpponents is null ? null : _lastOpponents with { IsStale = true };
		}
	}

	private OpponentSection? MergeAccBroadcast(TelemetrySourceFrame frame)
	{
		if (_broadcast is null) return null;

		var cars = _broadcast.GetAllCars();
		Dictionary<string, object?>? d = null;

		if (frame.AccGraphics is { } ag)
		{
			// Rebuild the graphics dict only when the packet id changes.
			if (ag.PacketId != _lastOppDictPacketId || _lastOppDict is null)
			{
				_lastOppDict = OpponentMergeService.BuildAccGraphicsDict(ag);
				_lastOppDictPacketId = ag.PacketId;
			}
			d = _lastOppDict;
		}

		int playerCarId = frame.AccGraphics?.PlayerCarID ?? _broadcast.LastRealtimeUpdate.FocusedCarIndex;
		// This is cached for PlayerCarModel, which returns "" until the first broadcast merge sets
		// it.
		_lastPlayerCarId = playerCarId;

		if (d is not null && d.TryGetValue("entries", out object? ev) && ev is List<Dictionary<string, object?>> des)
		{
			var player = des.FirstOrDefault(p => p.TryGetValue("carId", out object? cid) && cid is int cidi && cidi == playerCarId);
			if (player is not null)
			{
				_lastPlayerPos = (
					OpponentMergeService.GetF(player, "posX"),
					OpponentMergeService.GetF(player, "posY"),
					OpponentMergeService.GetF(player, "posZ")
				);
			}
		}

		var merged = _merge.MergeAcc(cars, d, playerCarId, _broadcast.TrackLengthM);
		if (DateTime.UtcNow - _broadcast.LastPacketTime > TimeSpan.FromMilliseconds(OpponentStaleAfterMs))
		{
			// Broadcast has gone quiet: keep the last populated list, marked stale.
			var last = _lastOpponents;
			// While the broadcast is quiet, a non-empty previous list wins over a fresh merge. An
			// empty or missing previous list falls back to the fresh merge.
			if (last is null || last.Entries.Count <= 0)
				return merged with { IsStale = true };
			return last with { IsStale = true };
		}
		return merged;
	}

	// ---- Static helpers ----

	/// <summary>
	/// Synthesize a <see cref="GameStatus"/> from a frame — sim-specific status fields
	/// first, falling back to Live on physics alone.
	/// </summary>
	public static GameStatus StatusFromFrame(TelemetrySourceFrame frame)
	{
		// ACC graphics status wins, then the shared graphics status. With neither, a frame with
		// physics counts as Live and one without as Disconnected.
		int statusCode = frame.AccGraphics?.Status
			?? (frame.Graphics?.Status is not null ? (int)frame.Graphics.Value.Status : -1);
		return statusCode switch
		{
			0 => GameStatus.Disconnected,
			1 => GameStatus.Replay,
			2 => GameStatus.Live,
			3 => GameStatus.Paused,
			_ => frame.Physics is not null ? GameStatus.Live : GameStatus.Disconnected,
		};
	}

	/// <summary>LMU <c>Scoring.Info.GamePhase</c> → the snapshot's normalized
	/// session-phase vocabulary. Unknown values map to "".
	/// </summary>
	internal static string MapLmuPhase(byte gamePhase) => gamePhase switch
	{
		0 or 1 => "Garage",
		2 => "GridWalk",
		3 => "Formation",
		4 => "Countdown",
		5 or 6 => "Green",           // green flag / FCY
		8 => "Checkered",
		_ => "",
	};

	private (float X, float Y, float Z)? FindPlayerPosition(string gameId, OpponentSection opponents, int playerPlace)
	{
		try
		{
			switch (gameId)
			{
				case "acc":
				case "replay":
					// Last-seen world position, updated in MergeAccBroadcast from
					// dict["entries"] — avoids rescanning the car list every frame.
					return _lastPlayerPos;
				case "raccoroom":
				{
					// Player entry, or the entry at the player's race position.
					var p = opponents.Entries.FirstOrDefault(e => e.IsPlayer)
						?? opponents.Entries.FirstOrDefault(e => e.Position == playerPlace && playerPlace > 0);
					// A position with both X and Z at exactly 0 is treated as unknown.
					return p is not null && (p.PosX != 0f || p.PosZ != 0f) ? (p.PosX, p.PosY, p.PosZ) : null;
				}
				case "lemansultimate":
				case "acevo":
				{
					var e = opponents.Entries.FirstOrDefault(x => x.IsPlayer);
					return e is not null && (e.PosX != 0f || e.PosZ != 0f) ? (e.PosX, e.PosY, e.PosZ) : null;
				}
				default:
					return null;
			}
		}
		catch
		{
			return null;
		}
	}

	private void AutoDetectOnce()
	{
		// Auto-detect: first, snapshot running process names and check them.
		Process[] procs;
		// If listing processes fails, the list is empty and the catalog fallback still runs.
		try { procs = Process.GetProcesses(); }
		catch { procs = Array.Empty<Process>(); }

		try
		{
			foreach (var proc in procs)
			{
				var info = GameCatalog.FindByProcessName(proc.ProcessName);
				if (info is null || info.IsExperimental)
					continue;
				lock (_sync)
				{
					// Checked again under the lock because Connect may have run since the loop saw
					// no source. The first process that maps to a non-experimental game ends the
					// scan whether or not it connects. The catalog fallback below runs only when
					// no process matched.
					if (_source is not null) return;
					TryAutoConnectLocked(info);
				}
				return;
			}
		}
		finally
		{
			// Process objects hold OS handles, so every one is disposed, including after an early
			// return.
			foreach (var p in procs)
				p.Dispose();
		}

		// Fallback: try each known game in turn (opens a handle each time — only
		// reached on the idle scan tick when nothing matched the process list).
		foreach (var info in GameCatalog.Games)
		{
			if (info.IsExperimental) continue;
			lock (_sync)
			{
				if (_source is not null) break;
				if (TryAutoConnectLocked(info)) break;
			}
		}
	}

	// Caller holds _sync.
	private bool TryAutoConnectLocked(GameInfo info)
	{
		try
		{
			// Assigned before connecting because ConnectSourceLocked disposes _broadcast and
			// clears all three fields on failure.
			_broadcast = info.Id == "acc" ? NewBroadcast() : null;
			var reader = info.ReaderFactory(_options.ReaderOptions);
			_source = new LiveGameSource(info.Id, reader, _broadcast);
			_game = info;
			var (ok, _) = ConnectSourceLocked();
			return ok;
		}
		catch
		{
			// Catches a throwing reader factory or TryConnect and leaves no partial source behind.
			_source?.Dispose();
			_source = null;
			_game = null;
			_broadcast?.Dispose();
			_broadcast = null;
			return false;
		}
	}

	// ---- Pub/sub broker ----

	/// <summary>Subscribe a channel to receive serialised snapshot JSON.</summary>
	public Guid Subscribe(Channel<string> channel)
	{
		var id = Guid.NewGuid();
		// A channel that later rejects a write (full or completed) is removed and completed by
		// Publish. Subscribers need capacity or a drop policy that keeps TryWrite succeeding.
		_subscribers[id] = channel;
		return id;
	}

	/// <summary>Remove a subscriber and complete its channel.</summary>
	public void Unsubscribe(Guid id)
	{
		if (_subscribers.TryRemove(id, out var ch))
			ch.Writer.TryComplete();
	}

	/// <summary>Number of active subscribers.</summary>
	public int SubscriberCount => _subscribers.Count;

	private void Publish(TelemetrySnapshot snap)
	{
		try { SnapshotPublished?.Invoke(snap); }
		catch { /* never let subscriber errors kill the loop */ }

		// SnapshotPublished still fires with no subscribers; only JSON serialisation is skipped.
		if (_subscribers.IsEmpty) return;

		// Serialised once, and the same string goes to every subscriber.
		string json = Talredex.Telemetry.Snapshot.SnapshotJson.Serialize(snap);

		List<Guid>? dead = null;
		foreach (var (id, ch) in _subscribers)
		{
			if (!ch.Writer.TryWrite(json))
			{
				dead ??= new List<Guid>();
				dead.Add(id);
			}
		}
		if (dead is not null)
			foreach (var id in dead)
				if (_subscribers.TryRemove(id, out var c))
					c.Writer.TryComplete();
	}

	public void Dispose()
	{
		// Cancelling wakes the loop from its delay. The wait is capped at 1 s, and a loop still
		// running afterwards is not waited for again.
		_cts.Cancel();
		try { _loop?.Wait(1000); } catch { }
		_cts.Dispose();

		lock (_sync)
		{
			_source?.Dispose();
			_source = null;
			_broadcast?.Dispose();
			_broadcast = null;
		}

		foreach (var (_, ch) in _subscribers)
			ch.Writer.TryComplete();
		_subscribers.Clear();
	}
}
