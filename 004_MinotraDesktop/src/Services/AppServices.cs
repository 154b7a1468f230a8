using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Microsoft.AspNetCore.Http;
using Telemetry.Core;
using Telemetry.Core.Hub;
using Telemetry.Core.Server;
using Talredex.Telemetry;

namespace Minotra.Desktop.Services;

/// <summary>Carries the host's telemetry hub into the module so driver stats come from the shared
/// collection rather than a second one competing for the game's shared memory.</summary>
public sealed partial class AppServices : IDisposable
{
    /// <summary>The running module in this process; null until the host starts it.</summary>
    public static AppServices? Instance { get; internal set; }

    /// <summary>Read-model hub the widgets and overlays poll; in suite mode borrows the host's hub.</summary>
    public AppTelemetryHub Hub { get; }

    /// <summary>Embedded HTTP/WebSocket server.</summary>
    public EmbeddedTelemetryServer? Server { get; private set; }

    /// <summary>Per-module persisted settings.</summary>
    public AppSettings Settings { get; }

    /// <summary>Applies the suite theme to every open window.</summary>
    public ThemeService Theme { get; }

    /// <summary>Plays the driver's role calls (engineer / own engineer / spotter / crew chief) through
    /// <see cref="Kokoro"/> (and <see cref="Pocket"/> when a line was voiced with that engine), ducking
    /// the game behind them.</summary>
    public CallSpeaker Speaker { get; }

    /// <summary>Kokoro engine (loaded when voice calls want Kokoro).</summary>
    public KokoroEngine Kokoro { get; }

    /// <summary>Pocket TTS engine.</summary>
    public KokoroEngine Pocket { get; }

    /// <summary>The local on-device LLM the engineer writer is routed at when it is managed by the app.</summary>
    public LocalLlmEngine Llm { get; }

    /// <summary>Drives the live queued call decisions from the hub's strategy/session.</summary>
    public LiveStrategyEngine Strategy { get; }

    /// <summary>Field-spotter radar blended across every connected suite member (this PC included).</summary>
    public RemoteSpotterService RemoteSpotter { get; }

    /// <summary>Lap-by-lap history logger.</summary>
    public LapRecorder LapHistory { get; }

    /// <summary>One call log for the crew — every coach line the engineer announces, whichever chatter
    /// said it, plus driver calls, helpers and race control.</summary>
    public CallLogWriter CallLog { get; }

    /// <summary>The always-on live helpers (caution advice / rejoin / ghost / track map).</summary>
    public LiveExtras Extras { get; }

    /// <summary>URL of the embedded server (port may differ from settings if default was busy).</summary>
    public string LastServerUrl { get; private set; } = Global.Empty;
    /// <summary>Raised when another suite member asks this PC to speak a call aloud.</summary>
    public event Action<string, string>? RemoteCallReceived;
    /// <summary>Suite-wide shared secret required by the embedded server for remote call requests.</summary>
    public string RemoteToken { get; } = Guid.NewGuid().ToString("N");

    private readonly IDisposable _suiteWatch;

