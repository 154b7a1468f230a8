using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Minotra.Desktop.Services;

/// <summary>
/// Studio voices. Two engines, same warm-server contract: Kokoro and Pocket TTS.
/// Both install and launch on first use and stay warm, so a phrase after the
/// first costs little.
/// </summary>
public sealed class KokoroEngine : IDisposable, IInstallProgress
{
    // ── Engines ─────────────────────────────────────────────────────────────
    private const string KokoroModelUrl =
        "https://github.com/thewh1teagle/kokoro-onnx/releases/download/model-files-v1.0/kokoro-v1.0.onnx";
    private const string KokoroVoicesUrl =
        "https://github.com/thewh1teagle/kokoro-onnx/releases/download/model-files-v1.0/voices-v1.0.bin";

    public const string DefaultVoiceId = "af_heart";

    /// <summary>
    /// Built on first read rather than by a field initializer. Voices is declared further down, and
    /// static initializers run in textual order.
    /// </summary>
    private static TtsSpec? _kokoro;
    /// <summary>Kokoro — the performance voices.</summary>
    public static TtsSpec KokoroSpec => _kokoro ??= new TtsSpec(
        "Kokoro", "kokoro-runtime",
        "neutts_kokoro_server.py",
        new[]
        {
            (KokoroModelUrl, "kokoro-v1.0.onnx", 50_000_000L),
            (KokoroVoicesUrl, "voices-v1.0.bin", 1_000_000L),
        },
        new[] { "-m pip install logmmse kokoro onnxruntime numpy<2 soundfile" },
        Voices, "af_heart", "Kokoro on your PC");

    private static TtsSpec? _pocket;
    /// <summary>Pocket TTS — the second engine, with its own voices.</summary>
    public static TtsSpec PocketSpec => _pocket ??= new TtsSpec(
        "Pocket TTS", "pocket-runtime",
        "pocket_server.py",
        Array.Empty<(string, string, long)>(),
        new[] { "-m pip install pocket-tts", "-m pip install logmmse" },
        PocketVoices, "developer", "Pocket TTS on your PC");

    private readonly TtsSpec _spec;

    /// <summary>The engine this instance runs.</summary>
    public TtsSpec Spec => _spec;

    /// <summary>Folder for extra voices, handed to the server at launch.</summary>
    public string CustomVoiceDir => Path.Combine(_runtimeDir, "voices");

    /// <summary>Base speaking rate for a delivery — Normal as is, Snappy a little quicker, the rest quicker still.</summary>
    internal static float BaseRate(VoiceDelivery d) => d switch
    {
        VoiceDelivery.Normal  => 1.00f,
        VoiceDelivery.Snappy  => 1.10f,
        _                     => 1.20f,
    };

    /// <summary>The stock developer voice that ships beside the app.</summary>
    public static string DeveloperVoiceDir => Path.Combine(
        Path.GetDirectoryName(typeof(KokoroEngine).Assembly.Location)
            is { Length: > 0 } dir ? dir : AppContext.BaseDirectory,
        "voices", DeveloperVoice);

    /// <summary>Where Kokoro's files live by default.</summary>
    public static string DefaultRuntimeDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MINOTRA", KokoroSpec.Folder);

    public const string DeveloperVoice = "developer";

    // ── State ───────────────────────────────────────────────────────────────
    private const long DownloadTimeoutMs = 600_000L;
    internal const string ResponsePrefix = "@@ ";

    private readonly string _runtimeDir;
    private readonly SemaphoreSlim _installLock = new(1, 1);
    private readonly SemaphoreSlim _requestLock = new(1, 1);

    private DateTime _lastFailure;
    private Process? _server;
    private StreamWriter? _toServer;
    private StreamReader? _fromServer;
    private volatile bool _serverReady;
    private bool _disposed;
    private volatile bool _installing;

    private volatile string _status;

    /// <summary>What the rack's voice row reads while installing or after.</summary>
    public string Status => _status;

