using System.Text.Json;
using System.Text.Json.Serialization;
using Minotra.Domain.Strategy;
using Telemetry.Core;
using Talredex.Telemetry;

namespace Minotra.Desktop.Services;

/// <summary>
/// Per-tile placement in a named layout preset, as ratios of the tile canvas
/// (0 to 1.0 of its width/height). Ratios rather than pixels so a layout saved on a
/// large screen still fits a small one.
/// </summary>
public sealed record TileRect(double X, double Y, double Width, double Height);

/// <summary>
/// A named snapshot of every tile's placement, switchable from a chip above the
/// canvas. Persisted — not session-only — so a preset survives a restart.
/// </summary>
public sealed record LayoutPreset(Dictionary<string, TileRect> Tiles);

/// <summary>
/// The on-disk position and size of a popped-out tile window, so re-popping it
/// reopens in the same place. Screen pixels, not ratios — unlike <see cref="TileRect"/>,
/// a popped-out window lives in its own coordinate space rather than the tile canvas.
/// </summary>
public sealed record PopoutGeometry(double Left, double Top, double Width, double Height);

/// <summary>
/// The desktop app's own settings, kept in a simple JSON file under the app's data root.
/// </summary>
public sealed class AppSettings
{
    private readonly string _path;

    /// <summary>
    /// A null override means the shared DefaultPath. Tests or tools can pass their own file, which
    /// Save then writes.
    /// </summary>
    public AppSettings(string? pathOverride = null) => _path = pathOverride ?? DefaultPath;

    /// <summary>
    /// Parameterless constructor for <c>System.Text.Json</c>. Resolves to the same
    /// <see cref="DefaultPath"/> the instance constructor defaults to.
    /// </summary>
    [JsonConstructor]
    private AppSettings() : this(null) { }

    public static string DefaultPath => Path.Combine(RootForDesktop, "settings.json");

    /// <summary>The one data root for this desktop install.</summary>
    public static string RootForDesktop => AppPaths.Root;

    /// <summary>
    /// Private, so System.Text.Json neither writes nor reads it, and the path never lands in
    /// settings.json.
    /// </summary>
    private string Path_ => _path;