    public AppServices(AppSettings? settings = null, Talredex.Telemetry.Hub.TelemetryHub? hostHub = null)
    {
        Settings = settings ?? AppSettings.Load();
        Theme = new ThemeService(Settings);

        // Without a host hub the module runs standalone with its own diagnostics and auto-detect.
        // With one, it wraps the host's hub instead.
        if (hostHub == null)
        {
            AppTelemetryHub.ConfigureDiagnostics();
            Hub = new AppTelemetryHub();
            Hub.AutoDetect = Settings.AutoDetect;
        }
        else
            Hub = AppTelemetryHub.ForHostHub(hostHub);

        // This server exists so endpoints can be registered at construction. StartAsync replaces
        // it with one bound to the configured host and port.
        Server = new EmbeddedTelemetryServer(Hub) { RemoteCallToken = RemoteToken };

        Kokoro = new KokoroEngine();
        Pocket = new KokoroEngine(null, KokoroEngine.PocketSpec);
        Speaker = new CallSpeaker(Kokoro, Pocket) {
            Enabled = Settings.VoiceCalls,
            VoiceEngine = Settings.VoiceEngine,
            KokoroVoice = Settings.KokoroVoice,
            PocketVoice = Settings.PocketVoice,
            SapiVoice = Settings.SapiVoice,
            Delivery = VoiceOf(Settings.VoiceDelivery),
            EngineerLines = Settings.EngineerLines,
            Writer = new EngineerWriter(),
        };
        Speaker.Window.Level = CallSpeaker.ParseChattiness(Settings.EngineerChattiness);
        Speaker.RolesPractice = RadioRoles.Parse(Settings.RolesPractice, RadioRoles.Practice);
        Speaker.RolesQualifying = RadioRoles.Parse(Settings.RolesQualifying, RadioRoles.Qualifying);
        Speaker.RolesRace = RadioRoles.Parse(Settings.RolesRace, RadioRoles.Race);
        // The dictionary is copied, so later changes on the speaker don't alter the settings
        // instance.
        Speaker.RoleVoices = new Dictionary<string, string>(Settings.RoleVoices);
        Speaker.Writer.Mood = CoachStyle.Normalize(Settings.EngineerMood);
        CoachStyle.Profanity = Settings.AllowProfanity;
        // Register the local LLM with the writer and route the writer at it whenever it's configured
        // to be managed (re-applied once it loads).
        Llm = new LocalLlmEngine();
        Llm.Device = Settings.LlmDevice;
        // Routing is applied now and again on Ready, because a managed model has no id until it
        // has loaded.
        Llm.Ready += ApplyLlmRouting;
        ApplyLlmRouting();
        // Managed + AI engineer: let the local model load up front so the first radio call isn't a cold
        // start. Fire-and-forget.
        if (Settings.VoiceCalls && Settings.EngineerLines == EngineerLinesMode.Ai && Settings.LlmManaged)
            _ = Task.Run(Llm.EnsureReadyAsync);
        // Apply the phone-radio colour.
        RadioFx.Enabled = Settings.RadioEffect;
        // Warm whichever neural voices are in play on load so the first call isn't silent while the
        // engine spins up.
        if (Settings.VoiceCalls)
        {
            var eng = Settings.VoiceEngine;
            // Kokoro is needed for both Kokoro and Mixed, while Pocket is only warmed in Mixed.
            if (eng is VoiceEngineMode.Kokoro or VoiceEngineMode.Mixed)
                _ = Task.Run(Kokoro.EnsureReadyAsync);
        }
        if (Settings.VoiceCalls && Settings.VoiceEngine == VoiceEngineMode.Mixed)
            _ = Task.Run(Pocket.EnsureReadyAsync);
        // Engineer call log — one shared file under Logs for the whole crew.
        CallLog = new CallLogWriter(AppPaths.LogsDir, 1_000_000L);
        Strategy = new LiveStrategyEngine(Hub, Speaker, CallLog) {
            RulesByGame = Settings.RaceRulesByGame,
            // The engineer's team radio (pit box changes, status) carries the Engineer's voice too.
            StrategistWriter = Speaker.Writer,
            // Persist the driver's window setup.
            SaveRules = () => Settings.Save(),
        };
        // Stint rotation plan: load it and arm the pit-stop watchdog / rotation-aware require-stop.
        var spPlan = Settings.StintPlan;
        // The plan works in seconds, so a 90-minute race becomes 5400 s and a 45-minute stint
        // becomes 2700 s.
        Strategy.SetDriverRotation(StintPlanner.Plan(spPlan.RaceMinutes * 60, spPlan.StintMinutes * 60,
            spPlan.Drivers.Select(d => new PlanDriver(d.Name, d.MinMinutes, d.MaxMinutes)).ToList(), spPlan.MaxConsecutive));
        // Race brain: load + persist this PC's strategy mode / replan policy.
        Strategy.LoadBrainSettings(new BrainSettings(
            Enum.TryParse(Settings.StrategyMode, out BrainMode bm) ? bm : BrainMode.Balanced,
            Enum.TryParse(Settings.StrategyReplanPolicy, out ReplanPolicy rp) ? rp : ReplanPolicy.Auto,
            Settings.SpeakStrategyAdvisories),
            Enum.TryParse(Settings.StrategyCautionPolicy, out CautionPolicy cp) ? cp : CautionPolicy.Auto);
        // Whatever the brain changes is written back under the same setting names it was loaded
        // from, so it survives a restart.
        Strategy.SaveBrainSettings = (b, c) => {
            Settings.StrategyMode = b.Mode.ToString();
            Settings.StrategyReplanPolicy = b.Replan.ToString();
            Settings.SpeakStrategyAdvisories = b.SpeakAdvisories;
            Settings.StrategyCautionPolicy = c.ToString();
            Settings.Save();
        };
        // Out-of-range settings are pinned to the 0.5–3.0 s range, so a stored 5 becomes 3.0 and
        // 0.2 becomes 0.5.
        Strategy.CarBehindAlertSeconds = (float)Math.Clamp(Settings.CarBehindAlertSeconds, 0.5, 3.0);
        // Suite-wide changes are copied into this module's settings and saved. The theme goes
        // through the dispatcher because it touches windows, and it is skipped when there is no
        // WPF Application.
        _suiteWatch = SuiteSettings.Watch(s => {
            Settings.ApplySuite(s);
            Hub.AutoDetect = Settings.AutoDetect;
            Speaker.Enabled = Settings.VoiceCalls;
            Settings.Save();
            Application.Current?.Dispatcher.BeginInvoke((Action)ApplyTheme);
        });
        RemoteSpotter = new RemoteSpotterService(Hub);
        LapHistory = new LapRecorder(Hub, AppPaths.LogsDir, false);
        Extras = new LiveExtras(Hub, Strategy);
        RegisterEndpoints();
    }