    /// <summary>
    /// NaN stands for "no fraction", because a double can be read and written atomically while a
    /// double? cannot.
    /// </summary>
    private double _fraction = double.NaN;

    /// <summary>Finished phrases, kept so a repeated liner plays without synthesis.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[][]> _streamCache = new();

    /// <summary>True while a machine voice downloads and sets itself up.</summary>
    public bool IsInstalling => _installing;

    /// <summary>Download progress, 0–1 — null while the setup runs.</summary>
    public double? InstallFraction
    {
        // NaN reads back as null, which means the bar should show indeterminate progress.
        get { var f = Volatile.Read(ref _fraction); return double.IsNaN(f) ? null : f; }
    }

    private void Progress(double f) => Volatile.Write(ref _fraction, f);

    public KokoroEngine(string? runtimeDir = null, TtsSpec? spec = null)
    {
        _spec = spec ?? KokoroSpec;
        _runtimeDir = runtimeDir
            ?? Path.Combine(Environment.GetFolderPath(
                   Environment.SpecialFolder.LocalApplicationData), "MINOTRA", Spec.Folder);
        _status = $"{Spec.Name} — waiting for first use";
    }

    public static readonly IReadOnlyList<VoiceOption> PocketVoices = new[]
    {
        new VoiceOption("developer", "The System Voice", "yours"),
        new VoiceOption("alba",    "Dancing Alba",    "casualEnglish"),
        new VoiceOption("dora",    "Celestial Dora",  "casualEnglish"),
        new VoiceOption("bill_boerst", "Experienced Bill", "casualEnglish"),
        new VoiceOption("vera",    "Lovely Cockney Vera", "otherEnglish"),
        new VoiceOption("anna",    "Excitable Anna",  "normalEnglish"),
        new VoiceOption("azelma",  "Succinct Azelma", "normalEnglish"),
        new VoiceOption("caro_davy", "Warm Caro",     "normalEnglish"),
        new VoiceOption("cosette", "Upbeat Cosette",  "normalEnglish"),
        new VoiceOption("eponine", "Contemplative Eponine", "normalEnglish"),
        new VoiceOption("eve",     "Sharp Eve",       "normalEnglish"),
        new VoiceOption("fantine", "Thoughtful Fantine", "normalEnglish"),
        new VoiceOption("javert",  "Steady Javert",   "normalEnglish"),
        new VoiceOption("george",  "Old-Timey George", "casualEnglish"),
    };

    /// <summary>
    /// The Kokoro styles. The family code stays on the id — existing rack
    /// settings hold these ids.
    /// </summary>
    public static readonly IReadOnlyList<VoiceOption> Voices = new[]
    {
        new VoiceOption("af_heart",  "Heart ❤️",      "women"),
        new VoiceOption("af_bella",  "Bella 🔥",      "women"),
        new VoiceOption("af_nicole", "Nicole 🎧",     "women"),
        new VoiceOption("af_kore",   "Kore",          "women"),
        new VoiceOption("af_alloy",  "Alloy",         "women"),
        new VoiceOption("af_aoede",  "Aoede",         "women"),
        new VoiceOption("af_sky",    "Sky",           "women"),
        new VoiceOption("af_jessica", "Jessica",      "women"),
        new VoiceOption("af_nova",   "Nova",          "women"),
        new VoiceOption("af_river",  "River",         "women"),
        new VoiceOption("bf_emma",   "Emma 🇬🇧",      "women"),
        new VoiceOption("bf_alice",  "Alice 🇬🇧",     "women"),
        new VoiceOption("bf_lily",   "Lily 🇬🇧",      "women"),
        new VoiceOption("bf_isabella", "Isabella 🇬🇧", "women"),
        new VoiceOption("am_michael", "Michael",      "men"),
        new VoiceOption("am_fenrir",  "Fenrir",       "men"),
        new VoiceOption("am_puck",    "Puck",         "men"),
        new VoiceOption("am_adam",    "Adam",         "men"),
        new VoiceOption("am_echo",    "Echo",         "men"),
        new VoiceOption("am_eric",    "Eric",         "men"),
        new VoiceOption("am_liam",    "Liam",         "men"),
        new VoiceOption("am_onyx",    "Onyx",         "men"),
        new VoiceOption("am_santa",   "Santa 🎅",     "men"),
        new VoiceOption("bm_george",  "George 🇬🇧",   "men"),
        new VoiceOption("bm_fable",   "Fable 🇬🇧",    "men"),
        new VoiceOption("bm_lewis",   "Lewis 🇬🇧",    "men"),
        new VoiceOption("bm_daniel",  "Daniel 🇬🇧",   "men"),
    };

