/*
 * Turns session calls into spoken radio lines, one at a time. Speak filters each call, picks the
 * role that voices it for the current phase, and puts it on a small bounded queue. Run drains that
 * queue on the STA worker and drops calls that are stale, held back by the radio window, or
 * rejected by the gate. It then gives each remaining call its own STA thread running SpeakNow and
 * waits up to CallTimeout for it. SpeakNow builds the line from a canned phrase or the optional
 * writer, filters out repeats, waits for clear air and plays it through Pocket, Kokoro or Windows
 * speech. callGeneration acts as a shared cancel token: any bump makes the call that captured the
 * older value stop at its next IsCurrent check.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telemetry.Core;

namespace Minotra.Desktop.Services;

/// <summary>
/// Speaks pit-wall calls aloud, worded like a radio engineer (VoiceLines). Uses the local neural voices,
/// falling back to Windows TTS (System.Speech - built in, fully local, works offline).
/// Calls arrive from the background threads that watch the session, are queued, and spoken
/// one at a time from a dedicated STA thread (SAPI requires STA; it also never speaks over
/// itself, which is exactly how a real radio behaves).
/// Thread-safe enqueue; speech runs on its own thread and never blocks the UI or the watchers.
/// </summary>
public sealed class CallSpeaker : IDisposable
{
    /// <summary>
    /// Section prefixes inside a situation string; SituationForRole keeps or drops each tagged
    /// section depending on the role.
    /// </summary>
    public const string GapsTag = "§gaps:";
    public const string StrategyTag = "§strategy:";

    private readonly Thread worker;
    /// <summary>
    /// Capacity 4, so TryAdd fails once four calls are waiting; the queued time lets spotter calls
    /// be judged stale later.
    /// </summary>
    private readonly BlockingCollection<(string Kind, string Message, string Situation, string Phase, string Facts, RadioRole Role, DateTime Queued)> queue = new(4);
    private volatile bool disposed;
    private readonly SpeechGate gate = new();
    /// <summary>
    /// These three last-spoken fields are read and written only under lock(gate) in Run and feed
    /// gate.ShouldSpeak.
    /// </summary>
    private DateTime? lastSpokenAt;
    private string? lastSpokenKind, lastSpokenMessage;
    /// <summary>
    /// Either engine may be null; SpeakNow then falls back to Kokoro or to Windows speech.
    /// </summary>
    private readonly KokoroEngine? kokoro, pocket;
    private string lastEngine = "";
    private string pocketVoice = KokoroEngine.PocketSpec.DefaultVoice;
    /// <summary>
    /// Bumped by Preview, by interrupt kinds in Speak, when a car first comes alongside, and by Run
    /// before each call; SpeakNow compares its captured value against it.
    /// </summary>
    private int callGeneration;                         // generation counter - bump it to drop whatever is queued or mid-sentence
    /// <summary>
    /// Guarded by locking the queue itself and trimmed to MaxRecentLines, oldest first.
    /// </summary>
    private readonly Queue<string> recentLines = new(); // lines actually spoken, for the model not to repeat itself
    private const int MaxRecentLines = 4;
    /// <summary>
    /// Run stops waiting after this long, but the abandoned call thread keeps going until its
    /// generation goes stale.
    /// </summary>
    internal static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(45);  // one call, including any model think time
    /// <summary>
    /// SpeakNow allows twice this, 3 s from queueing, before dropping a spotter call just ahead of
    /// playback.
    /// </summary>
    public static readonly TimeSpan SpotterMaxAge = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Lines from other roles older than this are ignored by RepeatsOtherRole and pruned from
    /// spokenByRole.
    /// </summary>
    public static readonly TimeSpan CrossRoleWindow = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Terse calls (critical or formal) get the quick writer timeout; casual calls get
    /// WriterTimeout.
    /// </summary>
    internal static readonly TimeSpan WriterQuickTimeout = TimeSpan.FromSeconds(2.5);
    internal static readonly TimeSpan WriterTimeout = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan WriterLongTimeout = TimeSpan.FromSeconds(10);
    private static readonly HashSet<string> StopWords = new(RadioText.StopWords);
    /// <summary>
    /// Static, so appends to the daily radio log are serialised across every call thread and every
    /// instance.
    /// </summary>
    private static readonly object LogLock = new();
    public string LastEngine { get => lastEngine; private set => lastEngine = value; } // how the last call actually played: Pocket, Kokoro or Windows voice
    public string PocketVoice { get => pocketVoice; set => pocketVoice = value; }
    private EngineerWriter? writer;          // optional AI engineer; null or model-not-ready = canned fallback
    public EngineerWriter? Writer { get => writer; set => writer = value; }
    private string engineerLines = RadioText.AiEngineerLines;
    public string EngineerLines { get => engineerLines; set => engineerLines = value; }
    private bool enabled = true;
    public bool Enabled { get => enabled; set => enabled = value; }
    private string voiceEngine = VoiceEngines.Kokoro;
    public string VoiceEngine { get => voiceEngine; set => voiceEngine = value; }   // Pocket or Kokoro = local neural voices; anything else = Windows built-in
    private string kokoroVoice = RadioText.DefaultKokoroVoice;
    public string KokoroVoice { get => kokoroVoice; set => kokoroVoice = value; }
    private string sapiVoice = "";
    public string SapiVoice { get => sapiVoice; set => sapiVoice = value; }
    public VoiceDelivery Delivery { get => delivery; set => delivery = value; }
    private VoiceDelivery delivery = VoiceDelivery.Urgent;
    /// <summary>
    /// Per-phase role settings; RolesFor picks one by phase name and uses Engineer alone for any
    /// other phase.
    /// </summary>
    private RadioRole rolesPractice = RadioRoles.DefaultFor(RadioText.Practice);
    private RadioRole rolesQualifying = RadioRoles.DefaultFor(RadioText.Qualifying);
    private RadioRole rolesRace = RadioRoles.DefaultFor(RadioText.Race);
    /// <summary>
    /// Keys come from RoleVoiceKey; a missing or empty entry falls back to the engine's general
    /// voice.
    /// </summary>
    private IReadOnlyDictionary<string, string> roleVoices = new Dictionary<string, string>();
    /// <summary>
    /// While set, Speak only accepts kinds listed in RadioText.PreDrivingKinds.
    /// </summary>
    public volatile bool HoldUntilDriving = true;
    /// <summary>
    /// While set, WaitForClearAir holds every non-critical call.
    /// </summary>
    private bool carAlongside;
    /// <summary>
    /// Written by call threads after a spotter line plays and read by Run, hence volatile.
    /// </summary>
    private volatile string? lastSpotterSaid;
    private readonly RadioWindow radioWindow = new();
    /// <summary>
    /// Shared across call threads under lock on the list itself; holds lines from all roles for the
    /// cross-role echo check.
    /// </summary>
    private readonly List<(DateTime At, RadioRole Role, string Line)> spokenByRole = new();
    private readonly SpeechVariety variety = new();

    public CallSpeaker(KokoroEngine? kokoro = null, KokoroEngine? pocket = null)
    {
        this.kokoro = kokoro;
        this.pocket = pocket;
        // Background thread, so it does not keep the process alive after the UI exits.
        worker = new Thread(Run) { IsBackground = true, Name = "Radio speaker" };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    public string VoiceStatusText
    {
        get
        {
            // Kokoro shows only its engine status; Pocket adds a note on how the last call really
            // played, since it may have fallen back.
            if (VoiceEngine == VoiceEngines.Kokoro) return kokoro?.Status ?? "";
            if (VoiceEngine == VoiceEngines.Pocket)
                return pocket?.Status + (LastEngine == RadioText.PocketPlayed ? RadioText.AfterPocketNote
                    : LastEngine == RadioText.KokoroPlayed ? RadioText.AfterKokoroNote
                    : LastEngine == RadioText.SapiPlayed ? RadioText.AfterSapiNote : "");
            // Any other engine setting is reported as the Windows voice catalogue.
            return WindowsVoiceCatalog.Describe();
        }
    }

    /// <summary>Speaks a sample line straight away, outside the queue.</summary>
    public void Preview(string phrase = "Box lap 12 to 15, box now",
        RadioRole role = RadioRole.Engineer,
        string? moodOverride = null, string? voiceOverride = null)
    {
        if (disposed) return;    // the speaker has shut down - drop the preview rather than speak after it
        // Bumping the generation cuts off any call mid-sentence so the sample is heard at once.
        var gen = Interlocked.Increment(ref callGeneration);
        // Bypasses the queue and Run's gate and window checks, but still goes through SpeakNow's
        // own checks, including the clear-air wait.
        var thread = new Thread(() => SpeakNow("Note", phrase, "", "", gen, "",
            role, moodOverride: moodOverride, voiceOverride: voiceOverride)) { IsBackground = true, Name = "Radio call" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Which calls are worth speaking.</summary>
    public static bool IsActionable(string kind) => kind != null && RadioText.ActionableKinds.Contains(kind);

    /// <summary>
    /// Fixed-line kinds are also treated as canned-only, so the writer never rewords them.
    /// </summary>
    internal static bool IsFixedLine(string kind) => RadioText.FixedLineKinds.Contains(kind);

    /// <summary>
    /// Canned-only kinds are spoken from VoiceLines without asking the writer.
    /// </summary>
    internal static bool IsCannedOnly(string kind) =>
        IsFixedLine(kind) || (kind != null && RadioText.CannedOnlyKinds.Contains(kind));

    /// <summary>
    /// Rephrased kinds send the writer the finished canned line to reword instead of the raw facts.
    /// </summary>
    internal static bool IsRephrased(string kind) => kind != null && RadioText.RephrasedKinds.Contains(kind);

    /// <summary>
    /// Formal kinds are never casual, so they get no mood flavour and the quick writer timeout.
    /// </summary>
    internal static bool IsFormal(string kind) => kind != null && RadioText.FormalKinds.Contains(kind);

    public void Speak(string kind, string message, string situation = "", string phase = "", string facts = "")
    {
        // Drops calls when disposed, muted, empty or of a kind not worth speaking.
        if (disposed || !Enabled || string.IsNullOrEmpty(message) || !IsActionable(kind)) return;
        if (HoldUntilDriving && !RadioText.PreDrivingKinds.Contains(kind)) return;
        // Drops the call when the phase's role settings give no speaker for this kind.
        if (RadioRoles.Speaker(kind, RolesFor(phase)) is not RadioRole role) return;
        // Stamped in UTC; Run and SpeakNow measure spotter age against this.
        var call = (kind, message, situation, phase, facts, role, DateTime.UtcNow);
        // Only the call already running is cut off: queued calls get a fresh generation when Run
        // starts them.
        if (RadioText.InterruptKinds.Contains(kind))
            Interlocked.Increment(ref callGeneration);
        // A full queue silently drops non-urgent calls; an urgent one evicts the oldest waiting
        // call and tries once more, so it still plays after the calls ahead of it.
        if (!queue.TryAdd(call) && SpeechGate.IsUrgent(kind))
        {
            queue.TryTake(out _);
            queue.TryAdd(call);
        }
    }

    public RadioRole RolesPractice { get => rolesPractice; set => rolesPractice = value; }
    public RadioRole RolesQualifying { get => rolesQualifying; set => rolesQualifying = value; }
    public RadioRole RolesRace { get => rolesRace; set => rolesRace = value; }

    /// <summary>
    /// Exact string match on the phase; empty or unknown phases map to Engineer only.
    /// </summary>
    public RadioRole RolesFor(string phase) =>
        phase == RadioText.Practice ? RolesPractice
        : phase == RadioText.Qualifying ? RolesQualifying
        : phase == RadioText.Race ? RolesRace
        : RadioRole.Engineer;

    public IReadOnlyDictionary<string, string> RoleVoices { get => roleVoices; set => roleVoices = value; }

    /// <summary>
    /// Joins engine and role name with RadioText.RoleKeySeparator, giving one voice setting per
    /// engine and role.
    /// </summary>
    public static string RoleVoiceKey(string engine, RadioRole role) => $"{engine}{RadioText.RoleKeySeparator}{role}";

    internal string VoiceFor(RadioRole role, string engine)
    {
        // Pocket and Kokoro use their own voice settings; any other engine name uses the Windows
        // voice.
        string fallback = engine == VoiceEngines.Pocket ? PocketVoice
            : engine == VoiceEngines.Kokoro ? KokoroVoice
            : SapiVoice;
        return RoleVoices.TryGetValue(RoleVoiceKey(engine, role), out var voice) && voice.Length > 0 ? voice : fallback;
    }

    public bool CarAlongside { get => carAlongside; private set => carAlongside = value; }

    public void SetCarAlongside(bool alongside)
    {
        // Only the change from no car to car alongside bumps the generation; repeated true or a
        // clear does not.
        if (alongside && !CarAlongside)
            Interlocked.Increment(ref callGeneration);
        CarAlongside = alongside;
    }

    public void WarmSpotter()
    {
        // Pre-synthesises the spotter phrases on the active neural engine; nothing is warmed for
        // Windows speech.
        var engine = VoiceEngine == VoiceEngines.Pocket ? pocket : VoiceEngine == VoiceEngines.Kokoro ? kokoro : null;
        if (engine == null) return;
        string mood = Writer?.Mood ?? "";
        engine.Warm(SideBySideSpotter.Phrases, VoiceFor(RadioRole.Spotter, VoiceEngine), Delivery,
            RadioSpeech.Pace(RadioText.SpotterKind, mood, true), CoachStyle.Effective(mood).ToLowerInvariant());
    }

    /// <summary>
    /// Non-clear messages are always news. A clear call counts only when the last spotter line was
    /// not itself a clear call: after "car left" a clear passes, after a clear it does not, and
    /// with nothing said yet it does not.
    /// </summary>
    public static bool ClearIsNews(string message, string? lastSpotterSaid) =>
        !message.StartsWith(RadioText.ClearCall, StringComparison.Ordinal)
        || lastSpotterSaid != null && !lastSpotterSaid.StartsWith(RadioText.ClearCall, StringComparison.Ordinal);

    /// <summary>
    /// Only spotter calls go stale, either when another spotter call is queued behind them or after
    /// 1.5 s; one queued 2 s ago is skipped.
    /// </summary>
    public static bool SpotterCallStale(string kind, DateTime queued, DateTime now, bool newerQueued) =>
        kind == RadioText.SpotterKind && (newerQueued || now - queued > SpotterMaxAge);

    public RadioWindow Window => radioWindow;

    /// <summary>
    /// Any unrecognised value maps to Normal.
    /// </summary>
    public static Chattiness ParseChattiness(string value) =>
        value == RadioText.MinimalChattiness ? Chattiness.Minimal
        : value == RadioText.ChattyChattiness ? Chattiness.Chatty
        : Chattiness.Normal;

    public void MuteFor(TimeSpan span) => Window.MuteFor(span);

    /// <summary>
    /// Polls every 100 ms from the time SpeakNow started, so writer and synthesis time count toward
    /// MaxWait; returns true only when the call may start now.
    /// </summary>
    private bool WaitForClearAir(string kind, DateTime since)
    {
        while (!disposed)
        {
            var waited = DateTime.UtcNow - since;
            // Critical calls skip this branch and still talk over a car alongside; other calls
            // wait silently and give up after MaxWait.
            if (CarAlongside && !RadioEtiquette.IsCritical(kind))
            {
                if (waited > RadioEtiquette.MaxWait(kind)) return false;
                Thread.Sleep(100);
            }
            else
            {
                if (Window.CanTalkNow(kind, waited)) return true;
                if (waited > RadioEtiquette.MaxWait(kind))
                {
                    AppLog.Info($"[voice] {kind} dropped: no gap on the radio within {RadioEtiquette.MaxWait(kind).TotalSeconds:0.#}s");
                    return false;
                }
                // Gives up the slot when a critical call is waiting in the queue behind this one.
                if (queue.ToArray().Any(c => RadioEtiquette.IsCritical(c.Kind))) return false;
                Thread.Sleep(100);
            }
        }
        // Reached only after Dispose, so nothing plays.
        return false;
    }

    public static string ClipMood(RadioRole role, string mood)
    {
        // A mood named after the spotter or strategist wins over the role; otherwise the role
        // picks the clip and other roles use the coach style.
        if (mood.Equals(RadioText.SpotterMood, StringComparison.OrdinalIgnoreCase)) return RadioText.SpotterClip;
        if (mood.Equals(RadioText.StrategistMood, StringComparison.OrdinalIgnoreCase)) return RadioText.StrategistClip;
        return role switch
        {
            RadioRole.Strategist => RadioText.StrategistClip,
            RadioRole.Spotter => RadioText.SpotterClip,
            _ => CoachStyle.Effective(mood).ToLowerInvariant(),
        };
    }

    public static string SituationForRole(string situation, RadioRole role)
    {
        // Strings with no section mark pass through unchanged for every role.
        if (string.IsNullOrEmpty(situation) || !situation.Contains('§')) return situation;
        var parts = situation.Split('§');
        // The first section, the general situation, is always kept.
        var kept = new List<string> { parts[0].Trim() };
        foreach (var part in parts.Skip(1))
        {
            string tagged = RadioText.SectionMark + part;
            bool gaps = tagged.StartsWith(GapsTag);
            bool strategy = tagged.StartsWith(StrategyTag);
            // Gaps go to strategist and spotter, strategy only to the strategist, and any other
            // tagged section is dropped; for the Engineer, general, gaps and strategy sections
            // give just the general part.
            if (gaps && (role == RadioRole.Strategist || role == RadioRole.Spotter))
                kept.Add(tagged.Substring(GapsTag.Length).Trim());
            if (strategy && role == RadioRole.Strategist)
                kept.Add(tagged.Substring(StrategyTag.Length).Trim());
        }
        // Empty pieces are removed before joining so no blank sentences appear.
        return string.Join(RadioText.SentenceBreak, kept.Where(s => s.Length > 0));
    }

    public static bool RepeatsOtherRole(string line, RadioRole role, IEnumerable<(DateTime, RadioRole, string)> spoken, DateTime now)
    {
        var words = ContentWords(line);
        // Lines with fewer than three content words are never called echoes.
        if (words.Count < 3) return false;
        foreach (var (at, speaker, said) in spoken)
        {
            if (speaker == role || now - at > CrossRoleWindow) continue;
            var other = ContentWords(said);
            if (other.Count < 3) continue;
            int shared = words.Count(other.Contains);
            // Needs at least three shared words making up 40% of the smaller set. With 6 and 8
            // words and 3 shared, 30 >= 24 counts as an echo; with 10 and 10 and 3 shared, 30 < 40
            // does not.
            if (shared >= 3 && shared * 10 >= Math.Min(words.Count, other.Count) * 4) return true;
        }
        return false;
    }

    /// <summary>
    /// Lower-cased regex words minus stop words, as a set, so repeated words count once.
    /// </summary>
    private static HashSet<string> ContentWords(string text) =>
        Regex.Matches(text.ToLowerInvariant(), RadioText.WordPattern)
            .Select(m => m.Value)
            .Where(w => !StopWords.Contains(w))
            .ToHashSet();

    private string[] RecentLines()
    {
        // Returns a copy so the writer can read it while other call threads add lines.
        lock (recentLines) return recentLines.ToArray();
    }

    internal string[] RecentlySpoken() => RecentLines();

    private void Remember(string line)
    {
        lock (recentLines)
        {
            // Keeps only the last four lines, oldest removed first.
            recentLines.Enqueue(line);
            while (recentLines.Count > MaxRecentLines) recentLines.Dequeue();
        }
    }

    private void Run()
    {
        try
        {
            // Blocks until a call arrives; the loop ends once Dispose completes adding and the
            // queue is empty.
            foreach (var (kind, message, situation, phase, facts, role, queued) in queue.GetConsumingEnumerable())
            {
                if (disposed) break;
                // Calls arriving while disabled are taken off the queue and discarded.
                if (!Enabled) continue;
                // A spotter call is skipped when it has aged, when a newer spotter call is
                // waiting, or when it is a clear call with no news.
                if (SpotterCallStale(kind, queued, DateTime.UtcNow, queue.ToArray().Any(c => c.Kind == RadioText.SpotterKind))
                    || kind == RadioText.SpotterKind && !ClearIsNews(message, lastSpotterSaid))
                {
                    AppLog.Info($"[voice] {kind} skipped, stale or no news: {message}");
                }
                else if (Window.ShouldDrop(kind))
                {
                    AppLog.Info($"[voice] {kind} held back at {Window.Level}{(Window.MutedFor > TimeSpan.Zero ? " (muted)" : "")}");
                }
                else
                {
                    lock (gate)
                    {
                        // Recorded before speaking, so a call later dropped inside SpeakNow still
                        // counts for the gate.
                        if (!gate.ShouldSpeak(kind, message, DateTime.Now, lastSpokenAt, lastSpokenKind, lastSpokenMessage)) continue;
                        lastSpokenAt = DateTime.Now;
                        lastSpokenKind = kind;
                        lastSpokenMessage = message;
                    }
                    // A new generation per call stops any earlier call still running past its
                    // timeout.
                    int gen = Interlocked.Increment(ref callGeneration);
                    var thread = new Thread(() => SpeakNow(kind, message, situation, phase, gen, facts, role, queued))
                        { IsBackground = true, Name = "Radio call" };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    // Waits for the call to finish so calls never overlap; after CallTimeout it
                    // moves on without stopping the thread.
                    if (!thread.Join(CallTimeout))
                        AppLog.Warn($"[voice] call still running after {CallTimeout.TotalSeconds:0.#}s" + " - moving on to the next one");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the worker loop; only its message is logged.
            AppLog.Warn("[voice] speaker stopped: " + ex.Message);
        }
    }

    private void SpeakNow(string kind, string message, string situation, string phase, int gen, string facts = "",
        RadioRole role = RadioRole.Engineer, DateTime? queuedAt = null, string? moodOverride = null, string? voiceOverride = null)
    {
        // Reads the counter with a volatile read; any bump after this call started makes it false.
        bool IsCurrent() => Volatile.Read(ref callGeneration) == gen;

        var clock = Stopwatch.StartNew();
        var started = DateTime.UtcNow;
        try
        {
            if (!IsCurrent()) return;
            // An empty canned line means VoiceLines has nothing to say for this kind, so the call
            // ends.
            string canned = VoiceLines.Radio(kind, message);
            if (canned.Length == 0) return;
            // Critical and formal calls stay plain and terse; only casual ones get mood flavour.
            bool casual = !RadioEtiquette.IsCritical(kind) && !IsFormal(kind);
            string mood = moodOverride ?? Writer?.Mood ?? "";
            string line = WithUrgentTail(kind, ToPhrase(casual ? CoachStyle.Flavour(mood, kind, canned, false) : canned));
            string engine = RadioText.SapiPlayed;
            string source = RadioText.CannedSource;
            long writeMs = 0;
            // Kept as the plain fallback for the echo check and as the input for rephrased kinds.
            string cannedLine = line;
            bool terse = !casual;
            if (EngineerLines == RadioText.AiEngineerLines)
            {
                var author = Writer;
                // The writer is asked only in AI mode, never for canned-only kinds or the spotter.
                if (author != null && !IsCannedOnly(kind) && role != RadioRole.Spotter)
                {
                    var writeClock = Stopwatch.StartNew();
                    string brief = SituationForRole(situation, role);
                    // With no situation for this role, the writer gets the phase (or the
                    // unknown-phase text) plus a no-situation note.
                    string context = brief.Length > 0 ? brief : (phase.Length > 0 ? phase : RadioText.UnknownPhase) + RadioText.NoSituation;
                    string roleBrief = RadioRoles.Brief(role);
                    if (roleBrief.Length > 0) context = roleBrief + RadioText.BriefSeparator + context;
                    var request = IsRephrased(kind)
                        ? new CallRequest(kind, "", cannedLine, context, RecentLines(), phase, author.Mood, terse)
                        : new CallRequest(kind, facts.Length > 0 ? facts : message, "", context, RecentLines(), phase, author.Mood, terse);
                    // A null result means the writer missed its timeout or declined, and the
                    // canned line stays with the fallback source.
                    string? written = author.TryWrite(request, terse ? WriterQuickTimeout : WriterTimeout, false);
                    writeMs = writeClock.ElapsedMilliseconds;
                    if (written != null)
                    {
                        line = WithUrgentTail(kind, written);
                        source = RadioText.WrittenSource;
                    }
                    else
                    {
                        source = RadioText.FallbackSource;
                    }
                }
            }

            // The third argument is true for formal lines and writer lines, and false only for
            // casual canned lines.
            line = RadioSpeech.Humanize(kind, line, !casual || source == RadioText.WrittenSource, Random.Shared);
            if (!CoachStyle.Profanity) line = CoachStyle.CleanLanguage(line);
            line = SpokenText.Prepare(line, !casual);
            float pace = RadioSpeech.Pace(kind, mood, !casual);
            if (kind == RadioText.SpotterKind)
            {
                // Spotter calls throw away the processed text and speak the raw message, skipping
                // the variety check.
                line = message;
            }
            else
            {
                // Null means the line counts as a repeat and the call is dropped; critical and
                // non-casual lines are passed as strict.
                string? varied = variety.Apply(line, !casual || RadioEtiquette.IsCritical(kind), DateTime.UtcNow);
                if (varied == null)
                {
                    AppLog.Info("[voice] " + kind + " dropped as a repeat: " + line);
                    return;
                }
                line = varied;
            }

            if (casual && kind != RadioText.SpotterKind)
            {
                List<(DateTime, RadioRole, string)> recent;
                lock (spokenByRole) recent = spokenByRole.Select(s => (s.At, s.Role, s.Line)).ToList();
                if (RepeatsOtherRole(line, role, recent, DateTime.UtcNow))
                {
                    // The canned line, humanised without flourish, is the replacement when a
                    // written line echoes another role.
                    string plain = SpokenText.Prepare(RadioSpeech.Humanize(kind, cannedLine, false, Random.Shared), false);
                    // Swaps only when the echo came from the writer and the canned text does not
                    // echo too; otherwise the call is dropped.
                    if (source == RadioText.WrittenSource && !RepeatsOtherRole(plain, role, recent, DateTime.UtcNow))
                    {
                        AppLog.Info($"[voice] {kind} ({role}) echoed another role, using the canned line instead of: {line}");
                        line = plain;
                        source = RadioText.CannedAfterRepeatSource;
                    }
                    else
                    {
                        AppLog.Info($"[voice] {kind} ({role}) dropped, another role just said it: {line}");
                        return;
                    }
                }
            }
            lock (spokenByRole)
            {
                // Recorded before playback, so a line later cut off still counts for echo checks
                // and the writer's recent lines.
                spokenByRole.Add((DateTime.UtcNow, role, line));
                spokenByRole.RemoveAll(s => DateTime.UtcNow - s.At > CrossRoleWindow);
            }
            Remember(line);

            var neural = VoiceEngine == VoiceEngines.Pocket ? pocket : VoiceEngine == VoiceEngines.Kokoro ? kokoro : null;
            // Synthesis starts before the clear-air wait so audio is ready when the gap opens;
            // Preview can force a voice.
            var stream = neural?.BeginSpeech(line, voiceOverride ?? VoiceFor(role, VoiceEngine), Delivery, pace,
                ClipMood(role, mood), kind == RadioText.SpotterKind);
            // If Pocket cannot start, Kokoro tries with its own role voice and default clip before
            // Windows speech.
            if (stream == null && VoiceEngine == VoiceEngines.Pocket && kokoro != null)
            {
                neural = kokoro;
                stream = kokoro.BeginSpeech(line, VoiceFor(role, VoiceEngines.Kokoro), Delivery, pace, "", false);
            }
            long prepareMs = clock.ElapsedMilliseconds;
            // The generation is checked again because a newer call or a car alongside may have
            // bumped it during the wait.
            if (!WaitForClearAir(kind, started) || !IsCurrent()) return;
            // Spotter calls queued more than 3 s ago are too old to be useful and are dropped.
            if (kind == RadioText.SpotterKind && queuedAt is DateTime queued && DateTime.UtcNow - queued > SpotterMaxAge + SpotterMaxAge)
                return;
            long waitMs = clock.ElapsedMilliseconds - prepareMs;
            long playMs = 0;
            if (stream != null)
            {
                engine = neural == pocket ? RadioText.PocketPlayed : RadioText.KokoroPlayed;
                // Play polls IsCurrent to stop mid-line; a false result sends the line to Windows
                // speech.
                if (!neural!.Play(stream, IsCurrent, out playMs))
                    engine = RadioText.SapiPlayed;
            }
            // Also the path when no neural stream exists, but only if the call is still current.
            if (engine == RadioText.SapiPlayed && IsCurrent())
            {
                using var synth = new SpeechSynthesizer();
                // Neural voice names do not fit SAPI, so a neural fallback uses the general
                // Windows voice instead of a role voice.
                string voice = VoiceEngine == VoiceEngines.Sapi ? VoiceFor(role, VoiceEngines.Sapi) : SapiVoice;
                if (!string.IsNullOrEmpty(voice))
                {
                    try { synth.SelectVoice(voice); }
                    catch { /* voice not installed - keep the default one */ }
                }
                synth.Rate = SpeechPauses.SapiRate(Delivery);
                // Synchronous and blocks this call thread until done; generation bumps do not
                // interrupt it.
                synth.Speak(BuildPrompt(line, Delivery));
            }
            // Set even when the call was cut off, which is what VoiceStatusText reports.
            LastEngine = engine;
            if (IsCurrent())
                AppLog.Info($"[voice] {engine} {kind} ({Delivery}) {source}: write {writeMs} ms, wait {waitMs} ms, " +
                    $"play {playMs} ms, total {clock.ElapsedMilliseconds} ms: {line}");
            if (IsCurrent())
                LogSpoken(kind, source, line, role);
            // Only a line that was actually current is remembered for ClearIsNews.
            if (kind == RadioText.SpotterKind && IsCurrent())
                lastSpotterSaid = message;
        }
        catch (Exception ex)
        {
            AppLog.Warn("[voice] call failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void LogSpoken(string kind, string source, string line, RadioRole role)
    {
        try
        {
            // One JSON object per line, in a file named by local date.
            string json = JsonSerializer.Serialize(new { at = DateTimeOffset.Now, kind, role = role.ToString(), source, line });
            string path = Path.Combine(AppPaths.LogsDir, $"radio-{DateTime.Now:yyyy-MM-dd}.jsonl");
            lock (LogLock)
            {
                // Creates the log folder on every write, so a deleted folder is recreated.
                Directory.CreateDirectory(AppPaths.LogsDir);
                File.AppendAllText(path, json + Environment.NewLine);
            }
        }
        catch
        {
            // the radio log is best effort
        }
    }

    internal static PromptBuilder BuildPrompt(string text, VoiceDelivery delivery)
    {
        var prompt = new PromptBuilder();
        var parts = SpeechPauses.Split(text);
        // Text with no pause marks is spoken as a single piece.
        if (parts.Count == 0)
        {
            prompt.AppendText(text);
            return prompt;
        }
        foreach (var (part, pauseMs) in parts)
        {
            prompt.AppendText(part);
            // Pauses scale with delivery; a result of zero adds no break.
            int ms = SpeechPauses.ScaledMs(pauseMs, delivery);
            if (ms > 0) prompt.AppendBreak(TimeSpan.FromMilliseconds(ms));
        }
        return prompt;
    }

    internal string WithUrgentTail(string kind, string line)
    {
        // Only urgent box calls get the tail, and never when the line already holds either box
        // marker.
        if (Delivery != VoiceDelivery.Urgent || kind != RadioText.BoxKind
            || line.Contains(RadioText.BoxMarker) || line.Contains(RadioText.BoxMarkerAlt))
            return line;
        return line + RadioText.BoxTail;
    }

    public static string ToPhrase(string message)
    {
        // Substitutions apply in order, each on the result of the one before.
        foreach (var (from, to) in RadioText.PhraseSubstitutions)
            message = message.Replace(from, to);
        return message.Trim();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Ends Run's consuming loop once the queue drains.
        queue.CompleteAdding();
        // Waits at most 2 s; call threads are background threads and may still be finishing.
        worker.Join(TimeSpan.FromSeconds(2));
    }
}