    private void RegisterEndpoints()
    {
        // Hub-backed snapshots for the widgets.
        Server!.RegisterGet("/api/strategy", () => Results.Json(SnapshotStrategy(Strategy.State)));
        Server.RegisterGet("/api/spotter", () => Results.Json(RemoteSpotter.Latest));
        Server.RegisterGet("/api/helpers", () => Results.Json(SnapshotHelpers(Strategy.State, Extras.State)));
    }

    private static object SnapshotStrategy(StrategyEngineState s) => new {
        connected = s.Connected, gameId = s.GameId, position = s.Position, totalDrivers = s.TotalDrivers,
        completedLaps = s.CompletedLaps, callKind = s.CallKind, callMessage = s.CallMessage,
        callColor = s.CallColor, fuelWindowText = s.FuelWindowText, trafficText = s.TrafficText,
        weatherText = s.WeatherText, weatherColor = s.WeatherColor,
        candidates = s.Candidates,
        rivals = s.Rivals.Select(rv => new { position = rv.Position, name = rv.Name, predictedPitLap = rv.PredictedPitLap, strategyClass = rv.StrategyClass }),
    };

    private static object SnapshotHelpers(StrategyEngineState strat, LiveExtrasState x) => new {
        connected = strat.Connected, gameId = strat.GameId, position = strat.Position,
        totalDrivers = strat.TotalDrivers, completedLaps = strat.CompletedLaps, raceLapsLeftText = strat.RaceLapsLeftText,
        callKind = strat.OverrideActive ? "override" : strat.CallKind, callMessage = strat.CallMessage,
        callColor = strat.CallColor, confidenceText = strat.ConfidenceText, confidenceColor = strat.ConfidenceColor,
        fuelWindowText = strat.FuelWindowText, pitStatusText = strat.PitStatusText, carStatusText = strat.CarStatusText,
        carAlertText = strat.CarAlertText, lastStopText = strat.LastStopText, fuelToFinishText = strat.FuelToFinishText,
        lapsOfFuelLeft = strat.LapsOfFuelLeft, weatherText = strat.WeatherText,
        caution = x.Caution is { } c ? new { kind = c.Kind, headline = c.Headline, detail = c.Detail, boxNow = c.BoxNow } : null,
        rejoinText = x.RejoinText, yellowSectors = x.YellowSectors, ghostNote = x.GhostNote,
        traffic = x.Traffic.Select(e => new {
            car = e.Car.Number > 0 ? "#" + e.Car.Number + " " + e.Car.Name : e.Car.Name,
            @class = e.Car.ClassName, classColor = e.Car.ClassColor,
            catchesYou = e.CatchesYou, inLaps = Math.Round(e.InLaps, 1), atPercent = Math.Round(e.AtPercent) }),
        map = new {
            track = x.Track,
            outlineUsable = x.OutlineUsable,
            outline = x.OutlineUsable ? x.Outline.Select(p => new[] { Math.Round(p.X, 1), Math.Round(p.Z, 1) }) : Array.Empty<double[]>(),
            cars = x.Cars.Select(c => new { label = c.Label, color = c.Color, fraction = Math.Round(c.Fraction, 4), isPlayer = c.IsPlayer, inPit = c.InPit }),
            ghostFraction = x.GhostFraction.HasValue ? Math.Round(x.GhostFraction.Value, 4) : (double?)null,
        },
    };

    private void WireRemote()
    {
        Server!.RemoteCallReceived += HandleRemoteCall;
    }

    private void HandleRemoteCall(string kind, string message)
    {
        // Only "say" and kinds the speaker treats as actionable are accepted. Anything else is
        // logged and dropped before it is spoken, queued or raised.
        if (kind != "say" && !CallSpeaker.IsActionable(kind))
        {
            AppLog.Warn("Ignored remote call of kind '" + kind + "'.");
            return;
        }
        // Long messages are cut to 200 characters, and the speaker, the strategy engine and
        // RemoteCallReceived all get that shortened text.
        if (message.Length > 200)
            message = message.Substring(0, 200);
        Speaker.Speak(kind, message, Global.Empty, Strategy.Phase, Global.Empty);
        Strategy.SubmitRemoteCall(kind, message);
        RemoteCallReceived?.Invoke(kind, message);
    }