    private void AddProgress(double f) => Progress(f);

    /// <summary>Looks up a Kokoro voice by id.</summary>
    public static VoiceOption? FindVoice(string voiceId)
        => Voices.FirstOrDefault(v => v.Id == voiceId);

    /// <summary>
    /// Speak one phrase through the warm server and play it back. While the
    /// voice is still unavailable this says no fast, so the caller can speak
    /// through whatever voice it has instead; the install runs behind.
    /// </summary>
    public bool TrySpeak(string text, string voiceId, VoiceDelivery delivery, string mood = "")
    {
        if (!ServerReady())
        {
            // Fire and forget. The caller falls back to another voice while the install runs.
            _ = EnsureReadyAsync(); // the 10-minute backoff lives inside; this is just the kick
            return false;
        }

        var wav = Path.Combine(Path.GetTempPath(), $"minotra-neutts-{Guid.NewGuid():N}.wav");
        try
        {
            if (!SynthesizeClausesToFile(text, voiceId, BaseRate(delivery), delivery, wav, mood))
                return false;

            RadioFx.ProcessWav(wav);
            using var player = new System.Media.SoundPlayer(wav);
            // Blocks until playback ends, so the temp file is not deleted mid-play.
            player.PlaySync();
            return true;
        }
        catch (Exception ex)
        {
            Telemetry.Core.AppLog.Warn($"voice speak: {ex.Message}");
            return false;
        }
        finally { try { File.Delete(wav); } catch { } }
    }

    // ── Chunked, streamed speech ────────────────────────────────────────────
    //
    // Studio speech synthesizes one clause ahead of the one on air, so the
    // first clause pays the whole cost and the rest hide inside it.

    /// <summary>
    /// A speech in flight: playable WAVs, one per clause, closed once every
    /// clause has synthesized. A null clip means a clause failed.
    /// </summary>
    public sealed class SpeechStream
    {
        internal readonly System.Collections.Concurrent.BlockingCollection<byte[]?> Clips = new();
        public int ClauseCount { get; init; }
    }

