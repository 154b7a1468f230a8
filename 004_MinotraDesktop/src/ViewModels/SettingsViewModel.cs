/*
 * Backs the settings screen. The constructor copies each value from AppServices.Settings straight
 * into its backing field, so loading saves nothing. After that, each setter that sees a real
 * change writes the new value into Settings, pushes it to the live service that uses it, and
 * saves. Voice choice works in layers: the engine picks a voice list, the list is grouped by
 * country, and the chosen voice id is stored separately for each engine. Two DispatcherTimers poll
 * state: one every 400 ms mirrors voice-engine and LLM install progress, and the other every 100
 * ms shows the microphone level while a clip records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
#pragma warning disable CA1416
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Minotra.Desktop.Hosting;
using Minotra.Desktop.Services;
using Telemetry.Core;
using Talredex.Telemetry.Hub;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// The setters treat a false result from Set as "unchanged" and return early. That is why
/// re-selecting the current value never saves again or restarts anything.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// This is the shared service container. Every setter writes through it, and the fields below
    /// only mirror what it holds.
    /// </summary>
    private readonly AppServices _services;

    /// <summary>All selectable titles, with "No game" first.</summary>
    public IReadOnlyList<GameOption> Games { get; } = BuildGames();

    /// <summary>The installed theme variants for the picker.</summary>
    public IReadOnlyList<string> Themes { get; } = ThemeService.Supported;

    /// <summary>
    /// The same three engine values are compared in ApplyVoice, ReloadVoices, EnsureVoiceIfNeeded
    /// and WatchVoiceInstall, so a new engine needs a branch in each of those.
    /// </summary>
    public IReadOnlyList<string> VoiceEngines { get; } = [alz.asu.@do(), alz.asu.dO(), alz.asu.Ei()];

    /// <summary>
    /// The constructor keeps a stored delivery only when it equals the second or third entry here,
    /// and otherwise falls back to the first entry.
    /// </summary>
    public IReadOnlyList<string> VoiceDeliveries { get; } = [alz.asu.Ee(), alz.asu.du(), alz.asu.dU()];

    /// <summary>Whether the flat game selector applies.</summary>
    public bool GameControlsEnabled => !_services.Hub.IsHostManaged;

    /// <summary>
    /// This reads the same host-managed flag as GameControlsEnabled, so the note and the enabled
    /// state always agree.
    /// </summary>
    public string GameControlsNote => _services.Hub.IsHostManaged
        ? alz.asu.aew()
        : alz.asu.aeW();

    private bool _autoDetect;

    public bool AutoDetect
    {
        get => _autoDetect;
        set
        {
            // The live hub gets the value at once. The same value also goes into Settings, which
            // the constructor reads on the next start.
            if (!Set(ref _autoDetect, value, alz.asu.aeX()))
            {
                return;
            }
            _services.Hub.AutoDetect = value;
            _services.Settings.AutoDetect = value;
            _services.Settings.Save();
        }
    }

    private GameOption _selectedGame;

    public GameOption SelectedGame
    {
        get => _selectedGame;
        set
        {
            // A null value from the binding is dropped, so it never overwrites the stored game.
            if (value is null || !Set(ref _selectedGame, value, alz.asu.aCL()))
            {
                return;
            }
            // The first Games entry is built with the id tested here and is stored as alz.asu.I().
            // The constructor maps that stored value back to Games[0], so choosing the first entry
            // and reopening returns the same option.
            _services.Settings.GameId = value.Id == alz.asu.ach()
                ? alz.asu.I()
                : value.Id;
            _services.Settings.Save();
        }
    }

    private string _theme;

    public string Theme
    {
        get => _theme;
        set
        {
            if (value is null || !Set(ref _theme, value, alz.asu.aex()))
            {
                return;
            }
            // The theme is applied but not saved here. The ThemeChanged handler set in the
            // constructor updates _theme through Set, so a theme changed elsewhere moves the
            // picker, and an echo of this change is a no-op.
            _services.Theme.Apply(value);
        }
    }
    public IReadOnlyList<string> SpeedUnits { get; } = [alz.asu.Eg(), alz.asu.El()];
    public IReadOnlyList<string> TempUnits { get; } = [alz.asu.EH(), alz.asu.EM()];

    /// <summary>
    /// These defaults are the first entry of SpeedUnits and TempUnits. The constructor turns any
    /// stored unit other than the second entry back into the first.
    /// </summary>
    private string _speedUnit = alz.asu.Eg();
    private string _tempUnit = alz.asu.EH();

    public string SpeedUnit
    {
        get => _speedUnit;
        set
        {
            if (value is null || !Set(ref _speedUnit, value, alz.asu.aeY()))
            {
                return;
            }
            _services.Settings.SpeedUnit = value;
            _services.Settings.Save();
        }
    }

    public string TempUnit
    {
        get => _tempUnit;
        set
        {
            if (value is null || !Set(ref _tempUnit, value, alz.asu.aey()))
            {
                return;
            }
            _services.Settings.TempUnit = value;
            _services.Settings.Save();
        }
    }

    private string _portText;

    public string PortText
    {
        get => _portText;
        // This only holds the typed text. Nothing is parsed or saved until SavePort, which puts
        // the stored port back into this text when the input is invalid.
        set => Set(ref _portText, value, alz.asu.aeZ());
    }

    private bool _minimizeToTray;

    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set
        {
            if (!Set(ref _minimizeToTray, value, alz.asu.aez()))
            {
                return;
            }
            _services.Settings.MinimizeToTray = value;
            _services.Settings.Save();
        }
    }

    private bool _voiceCalls;

    public bool VoiceCalls
    {
        get => _voiceCalls;
        set
        {
            if (!Set(ref _voiceCalls, value, alz.asu.aFA()))
            {
                return;
            }
            _services.Settings.VoiceCalls = value;
            // The live speaker is switched before Save is called, so calls start or stop at once.
            _services.Speaker.Enabled = value;
            _services.Settings.Save();
        }
    }

    private bool _radioEffect;

    /// <summary>The old-radio colouring on the spoken calls.</summary>
    public bool RadioEffect
    {
        get => _radioEffect;
        set
        {
            if (!Set(ref _radioEffect, value, alz.asu.aFa()))
            {
                return;
            }
            _services.Settings.RadioEffect = value;
            // RadioFx.Enabled is static state shared with the speech output, not a per-instance
            // setting.
            RadioFx.Enabled = value;
            _services.Settings.Save();
        }
    }

    private string _voiceEngine;

    public string VoiceEngine
    {
        get => _voiceEngine;
        set
        {
            // Set has already stored _voiceEngine, which matters because every call below reads
            // VoiceEngine to choose its branch.
            if (value is null || !Set(ref _voiceEngine, value, alz.asu.aFB()))
            {
                return;
            }
            _services.Settings.VoiceEngine = value;
            // The speaker learns the engine before VoiceStatusText is read, so the status shown
            // belongs to the new engine.
            _services.Speaker.VoiceEngine = value;
            _services.Settings.Save();
            VoiceStatus = _services.Speaker.VoiceStatusText;
            // ReloadVoices runs first so the list, the countries and the restored per-engine voice
            // are in place before any download starts for the new engine.
            ReloadVoices();
            EnsureVoiceIfNeeded();
            Raise(alz.asu.aFb());
        }
    }

    /// <summary>
    /// This is replaced by the constructor's ReloadVoices once the stored engine is known.
    /// </summary>
    private IReadOnlyList<VoiceOption> _currentVoices = KokoroEngine.Voices;

    /// <summary>Voices offered by the active engine: the built-ins, or every installed System.Speech voice.</summary>
    public IReadOnlyList<VoiceOption> CurrentVoices
    {
        get => _currentVoices;
        private set
        {
            // This compares list instances, not contents, so assigning the same list instance
            // raises no notification.
            if (ReferenceEquals(_currentVoices, value))
            {
                return;
            }
            _currentVoices = value;
            Raise(alz.asu.aFC());
        }
    }

    private IReadOnlyList<string> _voiceCountries = Array.Empty<string>();

    /// <summary>Languages with a voice, for a short first step over a long voice list.</summary>
    public IReadOnlyList<string> VoiceCountries
    {
        get => _voiceCountries;
        // There is no notification here. ReloadVoices calls Raise right after it assigns this
        // property.
        private set => _voiceCountries = value;
    }

    private string? _selectedCountry;

    /// <summary>The selected country. Changing it rebuilds the voices shown for it.</summary>
    public string SelectedCountry
    {
        get => _selectedCountry!;
        set
        {
            if (value is null || !Set(ref _selectedCountry, value, alz.asu.aFc()))
            {
                return;
            }
            // The voices are filtered again for the picked country. If the voice last applied is
            // not among them, the first voice of that country is applied. For example, picking a
            // country that lacks the current voice switches to CountryVoices[0].
            CountryVoices = CurrentVoices.Where(v => v.Country == value)
                .ToList();
            if (!CountryVoices.Any(v => v.Id == _voiceId))
            {
                ApplyVoice(CountryVoices[0]);
            }
        }
    }

    private IReadOnlyList<VoiceOption> _countryVoices = KokoroEngine.Voices;

    /// <summary>CurrentVoices narrowed to the selected country. This is what the voice list binds.</summary>
    public IReadOnlyList<VoiceOption> CountryVoices
    {
        get => _countryVoices;
        private set
        {
            if (ReferenceEquals(_countryVoices, value))
            {
                return;
            }
            _countryVoices = value;
            Raise(alz.asu.aFD());
        }
    }

    private VoiceOption? _selectedVoice;
    /// <summary>
    /// This is the id of the voice last applied. PreviewVoice passes null instead of it while its
    /// length is 0.
    /// </summary>
    private string _voiceId = alz.asu.I();
    /// <summary>
    /// This is true only around the constructor's ReloadVoices call, and EnsureVoiceIfNeeded
    /// returns early while it is set.
    /// </summary>
    private bool _loading;

    public VoiceOption SelectedVoice
    {
        get => _selectedVoice!;
        set
        {
            if (value is null || !Set(ref _selectedVoice, value, alz.asu.aeU()))
            {
                return;
            }
            // ApplyVoice stores and pushes the id, so the speaker changes voice as soon as the
            // picker does.
            ApplyVoice(value);
        }
    }

    /// <summary>
    /// The id is written to the settings field of the current engine only. ReloadVoices reads the
    /// same per-engine field, so switching engines and back restores each engine's own last voice.
    /// Any engine value matching neither test uses the Sapi fields.
    /// </summary>
    private void ApplyVoice(VoiceOption voice)
    {
        _voiceId = voice.Id;
        if (VoiceEngine == alz.asu.dO())
        {
            _services.Settings.KokoroVoice = voice.Id;
            _services.Speaker.KokoroVoice = voice.Id;
        }
        else if (VoiceEngine == alz.asu.@do())
        {
            _services.Settings.PocketVoice = voice.Id;
            _services.Speaker.PocketVoice = voice.Id;
        }
        else
        {
            _services.Settings.SapiVoice = voice.Id;
            _services.Speaker.SapiVoice = voice.Id;
        }
        _services.Settings.Save();
        // Status is re-read after the speaker has the new voice, so it describes that voice.
        VoiceStatus = _services.Speaker.VoiceStatusText;
    }

    private void EnsureVoiceIfNeeded()
    {
        var engine = VoiceEngine;
        // && binds tighter than ||, so this returns when the engine is neither downloadable
        // engine, or when loading is in progress.
        if (engine != alz.asu.dO() && engine != alz.asu.@do() || _loading)
        {
            return;
        }
        // The task is discarded, so the setter returns at once while the engine gets ready in the
        // background.
        _ = EnsureVoiceAsync();
    }

    /// <summary>
    /// The status is polled once a second until the engine reports ready. Task.WhenAny does not
    /// rethrow a fault from ensure, so a failed start simply ends the loop.
    /// </summary>
    private async Task EnsureVoiceAsync()
    {
        if (VoiceEngine == alz.asu.@do())
        {
            // When the other engine is chosen, Kokoro is also warmed on the thread pool in
            // parallel, and that task is not awaited.
            _ = Task.Run(_services.Kokoro.EnsureReadyAsync);
        }
        // Task.Run moves the Pocket start-up off the UI thread. The Kokoro path is called directly
        // on the current thread.
        var ensure = VoiceEngine == alz.asu.@do() ? Task.Run(_services.Pocket.EnsureReadyAsync) : _services.Kokoro.EnsureReadyAsync();
        while (!ensure.IsCompleted)
        {
            VoiceStatus = _services.Speaker.VoiceStatusText;
            await Task.WhenAny(ensure, Task.Delay(1000));
        }
        // The engine is read again because the user may have switched engines during the wait. The
        // final status is only written if a downloadable engine is still selected.
        var chosen = VoiceEngine;
        if (chosen == alz.asu.dO() || chosen == alz.asu.@do())
        {
            VoiceStatus = _services.Speaker.VoiceStatusText;
        }
    }

    /// <summary>
    /// This rebuilds everything that depends on the engine, in order: voice list, hint, per-role
    /// voice lists, countries, selected voice, and finally the country and its narrowed list.
    /// </summary>
    private void ReloadVoices()
    {
        // Both speech engines: the installed System.Speech voices and the downloaded local models.
        var voices = VoiceEngine switch
        {
            var engine when engine == alz.asu.dO() => KokoroEngine.Voices,
            var engine when engine == alz.asu.@do() => KokoroEngine.PocketVoices,
            var engine when engine == alz.asu.Ei() => WindowsVoiceCatalog.Installed(),
            _ => KokoroEngine.Voices
        };
        // This must be set before LoadRoleVoices, which hands CurrentVoices to every role row.
        CurrentVoices = voices;
        VoicePickerHint = VoiceEngine switch
        {
            var engine when engine == alz.asu.Ei() => alz.asu.aFd(),
            var engine when engine == alz.asu.@do() => alz.asu.aFE(),
            _ => alz.asu.aFe()
        };
        LoadRoleVoices();
        // Distinct keeps the first-seen order, so countries appear in the order their first voice
        // appears in the list.
        VoiceCountries = voices.Select(v => v.Country).Distinct().ToList();
        Raise(alz.asu.aFF());

        // When no voice is installed, the narrowed list is emptied and the previous selection is
        // left untouched.
        if (CurrentVoices.Count == 0)
        {
            CountryVoices = Array.Empty<VoiceOption>();
            return;
        }

        var chosenId = VoiceEngine switch
        {
            var engine when engine == alz.asu.dO() => _services.Settings.KokoroVoice,
            var engine when engine == alz.asu.@do() => _services.Settings.PocketVoice,
            _ => _services.Settings.SapiVoice
        };
        // A stored id that is no longer offered falls back to the first voice. For example, an
        // uninstalled Sapi voice becomes CurrentVoices[0].
        var chosen = CurrentVoices.FirstOrDefault(v => v.Id == chosenId) ?? CurrentVoices[0];
        // The assignment happens only on a real difference, because the SelectedVoice setter saves
        // settings and pushes the voice to the speaker.
        if (_selectedVoice is null || _selectedVoice.Id != chosen.Id)
        {
            SelectedVoice = chosen;
        }

        // This writes the backing field rather than the SelectedCountry setter, which would filter
        // again and could apply a different voice. The notification is raised by hand instead.
        if (_selectedCountry != _selectedVoice!.Country)
        {
            _selectedCountry = _selectedVoice.Country;
            Raise(alz.asu.aFc());
        }
        // This is rebuilt on every call, so a new engine's voices appear even when the country
        // name is unchanged.
        CountryVoices = CurrentVoices.Where(v => v.Country == _selectedVoice.Country).ToList();
    }

    private string _voicePickerHint = alz.asu.I();

    public string VoicePickerHint
    {
        get => _voicePickerHint;
        private set => Set(ref _voicePickerHint, value, alz.asu.aFf());
    }

    private bool _generatedLines;

    public bool GeneratedLines
    {
        get => _generatedLines;
        set
        {
            if (!Set(ref _generatedLines, value, alz.asu.aFG()))
            {
                return;
            }
            // The flag is stored as one of two setting values. The constructor treats only the
            // first of them as on.
            _services.Settings.EngineerLines = value ? alz.asu.dn() : alz.asu.EJ();
            _services.Speaker.EngineerLines = _services.Settings.EngineerLines;
            _services.Settings.Save();
            // Writer can be null. In that case the status shows alz.asu.I().
            LlmStatus = _services.Speaker.Writer?.LastStatus ?? alz.asu.I();
        }
    }

    private bool _llmManaged;

    public bool LlmManaged
    {
        get => _llmManaged;
        set
        {
            if (!Set(ref _llmManaged, value, alz.asu.aFg()))
            {
                return;
            }
            // A dependent property name is raised before the save and routing steps.
            Raise(alz.asu.aFH());
            _services.Settings.LlmManaged = value;
            _services.Settings.Save();
            // Routing is reapplied after Settings holds the new mode, and the managed engine
            // starts warming only when the mode is switched on.
            _services.ApplyLlmRouting();
            if (value)
            {
                _ = WarmLlmAsync();
            }
            // LlmPresentation picks the status source that matches the mode just set.
            LlmStatus = LlmPresentation();
        }
    }

    private string _llmEndpoint;

    public string LlmEndpoint
    {
        get => _llmEndpoint;
        set
        {
            // The value is trimmed before Set compares it, so " x " and "x" count as the same
            // value, and only the trimmed text is stored.
            if (value is null || !Set(ref _llmEndpoint, value.Trim(), alz.asu.aFh()))
            {
                return;
            }
            _services.Settings.LlmEndpoint = _llmEndpoint;
            _services.ApplyLlmRouting();
            _services.Settings.Save();
        }
    }

    private string _llmModel;

    public string LlmModel
    {
        get => _llmModel;
        set
        {
            if (value is null || !Set(ref _llmModel, value.Trim(), alz.asu.aFI()))
            {
                return;
            }
            _services.Settings.LlmModel = _llmModel;
            _services.ApplyLlmRouting();
            _services.Settings.Save();
            LlmStatus = LlmPresentation();
        }
    }

    private string _llmStatus = alz.asu.I();

    public string LlmStatus
    {
        get => _llmStatus;
        private set => Set(ref _llmStatus, value, alz.asu.aFi());
    }

    private string _llmTestResult = alz.asu.I();

    public string LlmTestResult
    {
        get => _llmTestResult;
        private set => Set(ref _llmTestResult, value, alz.asu.aFJ());
    }

    /// <summary>Sends the same style of request a race callout would, and says what came back.</summary>
    public async Task TestLlmAsync()
    {
        // The checks run in order: no writer, a managed engine still loading (this starts warming
        // and returns), then the own-server mode with no model name. Only after all three does a
        // request go out.
        var writer = _services.Speaker.Writer;
        if (writer is null)
        {
            LlmTestResult = alz.asu.aLg();
            return;
        }
        // Routing is reapplied first, as each LLM setter does after changing settings.
        _services.ApplyLlmRouting();
        if (LlmManaged && !_services.Llm.IsReady)
        {
            LlmTestResult = alz.asu.aLH() + _services.Llm.Status;
            _ = WarmLlmAsync();
            return;
        }
        if (!LlmManaged && string.IsNullOrWhiteSpace(writer.Model))
        {
            LlmTestResult = alz.asu.aLh();
            return;
        }
        var request = new CallRequest(alz.asu.eA(), alz.asu.aLI(), alz.asu.aLi(), alz.asu.aLJ(), Array.Empty<string>(), alz.asu.I(), alz.asu.I(), false);
        // A progress message shows while the request runs.
        LlmTestResult = alz.asu.aLj();
        var stopwatch = Stopwatch.StartNew();
        // The request runs on the thread pool with a 60-second limit, so the screen stays
        // responsive while it waits.
        var text = await Task.Run(() => writer.TryWrite(request,
            TimeSpan.FromSeconds(60), true));
        var took = stopwatch.Elapsed.TotalSeconds;
        // A null reply counts as failure and reports writer.LastStatus. Either way the elapsed
        // seconds from the stopwatch are included.
        LlmTestResult = text is not null
            ? alz.asu.aLK() + took.ToString(alz.asu.Ho()) + alz.asu.aLk() + text + alz.asu.rA()
            : alz.asu.aLL() + took.ToString(alz.asu.Ho()) + alz.asu.aLl() + writer.LastStatus;
        // A successful reply is also spoken through the Engineer role, so the voice path is
        // exercised too.
        if (text is not null)
        {
            _services.Speaker.Preview(text, RadioRole.Engineer, null, null);
        }
        // The status is refreshed because the request may have changed the writer's LastStatus.
        LlmStatus = LlmPresentation();
    }

    /// <summary>The status line for either path.</summary>
    private string LlmPresentation() => LlmManaged
        ? _services.Llm.Status
        : _services.Speaker.Writer?.LastStatus ?? alz.asu.I();

    /// <summary>Brings the managed engine up, showing its status while it loads.</summary>
    private async Task WarmLlmAsync(Task? running = null)
    {
        // A caller can pass a task that is already running, as LlmDevice does with RestartAsync.
        // Otherwise EnsureReadyAsync starts one. The status is polled once a second until the task
        // completes.
        var download = running ?? _services.Llm.EnsureReadyAsync();
        while (!download.IsCompleted)
        {
            LlmStatus = _services.Llm.Status;
            await Task.WhenAny(download, Task.Delay(1000));
        }
        // The last line comes from LlmPresentation because the mode may have changed during the
        // wait.
        LlmStatus = LlmPresentation();
    }

    /// <summary>
    /// The constructor keeps a stored level only when it equals the first or third entry, and
    /// otherwise falls back to the middle one.
    /// </summary>
    public string[] ChattinessLevels { get; } = [alz.asu.FO(), alz.asu.dU(), alz.asu.Fo()];

    /// <summary>
    /// This is created and started by StartWatchingEngine, which the constructor calls.
    /// </summary>
    private DispatcherTimer? _engineTimer;

    /// <summary>
    /// The voice and LLM install fields come in matching triples, and only WatchVoiceInstall sets
    /// them.
    /// </summary>
    private bool _voiceInstalling;
    private double _voiceInstallPercent;
    private bool _voiceInstallIndeterminate;
    private bool _llmInstalling;
    private double _llmInstallPercent;
    private bool _llmInstallIndeterminate;

    /// <summary>True while the chosen voice engine is downloading or starting.</summary>
    public bool VoiceInstalling
    {
        get => _voiceInstalling;
        private set => Set(ref _voiceInstalling, value, alz.asu.aFj());
    }

    public double VoiceInstallPercent
    {
        get => _voiceInstallPercent;
        private set => Set(ref _voiceInstallPercent, value, alz.asu.aFK());
    }

    public bool VoiceInstallIndeterminate
    {
        get => _voiceInstallIndeterminate;
        private set => Set(ref _voiceInstallIndeterminate, value, alz.asu.aFk());
    }

    public bool LlmInstalling
    {
        get => _llmInstalling;
        private set => Set(ref _llmInstalling, value, alz.asu.aFL());
    }

    public double LlmInstallPercent
    {
        get => _llmInstallPercent;
        private set => Set(ref _llmInstallPercent, value, alz.asu.aFl());
    }

    public bool LlmInstallIndeterminate
    {
        get => _llmInstallIndeterminate;
        private set => Set(ref _llmInstallIndeterminate, value, alz.asu.aFM());
    }

    public string[] LlmDevices { get; } = [alz.asu.Ed(), alz.asu.aFN(), alz.asu.aFn()];

    private string _llmDevice = alz.asu.Ed();

    public string LlmDevice
    {
        get => _llmDevice;
        set
        {
            // The displayed choice is mapped to a stored setting value, and the constructor maps
            // it back. Any unrecognised value becomes the first entry in both directions.
            if (value is null || !Set(ref _llmDevice, value, alz.asu.aFm()))
            {
                return;
            }
            var setting = value switch
            {
                var current when current == alz.asu.aFN() => alz.asu.Ej(),
                var current when current == alz.asu.aFn() => alz.asu.EK(),
                _ => alz.asu.Ed()
            };
            _services.Settings.LlmDevice = setting;
            _services.Settings.Save();
            _services.Llm.Device = setting;
            if (LlmManaged)
            {
                // The restart runs on the thread pool and is handed to WarmLlmAsync, so its status
                // shows while the engine comes back. This only happens when the managed engine is
                // in use.
                _ = WarmLlmAsync(Task.Run(_services.Llm.RestartAsync));
            }
        }
    }

    public bool ShowOwnServer => !LlmManaged;

    private string _recordedMoods = alz.asu.I();

    /// <summary>
    /// The emotions a custom voice has a clip for. Computed from the folder
    /// so recording a new one shows up without anything else being touched.
    /// </summary>
    public string RecordedMoods
    {
        get => _recordedMoods;
        private set => Set(ref _recordedMoods, value, alz.asu.aFO());
    }

    /// <summary>
    /// This is true only for the engine whose install state WatchVoiceInstall reads from
    /// _services.Pocket, and that service also owns CustomVoiceDir.
    /// </summary>
    public bool ShowMyVoice => VoiceEngine == alz.asu.@do();

    /// <summary>
    /// This counts watch ticks. Ticks 0, 5, 10 and so on refresh the recordings summary, which is
    /// about every 2 s at the 400 ms interval.
    /// </summary>
    private int _ticks;

    private void StartWatchingEngine()
    {
        _engineTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _engineTimer.Tick += (_, _) => WatchVoiceInstall();
        _engineTimer.Start();
        // The first check runs at once, so the screen does not wait 400 ms to show install state.
        WatchVoiceInstall();
    }

    private void WatchVoiceInstall()
    {
        // The cast gives the switch a common type. The third engine has no install progress and
        // gives null.
        var engine = VoiceEngine switch
        {
            var current when current == alz.asu.@do() => (IInstallProgress)_services.Pocket,
            var current when current == alz.asu.dO() => _services.Kokoro,
            _ => null
        };
        var installing = engine?.IsInstalling == true;
        // The update also runs while VoiceInstalling is still true, which gives one final pass
        // after the install ends. That pass writes the last percent (0 when no fraction is known)
        // and status before the flag is cleared.
        if (installing || VoiceInstalling)
        {
            // The bar is indeterminate only while installing with no known fraction. Example: a
            // fraction of 0.42 shows as 42.
            VoiceInstallIndeterminate = installing && engine!.InstallFraction is null;
            VoiceInstallPercent = (engine?.InstallFraction ?? 0) * 100;
            // The engine's own words, so a slow download reads as progress rather than a stall.
            VoiceStatus = _services.Speaker.VoiceStatusText;
        }
        VoiceInstalling = installing;

        // LLM install progress counts only when the managed engine is in use.
        var llmInstalling = LlmManaged && _services.Llm.IsInstalling;
        if (llmInstalling || LlmInstalling)
        {
            LlmInstallIndeterminate = llmInstalling && _services.Llm.InstallFraction is null;
            LlmInstallPercent = (_services.Llm.InstallFraction ?? 0) * 100;
            LlmStatus = _services.Llm.Status;
        }
        LlmInstalling = llmInstalling;

        // The folder check is a disk read, so it runs on every fifth tick only.
        if (_ticks++ % 5 == 0)
        {
            RefreshRecordingsInfo();
        }
    }

    /// <summary>
    /// Each mood is written with a marker that says whether its clip file exists: the lowercased
    /// mood name plus a fixed suffix inside CustomVoiceDir. Any I/O error blanks the summary
    /// instead of throwing from the timer.
    /// </summary>
    private void RefreshRecordingsInfo()
    {
        try
        {
            var dir = _services.Pocket.CustomVoiceDir;
            RecordedMoods = string.Join(alz.asu.aFo(), CoachStyle.Moods.Select(mood
                => mood + alz.asu.bc() + (File.Exists(Path.Combine(dir, mood.ToLowerInvariant() + alz.asu.aIG()))
                    ? alz.asu.aLf() : alz.asu.fm())));
        }
        catch
        {
            RecordedMoods = alz.asu.I();
        }
    }

    /// <summary>
    /// Opens the folder in Explorer so a line someone recorded can be
    /// deleted or replaced, without asking them to find an application data path.
    /// </summary>
    public void OpenVoiceFolder()
    {
        try
        {
            // The folder is created first so the shell is never asked to open a path that does not
            // exist. Any failure is ignored.
            Directory.CreateDirectory(_services.Pocket.CustomVoiceDir);
            Process.Start(new ProcessStartInfo(alz.asu.aal(), _services.Pocket.CustomVoiceDir) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private IReadOnlyList<VoiceRecordingRow>? _voiceRows;
    private IReadOnlyList<VoiceRecordingRow>? _roleVoiceRows;

    /// <summary>
    /// Both row lists are built on first read and then cached. Building them reads each clip file
    /// from disk.
    /// </summary>
    public IReadOnlyList<VoiceRecordingRow> VoiceRows => _voiceRows ??= Rows(CoachStyle.Moods);

    public IReadOnlyList<VoiceRecordingRow> RoleVoiceRows => _roleVoiceRows ??= Rows(VoiceRecordingRow.Roles);

    private IReadOnlyList<VoiceRecordingRow> Rows(IEnumerable<string> lines)
    {
        // Each row starts with an empty status, and RefreshRow fills it from the file straight
        // away.
        var list = lines.Select(line => new VoiceRecordingRow(line, VoiceRecordingRow.ScriptFor(line), alz.asu.I())).ToList();
        foreach (var row in list)
        {
            RefreshRow(row);
        }
        return list;
    }

    private string FilePath(VoiceRecordingRow row) => Path.Combine(_services.Pocket.CustomVoiceDir, row.FileName);

    private void RefreshRow(VoiceRecordingRow row)
    {
        try
        {
            var file = new FileInfo(FilePath(row));
            row.HasClip = file.Exists;
            // The length assumes the 44-byte WAV header and 16-bit mono at 24000 Hz, the format
            // ToggleRecord writes. Example: 480044 bytes gives 480000 / 2 / 24000 = 10 s. Math.Max
            // keeps a file shorter than its header at 0.
            row.Status = file.Exists
                ? alz.asu.aFQ() + file.LastWriteTime.ToString(alz.asu.cg()) + alz.asu.Ft()
                    + (Math.Max(0L, file.Length - 44) / 2d / 24000d).ToString(alz.asu.BZ()) + alz.asu.FQ()
                : row.Mood == alz.asu.GR() ? alz.asu.aFp() : alz.asu.aFP();
        }
        catch
        {
            // After an error, only HasClip is cleared and the previous status text stays.
            row.HasClip = false;
        }
    }

    private MicRecorder? _recorder;
    private VoiceRecordingRow? _recordingRow;
    private DispatcherTimer? _levelTimer;
    private SoundPlayer? _player;

    /// <summary>
    /// Records one line, or ends the one in progress. Starting a new one ends the
    /// previous first, so ticking a second row's box stops the first rather than
    /// recording over it.
    /// </summary>
    public void ToggleRecord(VoiceRecordingRow row)
    {
        // The first phase ends any recording in progress. If the row passed in is the one that was
        // recording, the method stops there. Otherwise a new recording starts on that row.
        // Example: row A recording, click B gives A saved or refused and B recording; click A
        // again gives A finished and nothing new.
        var finished = _recordingRow;
        if (finished is not null)
        {
            // _recordingRow and _recorder are set and cleared together, so a recording row implies
            // a live recorder.
            var samples = _recorder!.Stop();
            _recorder.Dispose();
            _recorder = null;
            _levelTimer?.Stop();
            finished.IsRecording = false;
            finished.Level = 0;
            _recordingRow = null;
            // Silence and a clipped take are refused rather than saved, and why goes into the box.
            var verdict = VoiceClip.Check(samples, 24000);
            if (verdict.Good)
            {
                try
                {
                    // The cleaned take replaces any earlier file for this row.
                    VoiceClip.WriteWav(FilePath(finished),
                        VoiceClip.Clean(samples, 24000), 24000);
                    finished.HasClip = true;
                    finished.Status = verdict.Verdict + alz.asu.aFq();
                    RefreshRecordingsInfo();
                }
                catch (Exception ex)
                {
                    finished.Status = alz.asu.aFR() + ex.Message;
                }
            }
            else
            {
                // A refused take leaves the earlier file in place. The extra note is added only
                // when such a clip exists.
                finished.Status = verdict.Verdict + (finished.HasClip
                    ? alz.asu.aFr()
                    : alz.asu.I());
            }
            if (ReferenceEquals(finished, row))
            {
                return;
            }
        }
        try
        {
            // Any clip still playing is stopped before the microphone opens.
            _player?.Stop();
            _recorder = new MicRecorder();
            _recorder.Start();
            _recordingRow = row;
            row.IsRecording = true;
            row.Status = alz.asu.aFS();
            // One level timer is reused. Removing the handler before adding it keeps repeated
            // starts from attaching it twice.
            _levelTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _levelTimer.Tick -= OnRecordingTick;
            _levelTimer.Tick += OnRecordingTick;
            _levelTimer.Start();
        }
        catch (Exception ex)
        {
            // When starting fails, all recording state is reset, so the next toggle does not try
            // to stop a recorder that does not exist.
            _recorder?.Dispose();
            _recorder = null;
            _recordingRow = null;
            row.IsRecording = false;
            row.Status = ex.Message;
        }
    }

    private void OnRecordingTick(object? sender, EventArgs e)
    {
        // A tick that arrives after recording ended finds no recorder or row and does nothing.
        if (_recorder is not { } mic || _recordingRow is not { } row)
        {
            return;
        }
        // The level is capped at 100. Example: mic.Level 1.3 would give 130 and shows as 100.
        row.Level = Math.Min(100f, mic.Level * 100f);
        var seconds = mic.Length.TotalSeconds;
        // The hint depends on length: nothing added under 10 s, one note between 10 and 20 s,
        // another above 20 s.
        row.Status = alz.asu.aFs() + seconds.ToString(alz.asu.BZ()) + alz.asu.FQ()
            + (seconds < 10 ? alz.asu.I() : seconds > 20 ? alz.asu.aFt() : alz.asu.aFT());
        // At 40 s the take ends itself. ToggleRecord with the same row finishes it and returns
        // without starting another.
        if (seconds >= 40)
        {
            ToggleRecord(row);
        }
    }

    /// <summary>Plays the clip, whether just recorded or kept from before.</summary>
    public void PlayClip(VoiceRecordingRow row)
    {
        try
        {
            // The previous player is stopped so two clips never overlap. SoundPlayer.Play returns
            // at once and plays on its own thread.
            _player?.Stop();
            _player = new SoundPlayer(FilePath(row));
            _player.Play();
        }
        catch (Exception ex)
        {
            row.Status = alz.asu.aFU() + ex.Message;
        }
    }

    public void PreviewClip(VoiceRecordingRow row)
    {
        // The checks run from most basic to least: no clip and no file of that fixed name in the
        // folder, then no clip for this row, then not signed in.
        if (!row.HasClip && !File.Exists(Path.Combine(_services.Pocket.CustomVoiceDir, alz.asu.aFu())))
        {
            row.Status = alz.asu.aFV();
        }
        else if (!row.HasClip)
        {
            row.Status = alz.asu.aFv();
        }
        else if (!HfSignedIn)
        {
            row.Status = alz.asu.aFW();
        }

        // The same two mood values choose both the sample line and the radio role. Every other
        // mood uses the Engineer role.
        var sample = row.Mood switch
        {
            var current when current == alz.asu.Bj() => alz.asu.aFw(),
            var current when current == alz.asu.FR() => alz.asu.aFX(),
            _ => alz.asu.aFx()
        };
        var role = row.Mood switch
        {
            var current when current == alz.asu.Bj() => RadioRole.Spotter,
            var current when current == alz.asu.FR() => RadioRole.Strategist,
            _ => RadioRole.Engineer
        };
        _services.Speaker.Preview(sample, role, row.Mood, alz.asu.aFY());
    }

    public bool HfSignedIn
    {
        get
        {
            // A non-empty value in the first environment variable counts as signed in. Otherwise a
            // token file is looked for under a root taken from a second variable, or from a path
            // under the user profile.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(alz.asu.aFy())))
            {
                return true;
            }
            var root = Environment.GetEnvironmentVariable(alz.asu.aFZ()) ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), alz.asu.aFz(), alz.asu.afA());
            // This is recomputed on every read, including a disk check, which is why
            // RefreshHfStatus can raise it without storing anything.
            return File.Exists(Path.Combine(root, alz.asu.afa()));
        }
    }

    public string HfStatus => HfSignedIn ? alz.asu.afb() : alz.asu.afB();

    /// <summary>The command to run at a prompt, with the folder filled in.</summary>
    public string HfLoginCommand =>
        alz.asu.afC() + Path.Combine(Path.GetDirectoryName(_services.Pocket.CustomVoiceDir)!, alz.asu.afc(), alz.asu.afD(), alz.asu.afd()) + alz.asu.afE();

    public void CopyHfLoginCommand()
    {
        try
        {
            Clipboard.SetText(HfLoginCommand);
        }
        catch
        {
            // The clipboard is occasionally held by another process at that moment.
        }
    }

    public void OpenPocketTerms()
    {
        try
        {
            // UseShellExecute lets the shell open the target with its default handler. Any failure
            // is ignored.
            Process.Start(new ProcessStartInfo(alz.asu.afe()) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>Called once on entering the tab, so a sign in done beside the app shows.</summary>
    public void RefreshHfStatus()
    {
        // HfSignedIn and the values built from it have no backing fields or notifications of their
        // own, so these raises make the bindings read them again.
        Raise(alz.asu.afF());
        Raise(alz.asu.aff());
    }

    public string[] Moods => CoachStyle.Moods;

    private bool _allowProfanity;

    public bool AllowProfanity
    {
        get => _allowProfanity;
        set
        {
            if (!Set(ref _allowProfanity, value, alz.asu.afG()))
            {
                return;
            }
            _services.Settings.AllowProfanity = value;
            // CoachStyle.Profanity is static and takes effect for every speaker at once.
            CoachStyle.Profanity = value;
            _services.Settings.Save();
        }
    }

    /// <summary>Where a custom voice comes from, for naming it in the picker.</summary>
    public string CustomVoiceFolder => _services.Pocket.CustomVoiceDir;

    /// <summary>
    /// The constructor replaces this default with the stored mood after CoachStyle.Normalize.
    /// </summary>
    private string _mood = alz.asu.EF();

    public string Mood
    {
        get => _mood;
        set
        {
            if (value is null || !Set(ref _mood, value, alz.asu.afg()))
            {
                return;
            }
            _services.Settings.EngineerMood = value;
            // Only an existing writer gets the new mood, but Settings is saved in every case.
            if (_services.Speaker.Writer is { } writer)
            {
                writer.Mood = value;
            }
            _services.Settings.Save();
        }
    }

    /// <summary>
    /// These are the picker steps. They span exactly the range the setter and the constructor clamp
    /// to.
    /// </summary>
    public double[] CarBehindOptions { get; } = [0.5, 1, 1.5, 2, 2.5, 3];

    private double _carBehindSeconds = 2;

    public double CarBehindSeconds
    {
        get => _carBehindSeconds;
        set
        {
            // Set compares the clamped value. Example: 5 becomes 3 and 0.1 becomes 0.5, and
            // setting 3 when 3 is already held does nothing.
            if (!Set(ref _carBehindSeconds, Math.Clamp(value, 0.5, 3), alz.asu.afH()))
            {
                return;
            }
            _services.Settings.CarBehindAlertSeconds = _carBehindSeconds;
            // The strategy service takes a float, so the double is narrowed here.
            _services.Strategy.CarBehindAlertSeconds = (float)_carBehindSeconds;
            _services.Settings.Save();
        }
    }

    private string _chattiness = alz.asu.dU();

    public string Chattiness
    {
        get => _chattiness;
        set
        {
            if (value is null || !Set(ref _chattiness, value, alz.asu.afh()))
            {
                return;
            }
            _services.Settings.EngineerChattiness = value;
            // The text choice is turned into the speaker window's level by
            // CallSpeaker.ParseChattiness.
            _services.Speaker.Window.Level = CallSpeaker.ParseChattiness(value);
            _services.Settings.Save();
        }
    }

    private string _voiceDelivery;

    public string VoiceDelivery
    {
        get => _voiceDelivery;
        set
        {
            if (value is null || !Set(ref _voiceDelivery, value, alz.asu.afI()))
            {
                return;
            }
            _services.Settings.VoiceDelivery = value;
            // The first two comparisons map to Normal and Snappy. Any other value becomes Urgent.
            _services.Speaker.Delivery = value switch
            {
                var current when current == alz.asu.dU() => Services.VoiceDelivery.Normal,
                var current when current == alz.asu.du() => Services.VoiceDelivery.Snappy,
                _ => Services.VoiceDelivery.Urgent
            };
            _services.Settings.Save();
        }
    }

    private IReadOnlyList<RadioRoleRow> _roleRows = Array.Empty<RadioRoleRow>();

    public IReadOnlyList<RadioRoleRow> RoleRows
    {
        get => _roleRows;
        // There is no notification here. ReloadRoles calls Raise after it assigns this property.
        private set => _roleRows = value;
    }

    /// <summary>
    /// One row is built per role, carrying its practice, qualifying and race flags. Each row also
    /// gets SaveRoles as its change callback, so editing any row writes all three sessions again.
    /// </summary>
    private void ReloadRoles(AppSettings settings)
    {
        var practice = RadioRoles.Parse(settings.RolesPractice, alz.asu.dm());
        var qualifying = RadioRoles.Parse(settings.RolesQualifying, alz.asu.dN());
        var race = RadioRoles.Parse(settings.RolesRace, alz.asu.ac());
        RoleRows = RadioRoles.All
            .Select(role => new RadioRoleRow(role,
                practice.HasFlag(role), qualifying.HasFlag(role), race.HasFlag(role), SaveRoles))
            .ToList();
        Raise(alz.asu.afi());
        // The per-role voice lists need the rows, which is why the constructor calls this before
        // ReloadVoices.
        LoadRoleVoices();
    }

    private void LoadRoleVoices()
    {
        // This returns when there are no rows yet or no voice list.
        if (RoleRows.Count == 0 || CurrentVoices == null)
        {
            return;
        }
        foreach (var row in RoleRows)
        {
            // Role voices are keyed by engine and role, so each engine keeps its own choices. A
            // role with no entry gets alz.asu.I().
            row.LoadVoices(CurrentVoices,
                _services.Settings.RoleVoices.TryGetValue(CallSpeaker.RoleVoiceKey(VoiceEngine, row.Role), out var voice) ? voice : alz.asu.I());
        }
    }

    /// <summary>
    /// All three session masks are rebuilt from every row, not only from the one that changed.
    /// </summary>
    private void SaveRoles(RadioRoleRow changed)
    {
        var settings = _services.Settings;
        var practice = Picked(r => r.InPractice);
        var qualifying = Picked(r => r.InQualifying);
        var race = Picked(r => r.InRace);
        settings.RolesPractice = RadioRoles.Format(practice);
        settings.RolesQualifying = RadioRoles.Format(qualifying);
        settings.RolesRace = RadioRoles.Format(race);
        foreach (var row in RoleRows)
        {
            var key = CallSpeaker.RoleVoiceKey(VoiceEngine, row.Role);
            // An empty voice id removes the key, so that role falls back to whatever the speaker
            // does when no role voice is set.
            if (row.SelectedVoice.Id.Length > 0)
            {
                settings.RoleVoices[key] = row.SelectedVoice.Id;
            }
            else
            {
                settings.RoleVoices.Remove(key);
            }
        }
        _services.Speaker.RolesPractice = practice;
        _services.Speaker.RolesQualifying = qualifying;
        _services.Speaker.RolesRace = race;
        // The speaker gets a new dictionary built from the settings one, so later edits to
        // settings do not reach the speaker until the next save.
        _services.Speaker.RoleVoices = new Dictionary<string, string>(settings.RoleVoices);
        settings.Save();
    }

    public void PreviewRole(RadioRoleRow row)
    {
        var speaker = _services.Speaker;
        // Each role has a fixed preview line. Engineer and any other role share the last one.
        var text = row.Role switch
        {
            RadioRole.Coach => alz.asu.afJ(),
            RadioRole.Strategist => alz.asu.afj(),
            RadioRole.Spotter => alz.asu.afK(),
            _ => alz.asu.afk()
        };
        speaker.Preview(text, row.Role, null, null);
    }

    public void PreviewVoice()
    {
        // An empty _voiceId is passed as null.
        _services.Speaker.Preview(alz.asu.afL(), RadioRole.Engineer, null, _voiceId.Length > 0 ? _voiceId : null);
        _ = Task.Run(RefreshVoiceStatusAsync);
    }

    /// <summary>
    /// The status is re-read four times, 3 s apart, covering about 12 s while a preview may still
    /// be loading the engine.
    /// </summary>
    private async Task RefreshVoiceStatusAsync()
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            await Task.Delay(3000);
            VoiceStatus = _services.Speaker.VoiceStatusText;
        }
    }

    private string _voiceStatus = alz.asu.I();

    public string VoiceStatus
    {
        get => _voiceStatus;
        private set => Set(ref _voiceStatus, value, alz.asu.afl());
    }

    private bool _autoStart;

    public bool AutoStart
    {
        get => _autoStart;
        set
        {
            if (!Set(ref _autoStart, value, alz.asu.afM()))
            {
                return;
            }
            // Only a successful write to startup is followed by a save and a cleared message.
            if (StartupService.SetEnabled(value))
            {
                _services.Settings.Save();
                AutoStartStatus = alz.asu.I();
            }
            else
            {
                // When the write is refused, the field is reverted directly and the change is
                // raised, so the checkbox flips back without running this setter again.
                _autoStart = !value;
                Raise(alz.asu.afM());
                // The write was refused: say so and leave the setting alone rather than fake success.
                AutoStartStatus = StrategyHostContext.IsHosted ? alz.asu.afN() : alz.asu.afm();
            }
        }
    }

    private string _autoStartStatus = alz.asu.I();

    public string AutoStartStatus
    {
        get => _autoStartStatus;
        private set => Set(ref _autoStartStatus, value, alz.asu.afn());
    }

    private bool _lanBind;

    public bool LanBind
    {
        get => _lanBind;
        set
        {
            if (!Set(ref _lanBind, value, alz.asu.afO()))
            {
                return;
            }
            _services.Settings.LanBind = value;
            _services.Settings.Save();
            // The bind mode only takes effect after a server restart, which starts without
            // waiting.
            _ = RestartAsync();
        }
    }

    private bool _restarting;

    /// <summary>
    /// This is true for the whole of RestartAsync and is cleared in its finally block.
    /// </summary>
    public bool Restarting
    {
        get => _restarting;
        private set => Set(ref _restarting, value, alz.asu.afo());
    }

    private string _serverUrl = alz.asu.I();

    public string ServerUrl
    {
        get => _serverUrl;
        private set => Set(ref _serverUrl, value, alz.asu.aCr());
    }

    private string _fixtureInfo = alz.asu.I();

    public string FixtureInfo
    {
        get => _fixtureInfo;
        private set => Set(ref _fixtureInfo, value, alz.asu.afP());
    }

    private string _logInfo = alz.asu.I();

    public string LogInfo
    {
        get => _logInfo;
        private set => Set(ref _logInfo, value, alz.asu.afp());
    }

    private string _diagPath = alz.asu.I();

    public string DiagPath
    {
        get => _diagPath;
        private set => Set(ref _diagPath, value, alz.asu.afQ());
    }

    /// <summary>
    /// The order matters. ReloadRoles runs before ReloadVoices because LoadRoleVoices needs
    /// RoleRows, and the engine is normalised first because every voice step reads VoiceEngine.
    /// </summary>
    public SettingsViewModel(AppServices services)
    {
        _services = services;
        _autoDetect = _services.Settings.AutoDetect;
        _theme = _services.Theme.Current;
        // The handler goes through Set, so the picker follows theme changes made anywhere in the
        // app.
        _services.Theme.ThemeChanged += _ => Set(ref _theme, _services.Theme.Current, alz.asu.aex());
        // Any unit other than the second entry becomes the first.
        _speedUnit = _services.Settings.SpeedUnit == alz.asu.El() ? alz.asu.El() : alz.asu.Eg();
        _tempUnit = _services.Settings.TempUnit == alz.asu.EM() ? alz.asu.EM() : alz.asu.EH();
        _minimizeToTray = _services.Settings.MinimizeToTray;
        _voiceCalls = _services.Settings.VoiceCalls;
        _radioEffect = _services.Settings.RadioEffect;
        var voiceEngine = _services.Settings.VoiceEngine;
        // An unrecognised stored engine falls back to the value that ApplyVoice and ReloadVoices
        // treat as Kokoro.
        _voiceEngine = voiceEngine == alz.asu.Ei() || voiceEngine == alz.asu.@do()
            ? _services.Settings.VoiceEngine
            : alz.asu.dO();
        _allowProfanity = _services.Settings.AllowProfanity;
        var deliveryMode = _services.Settings.VoiceDelivery;
        _voiceDelivery = deliveryMode == alz.asu.dU() || deliveryMode == alz.asu.du()
            ? _services.Settings.VoiceDelivery
            : alz.asu.Ee();
        var chattiness = _services.Settings.EngineerChattiness;
        _chattiness = chattiness == alz.asu.FO() || chattiness == alz.asu.Fo()
            ? _services.Settings.EngineerChattiness
            : alz.asu.dU();
        // The stored alert time is clamped to the same 0.5 to 3 range the setter uses.
        _carBehindSeconds = Math.Clamp(_services.Settings.CarBehindAlertSeconds, 0.5, 3);
        _generatedLines = _services.Settings.EngineerLines == alz.asu.dn();
        _mood = CoachStyle.Normalize(_services.Settings.EngineerMood);
        ReloadRoles(_services.Settings);
        _llmManaged = _services.Settings.LlmManaged;
        _llmDevice = _services.Settings.LlmDevice switch
        {
            var device when device == alz.asu.Ej() => alz.asu.aFN(),
            var device when device == alz.asu.EK() => alz.asu.aFn(),
            _ => alz.asu.Ed()
        };
        _llmEndpoint = _services.Settings.LlmEndpoint;
        _llmModel = _services.Settings.LlmModel;
        LlmStatus = LlmPresentation();
        StartWatchingEngine();

        _loading = true;
        ReloadVoices();
        _loading = false;
        // Start-up state is read from StartupService rather than from Settings.
        _autoStart = StartupService.IsEnabled();
        _lanBind = _services.Settings.LanBind;
        _portText = _services.Settings.ServerPort.ToString();
        // An empty stored game, or an id missing from the catalog, selects Games[0].
        _selectedGame = _services.Settings.GameId == alz.asu.I()
            ? Games[0]
            : Games.FirstOrDefault(game => game.Id == _services.Settings.GameId) ?? Games[0];
        ServerUrl = _services.DisplayUrl();
        VoiceStatus = _services.Speaker.VoiceStatusText;
        RefreshDiagnostics();
    }

    internal AppSettings Settings => _services.Settings;

    public void SavePort()
    {
        // Only ports from 1 to 65535 are accepted. Input such as "0", "70000" or "abc" puts the
        // saved port back into the box instead.
        if (int.TryParse(PortText, out var port) && port is > 0 and < 65536)
        {
            _services.Settings.ServerPort = port;
            _services.Settings.Save();
            _ = RestartAsync();
        }
        else
        {
            PortText = _services.Settings.ServerPort.ToString();
        }
    }

    /// <summary>
    /// The Restarting flag is cleared in finally, so a failed restart never leaves it set. The
    /// failure text is shown in place of the URL.
    /// </summary>
    private async Task RestartAsync()
    {
        Restarting = true;
        try
        {
            await _services.RestartServerAsync(false);
            ServerUrl = _services.DisplayUrl();
        }
        catch (Exception ex)
        {
            ServerUrl = alz.asu.aLG() + ex.Message;
        }
        finally
        {
            Restarting = false;
        }
    }

    /// <summary>
    /// DiagnosticsService.CreateBundle is given null, and the text it returns is shown after a
    /// prefix.
    /// </summary>
    public void CreateDiagnosticsBundle() => DiagPath = alz.asu.aaN() + DiagnosticsService.CreateBundle(null);

    /// <summary>
    /// Presets, popout geometry and collapsed sections are cleared and saved in one go, and the
    /// diagnostics lines are then re-read.
    /// </summary>
    public void ResetLayouts()
    {
        _services.Settings.LayoutPresets.Clear();
        _services.Settings.PopoutGeometry.Clear();
        _services.Settings.CollapsedSections.Clear();
        _services.Settings.Save();
        RefreshDiagnostics();
    }

    public void RefreshDiagnostics()
    {
        var fixtureDir = _services.Hub.FixtureDirectory;
        // A missing fixture folder counts as 0 files instead of throwing. The log folder below is
        // handled the same way.
        var fixtures = Directory.Exists(fixtureDir)
            ? Directory.GetFiles(fixtureDir, alz.asu.afq()).Length
            : 0;
        FixtureInfo = fixtures + alz.asu.afR() + fixtureDir;

        var logs = Directory.Exists(AppPaths.LogsDir)
            ? Directory.GetFiles(AppPaths.LogsDir).Length
            : 0;
        LogInfo = logs + alz.asu.afr() + AppPaths.LogsDir;
    }

    /// <summary>
    /// The list holds the no-game entry first, then the catalog games in catalog order, then the
    /// replay entry last.
    /// </summary>
    private static List<GameOption> BuildGames()
    {
        var list = new List<GameOption> { new(alz.asu.ach(), alz.asu.acL()) };
        list.AddRange(Talredex.Telemetry.Hub.GameCatalog.Games.Select(g => new GameOption(g.Id, g.DisplayName)));
        list.Add(new GameOption(alz.asu.LZ(), Talredex.Telemetry.Hub.GameCatalog.Replay.DisplayName));
        return list;
    }

    /// <summary>
    /// The roles of the matching rows are combined with a bitwise OR. Example: Engineer and Spotter
    /// ticked gives Engineer | Spotter, and no ticks gives None.
    /// </summary>
    private Minotra.Desktop.Services.RadioRole Picked(Func<RadioRoleRow, bool> scope) =>
        RoleRows.Where(scope).Aggregate(Minotra.Desktop.Services.RadioRole.None, (roles, row) => roles | row.Role);
}