    /// <summary>URL for other PCs / tablets on the LAN.
    /// Includes the suite token — a LAN client could otherwise POST remote calls.</summary>
    public string LanUrl(string path = "/widget.html?w=strategy")
    {
        // Falls back to loopback when DNS fails or no IPv4 address is found.
        var host = "127.0.0.1";
        try {
            host = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                       .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? host;
        } catch { }
        // The token is appended with "&" when the path already has a query, so the default becomes
        // "/widget.html?w=strategy&suiteToken=…".
        var sep = path.Contains('?') ? "&" : "?";
        return $"http://{host}:{Settings.ServerPort}{path}{sep}suiteToken={RemoteToken}";
    }

    /// <summary>The interface the server listens on — all of them when LAN access is on.</summary>
    public string BindHost => Settings.LanBind ? "0.0.0.0" : "127.0.0.1";

    private const string VoiceCalm = VoiceKeys.DefaultDelivery;
    private const string VoiceSnappy = "snappy";

    /// <summary>
    /// Any value other than the calm or snappy choice, including an empty one, maps to Urgent.
    /// </summary>
    private static VoiceDelivery VoiceOf(string voice) => voice switch {
        VoiceCalm => VoiceDelivery.Normal,
        VoiceSnappy => VoiceDelivery.Snappy,
        _ => VoiceDelivery.Urgent,
    };

    /// <summary>Starts the hub, then the embedded server.</summary>
    public async Task StartAsync()
    {
        Hub.Start();
        await RestartServerAsync(initial: true).ConfigureAwait(false);
    }

    /// <summary>(Re)starts the embedded server with settings port / LAN bind.</summary>
    public async Task RestartServerAsync(bool initial = false)
    {
        // Each restart builds a fresh server, so the endpoints and the remote-call handler have to
        // be attached again. Remote calls reach the speaker only after StartAsync or
        // RestartServerAsync has run, because the constructor never calls WireRemote.
        await Server!.StopAsync().ConfigureAwait(false);
        Server = new EmbeddedTelemetryServer(Hub) { RemoteCallToken = RemoteToken };
        RegisterEndpoints();
        WireRemote();
        var prefix = $"http://{BindHost}:{Settings.ServerPort}/";
        await Server.StartAsync(prefix).ConfigureAwait(false);
        LastServerUrl = Server.Url;
        AppLog.Info($"Engineer module server: {LastServerUrl}");
        // The server can end up on a different port than requested when that one was busy. Saving
        // the actual port keeps LanUrl and DisplayUrl pointing at where it really listens.
        var uri = new Uri(LastServerUrl);
        if (uri.Port != Settings.ServerPort)
        {
            Settings.ServerPort = uri.Port;
            Settings.Save();
        }

        // The first start always saves, even when the port did not change.
        if (initial)
            Settings.Save();
    }

    /// <summary>http:// link for URL entry (browser) when LAN bind is on.</summary>
    public string DisplayUrl()
    {
        if (!Settings.LanBind)
            return $"http://127.0.0.1:{Settings.ServerPort}";
        var ip = LocalLanAddress();
        // Without an IPv4 address the link falls back to localhost and says so in the text.
        return ip != null ? $"http://{ip}:{Settings.ServerPort}" : $"http://localhost:{Settings.ServerPort} (IP unavailable)";
    }

    private static string? LocalLanAddress()
    {
        try {
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        } catch {
            return null;
        }
    }

    /// <summary>
    /// The server wait is capped at 2 s, and the rest of the teardown runs whether or not it
    /// finished.
    /// </summary>
    public void Dispose()
    {
        _suiteWatch.Dispose();
        // Bounded sync teardown so a stuck server can't hold up shutdown.
        Server?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        Hub.Dispose();
        Strategy.Dispose();
        RemoteSpotter.Dispose();
        LapHistory.Dispose();
        Extras.Dispose();
        Speaker.Dispose();
        Kokoro.Dispose();
        Pocket.Dispose();
        Llm.Dispose();
    }

    /// <summary>Routes the engineer writer at the local LLM when it is managed by the app (once it has
    /// loaded), else at the custom endpoint from settings. Called when the model becomes ready.</summary>
    public void ApplyLlmRouting()
    {
        var writer = Speaker.Writer;
        if (writer == null)
            return;
        if (Settings.LlmManaged)
        {
            writer.Endpoint = Llm.Endpoint;
            // A managed writer gets an empty model until the local model reports ready.
            writer.Model = Llm.IsReady ? Llm.ModelId : Global.Empty;
        }
        else
        {
            writer.Endpoint = Settings.LlmEndpoint;
            writer.Model = Settings.LlmModel;
        }
    }

    private void ApplyTheme()
    {
        Theme.Apply(Settings.ThemeName);
    }
}