    /// <summary>Start synthesizing; the returned stream fills as clauses finish. Null when the voice is not up.</summary>
    public SpeechStream? BeginSpeech(string text, string voiceId, VoiceDelivery delivery,
                                     float pace = 1f, string mood = "", bool cache = false)
    {
        if (!ServerReady()) { _ = EnsureReadyAsync(); return null; }

        // Pace is rounded to two places in the key, so 1.004 and 1.0 share cached audio.
        var key = $"{voiceId}|{delivery}|{pace:F2}|{mood}|{text}";
        if (cache && _streamCache.TryGetValue(key, out var cached))
        {
            var hit = new SpeechStream { ClauseCount = cached.Length };
            // Completed before it is returned, so Play reads the cached clips without waiting.
            foreach (var clip in cached) hit.Clips.Add(clip);
            hit.Clips.CompleteAdding();
            return hit;
        }

        var rng = Random.Shared;
        var clauses = SpeechPauses.BreathGroups(text, rng);
        // With no breath groups, the whole text is spoken as one clause with no trailing gap.
        if (clauses.Count == 0) clauses = new List<(string, int)> { (text, 0) };

        var stream = new SpeechStream { ClauseCount = clauses.Count };
        // Pocket ignores the delivery's rate. Kokoro multiplies it by pace.
        var baseRate = Spec.Folder == PocketSpec.Folder
            ? pace                 // Pocket — one speed for everyone
            : BaseRate(delivery) * pace;
        var parts = new List<byte[]>();   // the clips, kept for the cache

        Task.Run(() =>
        {
            try
            {
                for (int i = 0; i < clauses.Count; i++)
                {
                    var (clause, gapAfterMs) = clauses[i];
                    // A little variance around the base rate so the reading does
                    // not land on the same metronome twice.
                    var rate = Math.Clamp(baseRate * (1f + (float)(rng.NextDouble() * 0.04 - 0.02)),
                                          0.75f, 1.3f);
                    var w = Path.Combine(Path.GetTempPath(), $"minotra-neutts-{Guid.NewGuid():N}.wav");
                    try
                    {
                        if (!SynthesizeToFile(clause, voiceId, rate, w, mood))
                        {
                            // The reader blocks on Clips, so a failure must add something. The
                            // null tells Play to stop.
                            stream.Clips.Add(null);   // unblock the reader
                            return;
                        }
                        // Each clause carries the silence that follows it; the last carries none.
                        var gapMs = i < clauses.Count - 1
                            ? Math.Max(90, gapAfterMs)
                            : 0;
                        // Joining a single clip with its gap appends the silence to that clip, so
                        // the pause plays inside the clip.
                        File.WriteAllBytes(w, WavJoiner.Join(
                            new[] { (File.ReadAllBytes(w), gapMs) }));

                        // Passes whether this clause opens and whether it closes the speech.
                        RadioFx.ProcessWav(w, i == 0, i == clauses.Count - 1);
                        var wav = File.ReadAllBytes(w);
                        parts.Add(wav);
                        stream.Clips.Add(wav);
                    }
                    finally { try { File.Delete(w); } catch { } }
                }
            }
            catch (Exception ex)
            {
                Telemetry.Core.AppLog.Warn($"voice speak (stream): {ex.Message}");
                stream.Clips.Add(null);
            }
            finally
            {
                // Kept whole, so the next time this liner plays it needs no synthesis.
                if (cache && parts.Count == clauses.Count)
                    _streamCache[key] = parts.ToArray();

                // In finally, so GetConsumingEnumerable in Play and Warm always ends, even after
                // an exception.
                stream.Clips.CompleteAdding();
            }
        });
        return stream;
    }

    /// <summary>
    /// Cook and cache a set of phrases in the background, so the next
    /// announcement under that voice is never a wait. Phrases already cached
    /// are served from memory. Nothing happens while the voice is not up:
    /// a warm-up has no business starting the install.
    /// </summary>
    public void Warm(IEnumerable<string> phrases, string voiceId, VoiceDelivery delivery,
                     float pace = 1f, string mood = "")
    {
        if (!ServerReady()) return;
        var list = phrases.ToList();
        Task.Run(() =>
        {
            foreach (var p in list)
            {
                var s = BeginSpeech(p, voiceId, delivery, pace, mood, cache: true);
                if (s == null) continue;
                // Draining each stream before starting the next keeps the phrases synthesizing one
                // at a time and waits for each to reach the cache.
                foreach (var _ in s.Clips.GetConsumingEnumerable()) { }
            }
        });
    }

    /// <summary>The duration of a RIFF WAV in seconds, read off its own header.</summary>
    public static double WavSeconds(byte[] wav)
    {
        if (wav.Length < 44) return 0;

        // Walk the chunks rather than trusting the canonical 44-byte layout:
        // an extra chunk can shift 'data' away from offset 36.
        int rate = BitConverter.ToInt32(wav, 28);
        if (rate <= 0) return 0;

        // Chunks start at 12, past the RIFF id, its size and the WAVE tag. Each chunk is an 8-byte
        // id and size, then its body.
        int at = 12;
        while (at + 8 <= wav.Length)
        {
            int size = BitConverter.ToInt32(wav, at + 4);
            bool isData = wav[at] == 'd' && wav[at + 1] == 'a' && wav[at + 2] == 't' && wav[at + 3] == 'a';
            // Clamped to the bytes actually present, so a header that overstates the data length
            // cannot stretch the wait in Play.
            if (isData) return Math.Min(size, wav.Length - at - 8) / (double)rate;

            // A size of 2^31 or more reads back negative. Stopping here keeps the walk from
            // stepping backwards.
            if (size < 0) break;
            // A chunk with an odd size is followed by a pad byte. A 7-byte chunk therefore moves
            // the walk on by 16.
            at += 8 + size + (size & 1);
        }

        // With no data chunk found, everything after a 44-byte header counts as audio.
        return (wav.Length - 44) / (double)rate;   // no data chunk found — assume canonical
    }