    public bool AutoDetect { get; set; } = true;
    public string GameId { get; set; } = "";
    public int ServerPort { get; set; } = 5200;
    public bool LanBind { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool VoiceCalls { get; set; }

    private string _voiceEngine = VoiceKeys.EngineSapi;

    /// <summary>
    /// TTS engine for live race calls: "sapi" (OS speech synthesizer) or one of the
    /// local engines. Any other value falls back to sapi.
    /// </summary>
    public string VoiceEngine
    {
        get => _voiceEngine;
        // System.Text.Json assigns through this setter, so an unknown or null engine stored in the
        // file also loads as sapi.
        set => _voiceEngine = value == VoiceKeys.EngineSapi || value == VoiceKeys.EngineLocal || value == VoiceKeys.EngineKokoro
            ? value
            : VoiceKeys.EngineSapi;
    }

    /// <summary>
    /// The Pocket TTS voice. Kept stored even on the SAPI engine so switching back is instant.
    /// </summary>
    public string PocketVoice { get; set; } = VoiceKeys.DefaultPocketVoice;

    /// <summary>
    /// Set once <see cref="MigrateVoice"/> has run, so the voice migration happens only once.
    /// </summary>
    public bool DeveloperVoiceDefaulted { get; set; }

    /// <summary>
    /// Race engineer's radio may use profanity. Off by default.
    /// </summary>
    public bool AllowProfanity { get; set; }

    /// <summary>
    /// The Sherpa-ONNX voice for live race calls.
    /// </summary>
    public string KokoroVoice { get; set; } = VoiceKeys.DefaultKokoroVoice;

    /// <summary>
    /// Flatten the voice into a narrow mono radio band. On by default. A post-filter
    /// only, same engine and voice.
    /// </summary>
    public bool RadioEffect { get; set; } = true;

    /// <summary>
    /// The Windows (SAPI) voice used when <see cref="VoiceEngine"/> is sapi. "" is the default.
    /// </summary>
    public string SapiVoice { get; set; } = "";

    private string _engineerLines = VoiceKeys.LinesBalanced;

    /// <summary>The engineer's general radio talk; an unrecognised value falls back to balanced.</summary>
    public string EngineerLines
    {
        get => _engineerLines;
        // Every value other than LinesOff, including null, becomes balanced, so the stored value
        // is only ever one of these two.
        set => _engineerLines = value == VoiceKeys.LinesOff ? VoiceKeys.LinesOff : VoiceKeys.LinesBalanced;
    }

    /// <summary>Keep a managed base LLM online when no assistant device is active.</summary>
    public bool LlmManaged { get; set; } = true;

    private string _llmDevice = Minotra.Domain.LlmVoiceConfig.DefaultVendorKey;

    /// <summary>
    /// Where the local LLM runs; an unrecognised value falls back to
    /// <see cref="Minotra.Domain.LlmVoiceConfig.DefaultVendorKey"/>.
    /// </summary>
    public string LlmDevice
    {
        get => _llmDevice;
        // Only cpu and gpu are kept as given. Any other value, including one read from the file,
        // is replaced by the default vendor key.
        set => _llmDevice = value == VoiceKeys.LlmDeviceCpu || value == VoiceKeys.LlmDeviceGpu
            ? value
            : Minotra.Domain.LlmVoiceConfig.DefaultVendorKey;
    }

    /// <summary>Base URL of the OpenAI-compatible LLM server (e.g. <c>http://127.0.0.1:11434/v1</c> for Ollama).</summary>
    public string LlmEndpoint { get; set; } =
        $"http://127.0.0.1:{Minotra.Domain.LlmVoiceConfig.DefaultConsolePort}/v1";

    /// <summary>Model id to request from that server. LM Studio loads GGUFs by their file name.</summary>
    public string LlmModel { get; set; } = "";

    /// <summary>The engineer's delivery style (see VoiceKeys.Deliveries).</summary>
    public string VoiceDelivery { get; set; } = VoiceKeys.DefaultDelivery;

    /// <summary>The engineer's standing mood (see VoiceKeys.Moods).</summary>
    public string EngineerMood { get; set; } = VoiceKeys.DefaultMood;

    /// <summary>How often the engineer offers a cheery on-radio remark (see VoiceKeys.Chattiness).</summary>
    public string EngineerChattiness { get; set; } = VoiceKeys.DefaultChattiness;

    /// <summary>Seconds before a rival overtake at which the engineer warns of the car behind (default 2).</summary>
    public double CarBehindAlertSeconds { get; set; } = 2;

    public string RolesPractice { get; set; }
    public string RolesQualifying { get; set; }
    public string RolesRace { get; set; }

    /// <summary>Per-role voice override: role → Pocket TTS voice name (e.g. "alba"), or "" to inherit.</summary>
    public Dictionary<string, string> RoleVoices { get; set; } = new();

    public string LogLevel { get; set; } = "Information";

    /// <summary>
    /// Theme key from <see cref="AppTheme.All"/> — `dark-pro` is the first-run default.
    /// </summary>
    public string ThemeName { get; set; } = "dark-pro";

    /// <summary>
    /// The suite-wide theme this app last acted on — see <see cref="ApplySuite"/>.
    /// </summary>
    public string SuiteThemeSeen { get; set; } = "";

    /// <summary>
    /// Accent pick ("" = theme default).
    /// </summary>
    public string ThemeAccent { get; set; } = "";

    /// <summary>Left sidebar collapsed to an icon rail (persisted across restarts).</summary>
    public bool SidebarCollapsed { get; set; }

    /// <summary>Speed display unit: "mph" or "kmh". Default mph.</summary>
    public string SpeedUnit { get; set; } = "mph";

    /// <summary>Temperature display unit: "f" or "c". Default Fahrenheit.</summary>
    public string TempUnit { get; set; } = "f";

    /// <summary>
    /// Named saved layout presets, user-defined. A preset holds per-tile
    /// <see cref="TileRect"/> placement/size.
    /// </summary>
    public Dictionary<string, LayoutPreset> LayoutPresets { get; set; } = new();

    /// <summary>
    /// Which tile ids were collapsed when the app last exited, so the layout
    /// restores on next launch.
    /// </summary>
    public Dictionary<string, bool> CollapsedSections { get; set; } = new();

    /// <summary>
    /// Race-plan rules the engineer watches this driver against, keyed by GameId.
    /// </summary>
    public Dictionary<string, RaceRules> RaceRulesByGame { get; set; } = new();

    // ----- Strategy -----

    /// <summary>Default strategy mode.</summary>
    public string StrategyMode { get; set; } = VoiceKeys.DefaultStrategyMode;

    /// <summary>Default replan policy stamped per session — "ask" / "auto" / "manual". Default "ask".</summary>
    public string StrategyReplanPolicy { get; set; } = VoiceKeys.PolicyAsk;

    /// <summary>
    /// Whether the engineer speaks strategy advisories (pit-now / window / box-coming /
    /// undercut / overcut) over voice. On top of the global VoiceCalls mute. Default ON.
    /// </summary>
    public bool SpeakStrategyAdvisories { get; set; } = true;

    /// <summary>
    /// How strongly a race-control notice suppresses an untaken action's engineer call:
    /// <c>"off"</c>, <c>"inform"</c> or <c>"caution"</c>.
    /// </summary>
    public string StrategyCautionPolicy { get; set; } = VoiceKeys.CautionCaution;

    // ----- Stint-plan sim engine -----

    /// <summary>The stint-plan sim's AdvisoryRead/Undercut/Overcut tuning and experiment.</summary>
    public StintPlanSettings StintPlan { get; set; } = new();

    /// <summary>The Race Setup panel's knobs — which source backs the panel, who drives the stint-plan, and the tyre-window/window-gap/first-stop thresholds its Stop planner reads.</summary>
    public RaceSetupSettings RaceSetup { get; set; } = new();

    /// <summary>
    /// Last-saved bounds for each detached tile window, keyed by tile id, so
    /// re-popping a tile reopens it where it was.
    /// </summary>
    public Dictionary<string, PopoutGeometry> PopoutGeometry { get; set; } = new();

    /// <summary>
    /// Never throws for a missing or broken file. It returns defaults with the suite settings
    /// overlaid instead, and only logs the error.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            // Load always reads DefaultPath, never a path override. The instance it returns is
            // built by the JSON constructor, so a later Save writes back to DefaultPath as well.
            if (File.Exists(DefaultPath))
            {
                // ?? new AppSettings() guards against `null` — `JsonSerializer.Deserialize`
                // can return null per its own signature (e.g. the file holds a literal
                // `null` token); without this, `.MigrateVoice()` right below would NRE on it.
                var fromFile = (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(DefaultPath)) ?? new AppSettings())
                    .MigrateVoice();
                // MigrateVoice runs before ApplySuite. An exception in either step is caught below
                // and falls through to fresh defaults, which drops the whole file for this
                // session.
                return fromFile.ApplySuite(SuiteSettings.Load());
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("[settings] load failed: " + ex.Message); }
        // Reached when the file is missing or could not be read or parsed. The suite overlay is
        // applied here too, so suite values win either way.
        return new AppSettings().ApplySuite(SuiteSettings.Load());
    }

    /// <summary>
    /// One-shot voice migration: a stored legacy Pocket TTS default voice is moved to
    /// the current default, then <see cref="DeveloperVoiceDefaulted"/> is set so this
    /// runs only once.
    /// </summary>
    public AppSettings MigrateVoice()
    {
        // The flag is checked first so a user who later picks the legacy voice on purpose keeps
        // it.
        if (DeveloperVoiceDefaulted) return this;
        if (PocketVoice == VoiceKeys.LegacyPocketDefault) PocketVoice = VoiceKeys.DefaultPocketVoice;
        DeveloperVoiceDefaulted = true;
        return this;
    }

    /// <summary>
    /// Overlay the suite-wide settings onto this app's settings. Only values the suite
    /// actually holds are applied. A suite theme is acted on only when it differs from
    /// <see cref="SuiteThemeSeen"/>, so an unrelated suite change leaves the local theme
    /// pick alone.
    /// </summary>
    public AppSettings ApplySuite(SuiteSettingsData d)
    {
        // A null suite value means the suite holds no opinion, so the local value stays as it is.
        if (d.AutoDetectGame is bool autoDetect)
        {
            AutoDetect = autoDetect;
        }

        // An empty suite game id is treated as unset and never clears the local GameId.
        if (!string.IsNullOrEmpty(d.GameId))
        {
            GameId = d.GameId;
        }

        if (d.VoiceEnabled is bool voice)
        {
            VoiceCalls = voice;
        }

        // Only these exact lower-case spellings are taken. Anything else in the suite file leaves
        // the local unit unchanged.
        if (d.SpeedUnit is "mph" or "kmh") SpeedUnit = d.SpeedUnit!;
        if (d.TempUnit is "c" or "f") TempUnit = d.TempUnit!;

        if (d.MinimiseOnClose is bool m) MinimizeToTray = m;

        if (d.Theme is { } suiteTheme
            && Talredex.Telemetry.SuiteSettings.Themes.Contains(suiteTheme)
            && suiteTheme != SuiteThemeSeen)
        {
            // The theme is recorded as seen before ThemeName is changed. The same suite theme is
            // then skipped on later loads, so a local theme picked afterwards survives restarts.
            SuiteThemeSeen = suiteTheme;
            ThemeName = suiteTheme;
        }

        return this;
    }

    public void Save()
    {
        try
        {
            // Creates the data root on first save. The backup lookup and the write below both need
            // the directory to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path_)!);
            if (File.Exists(Path_))
            {
                // Rolling backup of the prior settings.json before overwriting, so the most
                // recent saves are preserved if an edit produces invalid JSON. Only the
                // newest backups are kept.
                var isoStamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The stamp has one-second resolution, so two saves within the same second share
                // one backup name, and the copy overwrites it.
                var backupPathOnly = Path.Combine(Path.GetDirectoryName(Path_)!, $"settings.json.bak_{isoStamp}");
                // A failed backup must not block the save itself, so the error is swallowed and
                // the write still goes ahead.
                try { File.Copy(Path_, backupPathOnly, overwrite: true); } catch { /* ignore */ }
                // The yyyyMMdd_HHmmss stamp sorts by text in time order, so descending order puts
                // the newest first. The backup just made is counted, so seven remain, the new one
                // included.
                foreach (var oldBackup in Directory.GetFiles(Path.GetDirectoryName(Path_)!, "settings.json.bak_*")
                             .OrderByDescending(f => f)
                             .Skip(7))
                {
                    try { File.Delete(oldBackup); } catch { /* ignore */ }
                }
            }
            // The write happens only after the backup step, so the backups hold the content from
            // before this save.
            File.WriteAllText(Path_, JsonSerializer.Serialize(this, _json));
        }
        catch (Exception ex) { Console.Error.WriteLine("[settings] save failed: " + ex.Message); }
    }

    /// <summary>
    /// Indented output keeps settings.json readable for the hand edits the backups guard against.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
    };
}
