/*
 * Drives the WPF main shell: it builds the navigation list, creates each page's view on first
 * visit and caches it, and marks only the shown page visible. It also keeps header fields (game,
 * status, packet rate, latency, last log line) current from hub events and the app log. Each
 * attached, fresh telemetry snapshot feeds shared per-session trackers that are handed to page
 * view models, and a session change clears them. Choosing a game persists it to settings and
 * connects the hub. A failed connect to a real game starts a background retry loop that a later
 * choice or Dispose cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Minotra.Desktop.Services;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Telemetry.Core;
using Telemetry.Core.Hub;
using Telemetry.Core.Replay;
using Talredex.Telemetry.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// Owns the trackers and the race-setup view model, and passes the same instances to every page
/// that needs them, so data keeps accumulating while a page is hidden or not yet created.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _services;
    private readonly StatusService _status;
    private readonly ObservableCollection<NavItem> _pages = new();
    private NavItem _selectedPage;
    private FrameworkElement _currentView;
    /// <summary>
    /// Keyed by nav id; each page's view and view model are built once by CreateView and then
    /// reused on every later visit.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _viewCache = new();
    private readonly RaceSetupViewModel _setupVm;
    private readonly GapHistory _gapHistory = new();
    /// <summary>
    /// Fuel, stint, driver-time and tyre trackers are updated and reset under a lock on the tracker
    /// instance itself.
    /// </summary>
    private readonly FuelLapTracker _fuelLaps = new();
    private readonly CarStintTracker _stints = new();
    private readonly DriverTimeTracker _driverTime = new();
    private readonly TyreWearTracker _tyreWear = new();
    private readonly IReadOnlyList<GameOption> _games;
    private string _selectedGame;
    private string _gameName = "No simulator";
    private ImageSource? _gameIcon;
    private string _statusText = "Idle";
    private string _packetRate = "0 Hz";
    private string _lastLogLine = "";
    private string _latency = "—";
    private string _epoch = "";
    private bool _isConnected;
    private bool _isTrial;
    private string _trialDaysText = "";
    private bool _sidebarCollapsed;
    private string _serverUrl = "";
    /// <summary>
    /// Index order matters: ReplanSel maps index 1 to SignificantEvent and any other string to
    /// Never.
    /// </summary>
    private readonly string[] _brainModes = ["Auto", "Manual"];
    private readonly string[] _replanOptions = ["Never", "After caution / SC / pit / red flag"];
    private string _brainStamp = "";
    /// <summary>
    /// Belongs to the wanted-game retry loop; it is replaced on each new attempt and cancelled by
    /// ApplyGame, a new attempt or Dispose.
    /// </summary>
    private CancellationTokenSource? _wantedGameCts;

    public ObservableCollection<NavItem> Pages => _pages;
    public NavItem SelectedPage
    {
        get => _selectedPage;
        set
        {
            // Set returns false when the value is unchanged, so reselecting the current page does
            // not toggle visibility or raise CurrentView.
            if (!Set(ref _selectedPage, value)) return;
            // Only the newly-shown page stays live; the previous one goes dormant so it stops polling.
            SetVisible(_currentView, false);
            // Returns the cached view if the page was opened before.
            _currentView = ShowView(value.Id);
            SetVisible(_currentView, true);
            Raise(nameof(CurrentView));
        }
    }
    public FrameworkElement CurrentView => _currentView;
    public GapHistory GapHistory => _gapHistory;
    public FuelLapTracker FuelLaps => _fuelLaps;
    public CarStintTracker Stints => _stints;
    public DriverTimeTracker DriverTime => _driverTime;
    public TyreWearTracker TyreWear => _tyreWear;

    public IReadOnlyList<GameOption> Games => _games;
    public string SelectedGame { get => _selectedGame; set { if (Set(ref _selectedGame, value)) ApplyGame(value); } }
    /// <summary>
    /// ToString(3) keeps major.minor.build; an assembly without a version yields "".
    /// </summary>
    public string AppVersion { get; } = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "";
    public string GameName { get => _gameName; private set => Set(ref _gameName, value); }
    public ImageSource? GameIcon { get => _gameIcon; private set => Set(ref _gameIcon, value); }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public string PacketRate { get => _packetRate; private set => Set(ref _packetRate, value); }
    public string LastLogLine { get => _lastLogLine; private set => Set(ref _lastLogLine, value); }
    public string Latency { get => _latency; private set => Set(ref _latency, value); }
    public string Epoch { get => _epoch; private set => Set(ref _epoch, value); }
    public bool IsConnected { get => _isConnected; private set => Set(ref _isConnected, value); }
    public bool IsTrial { get => _isTrial; private set => Set(ref _isTrial, value); }
    public string TrialDaysText { get => _trialDaysText; private set => Set(ref _trialDaysText, value); }

    /// <summary>Shows the trial state and the days left until it expires.</summary>
    public void SetLicenceTrial(bool isTrial, DateTimeOffset? expiresAt)
    {
        IsTrial = isTrial;
        if (!isTrial)
        {
            TrialDaysText = "";
            return;
        }
        if (expiresAt is null)
        {
            TrialDaysText = "";
            return;
        }

        // Ceiling rounds partial days up: 1.2 days left gives 2, 0.3 gives 1, and an expiry 0.5
        // days in the past gives 0, which shows as ended.
        int days = (int)Math.Ceiling((expiresAt.Value - DateTimeOffset.Now).TotalDays);
        if (days < 0) days = 0;
        // A count above 1 shows "N days left", exactly 1 shows the singular trial text, and 0
        // shows that the trial has ended.
        TrialDaysText = days > 0
            ? (days != 1 ? $"{days} days left" : "Trial · 1 day left")
            : "Trial · ended";
    }
    public bool SidebarCollapsed
    {
        get => _sidebarCollapsed;
        set
        {
            // Unchanged values return early, so no save is requested; otherwise the setting is
            // stored and a save goes through SettingsSaveDebouncer instead of Settings.Save.
            if (!Set(ref _sidebarCollapsed, value)) return;
            _services.Settings.SidebarCollapsed = value;
            SettingsSaveDebouncer.RequestSave();
        }
    }
    public string ServerUrl { get => _serverUrl; private set => Set(ref _serverUrl, value); }

    public string[] BrainModes => _brainModes;
    public string[] ReplanOptions => _replanOptions;

    // Persisted via Strategy.SetBrainSettings.
    public bool IsAutoMode
    {
        // Reads the current plan, not a cached field, so the value follows SetBrainSettings from
        // anywhere once a change is raised.
        get => _services.Strategy.BrainPlan.Mode == BrainMode.Auto;
        // Assigning false is ignored, which suits paired radio buttons where only the newly
        // checked one sets true.
        set { if (value) SetMode(BrainMode.Auto); }
    }

    public bool IsManualMode
    {
        // Any mode other than Auto counts as manual.
        get => _services.Strategy.BrainPlan.Mode != BrainMode.Auto;
        set { if (value) SetMode(BrainMode.Manual); }
    }

    private void SetMode(BrainMode mode)
    {
        // The with-expression copies the current settings and changes only Mode.
        _services.Strategy.SetBrainSettings(_services.Strategy.BrainSettings with { Mode = mode });
        ApplyBrainSettingsChange();
    }

    public string ReplanSel
    {
        get => _services.Strategy.BrainSettings.Replan == ReplanPolicy.SignificantEvent
            ? _replanOptions[1] : _replanOptions[0];
        set
        {
            _services.Strategy.SetBrainSettings(_services.Strategy.BrainSettings with
            {
                Replan = value == _replanOptions[1] ? ReplanPolicy.SignificantEvent : ReplanPolicy.Never
            });
            ApplyBrainSettingsChange();
        }
    }

    /// <summary>
    /// Mode and replan come from the same settings object, so all three bound properties are raised
    /// together.
    /// </summary>
    private void ApplyBrainSettingsChange()
    {
        Raise(nameof(IsAutoMode));
        Raise(nameof(IsManualMode));
        Raise(nameof(ReplanSel));
    }

    // Decision-brain settings/plan aren't INotifyPropertyChanged — compare a cheap signature on each snapshot.
    private void RefreshBrainIfChanged()
    {
        // The signature looks like "Auto|Never". The stamp starts as "" and a signature always
        // contains "|", so the first snapshot always raises the properties.
        string sig = $"{_services.Strategy.BrainPlan.Mode}|{_services.Strategy.BrainSettings.Replan}";
        if (sig == _brainStamp) return;
        _brainStamp = sig;
        ApplyBrainSettingsChange();
    }

    public MainViewModel(AppServices services)
    {
        _services = services;
        _status = new StatusService(services.Hub);
        // One RaceSetupViewModel instance is shared by the Setup and Hub pages and passed to Stint
        // Plan and Strategy Planner.
        _setupVm = new RaceSetupViewModel(services.Hub, services.Settings);

        foreach (var p in new[]
        {
            // Live / In-game
            new NavItem(NavIds.PitWall, "Pit Wall", "Live"),
            new NavItem(NavIds.Gapper, "Gapper", "Live"),
            new NavItem(NavIds.Fuel, "Fuel", "Live"),
            new NavItem(NavIds.Tyres, "Tyres", "Live"),
            new NavItem(NavIds.TrackMap, "Track Map", "Live"),
            new NavItem(NavIds.DriverMon, "Driver Monitor", "Live"),
            new NavItem(NavIds.Graphs, "Live Graphs", "Live"),
            new NavItem(NavIds.Spotter, "Spotter", "Live"),
            new NavItem(NavIds.Timings, "Timings", "Live"),
            // Offline / Pre-race & Post
            new NavItem(NavIds.Setup, "Race Setup", "Pre-race & Post"),
            new NavItem(NavIds.Stints, "Stint Plan", "Pre-race & Post"),
            new NavItem(NavIds.StratPlanner, "Strategy Planner", "Pre-race & Post"),
            new NavItem(NavIds.Undercut, "Undercut", "Pre-race & Post"),
            new NavItem(NavIds.Simulator, "Simulator", "Pre-race & Post"),
            new NavItem(NavIds.Debrief, "Debrief", "Pre-race & Post"),
            // App
            new NavItem(NavIds.Settings, "Settings", "App")
        })
            _pages.Add(p);
        // The first page (Pit Wall) is built and shown directly, without going through the
        // SelectedPage setter.
        _selectedPage = _pages[0];
        _currentView = ShowView(_selectedPage.Id);
        SetVisible(_currentView, true);

        _games = BuildGames();
        // Index 0 is the Auto-detect entry with id "" (see BuildGames).
        _selectedGame = _games[0].Id;
        // A stored id that is no longer in the list leaves Auto-detect selected.
        if (!services.Settings.AutoDetect && services.Settings.GameId != "")
        {
            // Restore the persisted game when auto-detect is off.
            var g = _games.FirstOrDefault(x => x.Id == services.Settings.GameId);
            if (g is not null) _selectedGame = g.Id;
        }
        // Reflect the restored selection in the UI.
        Raise(nameof(SelectedGame));

        _sidebarCollapsed = services.Settings.SidebarCollapsed;

        _status.Updated += () => {
            PacketRate = $"{_status.PacketRate:0.0} Hz";
            // A negative latency from StatusService means none measured and shows a dash.
            Latency = _status.LatencyMs >= 0 ? $"{_status.LatencyMs:0.0} ms" : "—";
        };
        services.Hub.StatusChanged += OnStatus;
        services.Hub.SnapshotPublished += OnSnapshotPublished;
        // Per-session trackers are wiped on a session change so old-session data never carries over.
        services.Hub.SessionChanged += _gapHistory.Reset;
        services.Hub.SessionChanged += ResetFuelLaps;
        services.Hub.SessionChanged += ResetTyreWear;
        services.Hub.SessionChanged += ResetStints;
        services.Hub.SessionChanged += ResetDriverTime;
        LastLogLine = LoadLastLogLine();
        // Keep the "last line" fresh whenever a new log appears in AppLog.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // The dispatcher is captured at construction. Log lines raised on another thread are
        // marshalled to it, and with no Application the line is set directly.
        AppLog.Logged += (ts, level, msg) =>
        {
            string s = $"[{ts:HH:mm:ss}] {msg}";
            if (dispatcher is null || dispatcher.CheckAccess()) LastLogLine = s;
            else dispatcher.BeginInvoke(() => LastLogLine = s);
        };
        // Server row mirrors the URL the embedded server is bound to.
        ServerUrl = services.DisplayUrl();

        // Runs last so the restored choice is applied. An empty id turns auto-detect on and
        // disconnects; any other id connects.
        ApplyGame(_selectedGame);
    }

    // "[HH:mm:ss]¦LEVEL¦message" → "[HH:mm:ss] message"; empty lines are skipped.
    private static string LoadLastLogLine()
    {
        try
        {
            string path = Path.Combine(AppPaths.LogsDir, "minotra.log");
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite lets the file open while the logger still has it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            string? line, last = null;
            while ((line = reader.ReadLine()) != null) if (line.Length > 0) last = line;
            if (last is null) return "";
            // For example "[10:15:02]¦INFO¦Pit in" becomes "[10:15:02] Pit in". A line that does
            // not match is returned unchanged, and any exception yields "".
            var m = Regex.Match(last, @"^\[([^\]]+)\]¦[^¦]+¦(.*)$");
            return m.Success ? $"[{m.Groups[1].Value}] {m.Groups[2].Value}" : last;
        }
        catch { return ""; }
    }

    private void OnStatus()
    {
        var hub = _services.Hub;
        IsConnected = hub.IsConnected;
        GameName = hub.CurrentGame?.DisplayName ?? "No simulator";
        // Uses the current game's id for the icon and clears the icon when no game is set.
        GameIcon = hub.CurrentGame is { } game ? GameIcons.Get(game.Id) : null;
        StatusText = hub.Status.ToString();
        Epoch = $"epoch {hub.SessionEpoch}";
        if (hub.Status == GameStatus.NotRunning && hub.CurrentGame is null) GameName = "No simulator";
    }

    public void SetShellVisible(bool visible)
    {
        SetVisible(_currentView, visible);
    }

    // Dormant pages pay zero polling/timer/capture cost.
    private static void SetVisible(FrameworkElement? v, bool visible)
    {
        if (v?.DataContext is ObservableObject o) o.IsPageVisible = visible;
    }

    private void OnSnapshotPublished(TelemetrySnapshot snapshot)
    {
        // Only attached, non-stale snapshots reach the trackers, so paused or detached feeds
        // record nothing.
        if (snapshot.Status != GameStatus.Attached || snapshot.IsStale) return;
        // The race order is computed once and used for both the stint tracker and the smoothed gap
        // record.
        var cars = Minotra.Desktop.ViewModels.PitWallViewModel.RaceOrder(snapshot);
        lock (_stints) _stints.Update(cars);
        var opp = snapshot.Opponents?.Entries.FirstOrDefault(o => o.IsPlayer);
        // Time comes from TickCount64 in seconds. The driving flag is true outside the pit lane or
        // above 1 km/h, so standing in the pit lane counts as not driving. With no player entry
        // the name is "".
        lock (_driverTime) _driverTime.Update(opp?.DriverName ?? "",
            Environment.TickCount64 / 1000.0,
            !snapshot.Player.InPitLane || snapshot.Player.SpeedKmh > 1);
        _gapHistory.Record(snapshot.Player.CompletedLaps, Minotra.Desktop.ViewModels.PitWallViewModel.SmoothedRaceOrder(cars, snapshot));
        lock (_fuelLaps) _fuelLaps.Update(snapshot.Player.CompletedLaps, snapshot.Player.Fuel, snapshot.Player.InPitLane);
        // Tyre wear is stored as per-corner life, converted from the raw game values by
        // TyresViewModel.PerCornerLife using the game id.
        lock (_tyreWear) _tyreWear.Update(snapshot.Player.CompletedLaps,
            Minotra.Desktop.ViewModels.TyresViewModel.PerCornerLife(snapshot.GameId, snapshot.Player.Tyres.TyreWear), snapshot.Player.InPitLane);
        // Brain settings have no change events, so the check runs on each accepted snapshot.
        RefreshBrainIfChanged();
    }
    private void ResetFuelLaps()  { lock (_fuelLaps)  _fuelLaps.Reset(); }
    private void ResetTyreWear()  { lock (_tyreWear)  _tyreWear.Reset(); }
    private void ResetStints()    { lock (_stints)    _stints.Reset(); }
    private void ResetDriverTime(){ lock (_driverTime) _driverTime.Reset(); }

    private void ApplyGame(string id)
    {
        var hub = _services.Hub;
        // When the hub is host-managed, a selection only refreshes the header; nothing is
        // persisted or connected.
        if (hub.IsHostManaged) { OnStatus(); return; } // the connected Talredex game owns the running sim
        _wantedGameCts?.Cancel();                        // a manual choice supersedes any pending wanted-game connect

        // "" is the Auto-detect entry.
        if (id == "")
        {
            hub.AutoDetect = true;
            if (hub.IsConnected) hub.Disconnect();
            GameName = "No simulator";
            _services.Settings.AutoDetect = true;
            _services.Settings.Save();
        }
        else
        {
            // Explicit choice disables auto-detect and persists across launches.
            hub.AutoDetect = false;
            _services.Settings.AutoDetect = false;
            _services.Settings.GameId = id;
            _services.Settings.Save();
            string msg;
            // For Replay, the newest captured fixture is used. If none exists, a generated
            // "roundabout" fixture is written into the fixture directory and replayed.
            if (id == GameCatalog.Replay.Id)
            {
                // Prefer the latest captured .ndjson, else synthesize a fixture.
                var path = hub.FindLatestFixture();
                if (path is null)
                {
                    path = Path.Combine(hub.FixtureDirectory, "roundabout.ndjson");
                    AccFixtureGenerator.Write(hub.FixtureDirectory, "roundabout");
                }
                var r = hub.Connect(GameCatalog.Replay.Id, path);
                // Connect returns an ok flag and a message; on failure the message replaces the
                // success text.
                msg = r.ok ? "Replaying " + Path.GetFileNameWithoutExtension(path) : r.message;
            }
            else
            {
                var r = hub.Connect(id);
                msg = r.ok ? "Connected to " + GameCatalog.DisplayName(id) : r.message;
            }
            if (hub.IsConnected) AppLog.Info($"Connected to {GameCatalog.DisplayName(id)} ({id})");
            // Show a connect failure in the header.
            if (!hub.IsConnected && msg != "") GameName = msg;
            // Replay is not retried; a real game that is not running yet is polled until it
            // starts.
            if (!hub.IsConnected && id != GameCatalog.Replay.Id) ConnectWantedGameWhenRunning(id);
        }
    }

    private void ConnectWantedGameWhenRunning(string id)
    {
        _wantedGameCts?.Cancel();                       // supersede a prior attempt before starting a new one
        _wantedGameCts = new CancellationTokenSource();
        // The loop holds its own token source, so it still sees its cancellation after the field
        // is replaced by a newer attempt.
        var cts = _wantedGameCts;
        var hub = _services.Hub;
        // Runs on the thread pool, and the call is not awaited, so hub.Connect in the loop runs
        // off the UI thread.
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                // Tries every 2 seconds; cancelling during the delay ends the loop at once.
                try { await Task.Delay(2000, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // Stop if cancelled, the hub is host-managed, auto-detect is on, the chosen game changed,
                // or the hub is already connected.
                if (cts.IsCancellationRequested || hub.IsHostManaged || hub.AutoDetect) break;
                // A later ApplyGame with another id changes the stored GameId, which stops this
                // loop.
                if (_services.Settings.GameId != id) break;
                if (hub.IsConnected) break;
                // Stops after the first successful connect; failures just wait for the next round.
                if (hub.Connect(id).ok)
                {
                    AppLog.Info($"Connected to {GameCatalog.DisplayName(id)} ({id}) as it started");
                    break;
                }
            }
        }, cts.Token);
    }

    private FrameworkElement ShowView(string id)
    {
        // Cache hit returns the existing view, so page state survives navigation.
        if (_viewCache.TryGetValue(id, out var cached)) return cached;
        var view = CreateView(id);
        _viewCache[id] = view;
        return view;
    }

    /// <summary>
    /// Unknown ids get a placeholder titled with the id. Setup and Hub both map to a RaceSetupView
    /// bound to the shared _setupVm. DriverMon receives the services directly and gets no
    /// DataContext here.
    /// </summary>
    private FrameworkElement CreateView(string id) => id switch
    {
        NavIds.PitWall => new Views.PitWallView { DataContext = new PitWallViewModel(_services.Hub, _services.Strategy, _gapHistory, _services.Extras) },
        NavIds.TrackMap => new Views.TrackMapView { DataContext = new TrackMapViewModel(_services.Extras) },
        NavIds.Gapper => new Views.GapperView { DataContext = new GapperViewModel(_gapHistory) },
        NavIds.Fuel => new Views.FuelView { DataContext = new FuelViewModel(_services.Hub, _services.Strategy, _fuelLaps) },
        NavIds.Stints => new Views.StintPlanView { DataContext = new StintPlanViewModel(_services.Hub, _services.Strategy, _services.Settings, _driverTime, _setupVm) },
        NavIds.Undercut => new Views.UndercutView { DataContext = new UndercutViewModel(_services.Hub, _services.Strategy, _stints) },
        NavIds.Simulator => new Views.SimulatorView { DataContext = new SimulatorViewModel(_services.Strategy) },
        NavIds.Tyres => new Views.TyresView { DataContext = new TyresViewModel(_services.Hub, _services.Strategy, _tyreWear) },
        NavIds.DriverMon => new Views.DriverMonitorView(_services),
        NavIds.Graphs => new Views.LiveGraphsView(_services) { DataContext = new LiveGraphsViewModel(_services.Hub) },
        NavIds.Spotter => new Views.SpotterView { DataContext = new SpotterViewModel(_services.Hub) },
        NavIds.Timings => new Views.TimingsView { DataContext = new TimingsViewModel(_services.Hub, _stints) },
        NavIds.StratPlanner => new Views.StrategyPlannerView { DataContext = new StrategyPlannerViewModel(_services.Hub, _services.Strategy, _setupVm) },
        NavIds.Setup => new Views.RaceSetupView { DataContext = _setupVm },
        NavIds.Debrief => new Views.DebriefView { DataContext = new DebriefViewModel(AppPaths.LogsDir, _services.Speaker.Writer) },
        NavIds.Hub => new Views.RaceSetupView { DataContext = _setupVm },
        NavIds.Settings => new Views.SettingsView { DataContext = new SettingsViewModel(_services) },
        _ => new Views.PlaceholderView { Title = id, Note = "" }
    };

    /// <summary>Registry order with Auto-detect pinned to the top and a Replay entry appended.</summary>
    private static List<GameOption> BuildGames()
    {
        // The list order is Auto-detect (id "") first, then the catalog games in registry order,
        // then Replay last.
        var list = new List<GameOption> { new("", "Auto-detect") };
        list.AddRange(GameCatalog.Games.Select(g => new GameOption(g.Id, g.DisplayName)));
        list.Add(new GameOption(GameCatalog.Replay.Id, GameCatalog.Replay.DisplayName));
        return list;
    }

    public void Dispose()
    {
        _status.Dispose();
        // Ends any pending wanted-game retry loop.
        _wantedGameCts?.Cancel();
        _services.Hub.StatusChanged -= OnStatus;
        // Each cached view's DataContext is disposed when it implements IDisposable, and then the
        // cache is emptied.
        foreach (var v in _viewCache.Values)
            (v.DataContext as IDisposable)?.Dispose();
        _viewCache.Clear();
    }
}