    /// <summary>
    /// Play a stream of clips as they arrive: each is written to its own file,
    /// played, and waited out for its measured length, checking between waits
    /// whether it is still wanted. Returns true when cut or when anything played.
    /// </summary>
    public bool Play(SpeechStream stream, Func<bool> stillCurrent, out long firstAudioMs)
    {
        var clock = Stopwatch.StartNew();
        firstAudioMs = -1;
        int played = 0;

        foreach (var clip in stream.Clips.GetConsumingEnumerable())
        {
            // A failed clause ends playback. The result then depends only on whether anything
            // played before it.
            if (clip == null) break;                 // a clause failed to synthesize
            // Checked before each clip too, so a cut between clips plays nothing further.
            if (!stillCurrent()) return true;        // cut live

            if (firstAudioMs < 0) firstAudioMs = clock.ElapsedMilliseconds;

            var file = Path.Combine(Path.GetTempPath(), $"minotra-neutts-{Guid.NewGuid():N}.wav");
            try
            {
                File.WriteAllBytes(file, clip);
                using var player = new System.Media.SoundPlayer(file);
                player.Load();
                player.Play();

                // SoundPlayer.Play returns at once, so the clip's length is waited out here. The
                // extra 60 ms keeps the next clip from clipping this one's tail.
                var duration = TimeSpan.FromSeconds(WavSeconds(clip)) + TimeSpan.FromMilliseconds(60);
                var elapsed = Stopwatch.StartNew();
                while (elapsed.Elapsed < duration)
                {
                    if (!stillCurrent())
                    {
                        player.Stop();
                        return true;
                    }
                    // A cut lands within about 25 ms of stillCurrent turning false.
                    Thread.Sleep(25);
                }
                played++;
            }
            finally { try { File.Delete(file); } catch { } }
        }
        return played > 0;
    }

    private bool SynthesizeClausesToFile(string text, string voiceId, float baseRate,
                                         VoiceDelivery delivery, string outFile,
                                         string mood = "")
    {
        var sentences = SpeechPauses.Sentences(text, Random.Shared);
        if (sentences.Count <= 1)
            return SynthesizeToFile(text, voiceId, baseRate, outFile, mood);

        try
        {
            var parts = new List<(byte[] Wav, int GapMs)>();
            foreach (var (s, gap) in sentences)
            {
                // One temp file per sentence, named after the output and numbered by position.
                var w = outFile + ".c" + parts.Count + ".tmp";
                try
                {
                    if (!SynthesizeToFile(s, voiceId, baseRate, w, mood))
                        return false;
                    // Each sentence's pause is scaled to the delivery before joining.
                    parts.Add((File.ReadAllBytes(w), SpeechPauses.ScaledMs(gap, delivery)));
                }
                finally { try { File.Delete(w); } catch { } }
            }
            File.WriteAllBytes(outFile, WavJoiner.Join(parts));
            return true;
        }
        catch (InvalidDataException ex)
        {
            // Two WAVs that will not join. One take beats a phrase with no voice at all.
            Telemetry.Core.AppLog.Warn($"voice join: {ex.Message} — reading the whole phrase as one take");
            // Reached only for a join failure. A failed synthesis has already returned false.
            return SynthesizeToFile(text, voiceId, baseRate, outFile, mood);
        }
    }

    /// <summary>Kill the background process; the service calls it on app exit.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            if (_server is { HasExited: false })
            {
                // Closing stdin ends the server's input. It gets two seconds to exit before it is
                // killed.
                _toServer?.Close();

                _server.WaitForExit(2000);

                if (!_server.HasExited)
                    _server.Kill();
            }
        }
        catch { }

        _server?.Dispose();
    }

    private bool Exists((string Url, string File, long Min) f) => File.Exists(Path_(f.File));

    private string VenvPython => Path.Combine(_runtimeDir, "venv", "Scripts", "python.exe");
    private string ServerScript => Path.Combine(_runtimeDir, Spec.ServerScript);

    private string VoicesPath => Path.Combine(_runtimeDir, "voices-v1.0.bin");
    private string ModelPath => Path.Combine(_runtimeDir, "kokoro-v1.0.onnx");

    // ── Install ─────────────────────────────────────────────────────────────

    private string Path_(string name) => Path.Combine(_runtimeDir, name);

    /// <summary>
    /// Download the model files, set up Python and the engine's packages, and
    /// launch the server. One install at a time; after a failure it waits ten
    /// minutes before trying again.
    /// </summary>
    public async Task EnsureReadyAsync()
    {
        if (ServerReady()) return;
        if (DateTime.Now - _lastFailure < TimeSpan.FromMinutes(10)) return;

        // One writer, one install: a download already running is left to finish.
        if (!await _installLock.WaitAsync(0).ConfigureAwait(false)) return;

        try
        {
            try
            {
                // Checked again under the lock, in case the previous holder finished the job.
                if (ServerReady()) return;

                _installing = true;
                Progress(double.NaN);

                Directory.CreateDirectory(_runtimeDir);

                foreach (var (url, file, minBytes) in Spec.Downloads)
                {
                    if (File.Exists(Path_(file)))
                        continue;

                    _status = $"{Spec.Name} — downloading the voice…";
                    Telemetry.Core.AppLog.Info($"{Spec.Name} first-run download: {file}");
                    await DownloadFileAsync(url, Path_(file), AddProgress).ConfigureAwait(false);
                    Progress(double.NaN);

                    // The minimum size catches a truncated file that Content-Length could not, as
                    // when the header is absent.
                    if (new FileInfo(Path_(file)).Length < minBytes)
                        throw new IOException($"{file} came down incomplete.");
                }

                var setupMarker = Path.Combine(_runtimeDir, "MINOTRA_SETUP_RAN.txt");
                // A Kokoro venv without the marker is taken as already set up, and pip is not run
                // again. Other engines rerun their installs.
                if (File.Exists(VenvPython) && !File.Exists(setupMarker) && ReferenceEquals(Spec, KokoroSpec))
                    File.WriteAllText(setupMarker, "existing install");

                if (!File.Exists(VenvPython) || !File.Exists(setupMarker))
                {
                    _status = $"{Spec.Name} — setting up (Python + {Spec.Name})…";
                    Telemetry.Core.AppLog.Info($"{Spec.Name} first-run setup starting");

                    if (!File.Exists(VenvPython) && !CreateVenv())
                        throw new IOException($"Could not set up Python for {Spec.Name}.");

                    int step = 0;
                    foreach (var pip in Spec.PipInstalls)
                    {
                        step++;
                        _status = $"{Spec.Name} dependency {step} of {Spec.PipInstalls.Length}...";
                        // Fraction of steps done before this one. With two installs the bar shows
                        // 0, then 0.5.
                        Progress((step - 1) / (double)Spec.PipInstalls.Length);

                        Telemetry.Core.AppLog.Info($"{Spec.Name} pip dependency: {pip}");

                        if (RunProcess(VenvPython, pip, TimeSpan.FromMinutes(20)) != 0)
                            throw new IOException("A package install failed.");
                    }

                    // Written only after every install succeeded, so a failed setup reruns all of
                    // its steps next time.
                    File.WriteAllText(setupMarker, DateTime.Now.ToString("O"));
                }

                WriteServerScript();
                Progress(double.NaN);
                _status = ReferenceEquals(Spec, KokoroSpec)
                    ? $"{Spec.Name} — about to wake…"
                    : $"{Spec.Name} — finishing setup…";

                StartServerProcess();
                _status = $"{Spec.Name} — ready";
                Telemetry.Core.AppLog.Milestone($"{Spec.Name} install & setup complete");
            }
            catch (Exception ex)
            {
                _lastFailure = DateTime.Now;
                _status = $"{Spec.Name} — setup failed: {ex.Message}";
                Telemetry.Core.AppLog.Warn($"{Spec.Name} install failed: {ex.Message}");
            }
        }
        finally
        {
            _installing = false;
            Progress(double.NaN);
            _installLock.Release();
        }
    }

    // ── Server ──────────────────────────────────────────────────────────────

    /// <summary>True once every file is in place and the server process is up to receive requests.</summary>
    private bool ServerReady()
        => Spec.Downloads.All(Exists) && File.Exists(VenvPython) && _serverReady
           && _server is { HasExited: false };

    private void KillServer()
    {
        // Cleared first, so concurrent callers see the voice as down before the process is gone.
        _serverReady = false;
        // Kill(true) takes the whole process tree, including anything the Python server started.
        try { if (_server is { HasExited: false }) _server.Kill(true); } catch { }

        _ = Task.Run(EnsureReadyAsync);
    }

    private void StartServerProcess()
    {
        var psi = new ProcessStartInfo
        {
            FileName = VenvPython,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Argument order is what the server reads: script, then each download in Spec order, then
        // the custom voice folder.
        psi.ArgumentList.Add(ServerScript);
        foreach (var (_, file, _) in Spec.Downloads) psi.ArgumentList.Add(Path_(file));
        Directory.CreateDirectory(CustomVoiceDir);
        psi.ArgumentList.Add(CustomVoiceDir);

        _serverReady = false;
        _server?.Dispose();

        // Python then uses UTF-8 for its stdio, so non-ASCII text survives the JSON lines in both
        // directions.
        psi.Environment["PYTHONUTF8"] = "1";
        psi.Environment["NEUTTS_SERE_HOME"] = Path.GetDirectoryName(DeveloperVoiceDir)!;

        _server = Process.Start(psi)
            ?? throw new IOException($"{Spec.Name} process would not start.");
        JobObject.Adopt(_server);
        // Lower priority keeps synthesis from competing with the app's own work. Not every
        // environment allows the change.
        try { _server.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

        _toServer = _server.StandardInput;
        _fromServer = _server.StandardOutput;
        // An undrained stderr pipe can fill, and the server then stalls mid-write.
        _server.StandardError.ReadToEndAsync();            // drain, so stderr can never block

        // Blocks until the server prints its first line. A server that prints anything other than
        // "ready" fails the install, and the 10-minute backoff starts.
        if (_fromServer.ReadLine() != "ready")
            throw new IOException("The voice server failed to start.");

        _serverReady = true;
    }

    /// <summary>Create the engine's Python environment, trying the launcher first and then python itself.</summary>
    private bool CreateVenv()
    {
        // The py launcher is tried first, then python on the PATH.
        if (RunProcess("py", "-3 -m venv " + Quote(_runtimeDir + "\\venv")) == 0) return true;
        if (RunProcess("python", "-m venv " + Quote(_runtimeDir + "\\venv")) == 0) return true;

        return false;
    }

    /// <summary>Write the engine's server script out of the app's resources.</summary>
    private void WriteServerScript()
    {
        using var resource = typeof(KokoroEngine).Assembly.GetManifestResourceStream("Minotra.Desktop.Scripts." + Spec.ServerScript)
            ?? throw new IOException("Missing resource " + Spec.ServerScript + ".");
        using var reader = new StreamReader(resource);
        File.WriteAllText(ServerScript, reader.ReadToEnd());
    }

    internal static int RunProcess(string file, string args, TimeSpan? timeout = null)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return -1;
            // Both pipes are drained so a chatty pip cannot fill one and hang.
            p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();

            // After a timeout the process is still running, and ExitCode throws. The catch then
            // reports -1.
            p.WaitForExit((int)(timeout ?? TimeSpan.FromMinutes(5)).TotalMilliseconds);
            return p.ExitCode;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Inner quotes are escaped with a backslash so the venv path survives as one argument.
    /// </summary>
    internal static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

    internal static async Task DownloadFileAsync(string url, string destination, Action<double>? progress = null)
    {
        var tmp = destination + ".tmp";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(DownloadTimeoutMs) };
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength;

            await using var inStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using (var outStream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[1 << 16];
                long done = 0;
                int read;
                while ((read = await inStream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await outStream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    done += read;

                    // Without a Content-Length there is no fraction to report, and the bar stays
                    // indeterminate.
                    if (total is > 0)
                        progress?.Invoke(Math.Min(1.0, (double)done / total.Value));
                }
                await outStream.FlushAsync().ConfigureAwait(false);
            }

            if (total is > 0 && new FileInfo(tmp).Length != total.Value)
                throw new IOException("The download came out short.");

            // Written to .tmp and moved into place only when complete. The readiness checks look
            // only at whether the file exists.
            File.Move(tmp, destination, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    private static readonly TimeSpan ServerTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// One phrase off the warm server. The response may carry a notice, which
    /// becomes the status line.
    /// </summary>
    private bool SynthesizeToFile(string text, string voiceId, float rate, string outFile,
                                  string mood = "")
    {
        // One request in flight — the server answers one caller at a time.
        if (!_requestLock.Wait(ServerTimeout)) return false;
        try
        {
            if (!_serverReady) return false;
            var writer = _toServer ?? throw new InvalidOperationException("The voice server is not running.");
            var reader = _fromServer ?? throw new InvalidOperationException("The voice server is not running.");

            var req = JsonSerializer.Serialize(new { text, voice = voiceId, rate, mood });
            writer.WriteLine(req);
            writer.Flush();

            var deadline = DateTime.UtcNow + ServerTimeout;
            string? response;
            // One deadline covers the whole exchange, so stdout chatter from the libraries cannot
            // stretch the wait past 20 s.
            do
            {
                var line = reader.ReadLineAsync();
                var remaining = deadline - DateTime.UtcNow;
                // Checked before waiting because Task.Wait rejects a negative timeout. Once the
                // deadline has passed, the remaining time can go below zero.
                if (remaining <= TimeSpan.Zero || !line.Wait(remaining))
                {
                    Telemetry.Core.AppLog.Warn(
                        $"{Spec.Name} server gave no answer in {ServerTimeout.TotalSeconds:0}s — restarting.");
                    // KillServer also starts EnsureReadyAsync. With the files already in place,
                    // that only relaunches the server.
                    KillServer();
                    return false;
                }
                response = line.Result;
                // Libraries chatter on stdout too; the protocol answer is the
                // line that carries our prefix, so skip whatever else.
            }
            while (response != null && !response.StartsWith(ResponsePrefix, StringComparison.Ordinal));

            // A null line means the server's stdout has closed. ServerReady stays false until a
            // new server prints "ready".
            if (response == null) { _serverReady = false; return false; }
            using var doc = JsonDocument.Parse(response[ResponsePrefix.Length..]);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                Telemetry.Core.AppLog.Warn($"{Spec.Name} synthesis: {err.GetString()}");
                return false;
            }
            if (doc.RootElement.TryGetProperty("na", out var notice)
                && notice.GetString() is { Length: > 0 } n)
                _status = $"{Spec.Name} — {n}";

            var b64 = doc.RootElement.GetProperty("wav_base64").GetString() ?? "";
            File.WriteAllBytes(outFile, Convert.FromBase64String(b64));

            // A response that decodes to 44 bytes or fewer holds no audio and counts as a failure.
            return File.Exists(outFile) && new FileInfo(outFile).Length > 44;  // 44 bytes = an empty RIFF header
        }
        finally { _requestLock.Release(); }
    }
}
