using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telemetry.Core;

namespace Minotra.Desktop.Services;

/// <summary>
/// Drafts a strategy call with a LOCAL language model (Ollama's OpenAI-compatible endpoint
/// by default — no cloud, no key). The model may only PHRASE the deterministic engine's
/// pick: it is given the chosen action plus the engine's facts and must wrap them, never
/// invent laps or states. Everything here is best-effort by design: any failure returns
/// null and the app says the deterministic sentence instead.
/// </summary>
public sealed class EngineerWriter
{
    public const string DefaultEndpoint = "http://localhost:11434/v1";

    /// <summary>How a 'coach. …' call is shaped (a dedicated coach register): name the
    /// corner the facts use, give the one simple thing to try, encourage.</summary>
    public const string CoachGuidance
        = "For a COACH call you are a driving coach helping the driver learn the track: name the corner the way the facts do, say where the time goes (braking point, minimum speed, throttle, exit, running wide) and give ONE simple thing to try next lap. Encouraging, specific, never a list. Praise a fix when it worked.";

    /// <summary>The strategist's system prompt: pick one of the simulated candidates and
    /// answer with a JSON decision.</summary>
    public const string StrategistSystemPrompt =
        "You are a championship-winning race strategist. You are given the deterministic strategy engine's numbers: simulated candidates (ranked), the fuel window, the undercut math, tyre life, weather and confidence. Pick the best of the given candidates — never invent laps, gaps, times or rivals that are not in the input. Reply with ONLY a JSON object, no other text: {\"candidate\": the number of the simulated candidate you pick (1, 2 or 3); \"kind\": one of BOX_WINDOW, BOX_SOON, UNDERCUT, OVERCUT, STAY_OUT, MONITOR; \"boxLap\": the lap to box (number, or null when no stop is advised); \"gainSeconds\": expected gain vs the alternative (number, or null); \"rationale\": the REASON only, one short spoken sentence under 20 words, contractions, with NO numbers, laps, times or names (the engine says the lap and the gain itself), e.g. 'Clear track after the stop and the tyres are going off.'}. The rationale is a spoken thought that links cause and effect ('so', 'because', 'which means'), about what matters MOST right now (a car close behind or ahead, tyres dropping off, the fuel), never a checklist like 'track dry, tyres stable, gap safe'. Good: 'He's all over you, so no stop, just keep it clean.' boxLap must be inside the fuel window and within the fuel you have left. Never repeat a line already said; pick what is new. Safety: propose BOX_WINDOW at most, never an immediate stop; urgent stops are handled elsewhere.";

    /// <summary>System prompt for the POST-SESSION debrief: warmer and longer than a
    /// radio call (a few spoken sentences, no lists), reasoning about cause and effect.
    /// </summary>
    public const string DebriefCoachSystem =
        "You are a championship-winning race engineer debriefing your driver after a session. You are given the result, the pace and tyre numbers, every strategy call with what the driver actually did, and a what-if analysis of the pit stop timing. Give a short spoken-style debrief: two to four short sentences, plain words, contractions, numbers as words. Say what won it or lost it, name the one call that mattered most, and one thing to do differently next time. Only use numbers given in the input — never invent laps, gaps or times. No lists, no headers, no quotes, just the words you would say.";

    private const string NoSwearing =
        "Swear words are banned: always say heck, hell, crikey, sugar, drat, daft, or just leave them out — never any other profanity.";

    /// <summary>
    /// The leading and trailing spaces let this string be concatenated straight between the
    /// swearing rule and the tone. RewordRules relies on the same spacing.
    /// </summary>
    private const string DeliveryRules =
        " Speak as one short radio call to your driver: plain words, contractions, numbers as words, no lists. Use only the facts you are given — never invent laps, gaps, times, names or corners. ";

    private const string RewordRules =
        " Copy the facts exactly: same keys, gaps and seconds (use them where they fit, or keep the line as it is — never invent or swap a number). You are talking to your driver, so address them as 'you'/'your' (never name yourself). Sound like you are saying it live, and end with a full stop if it fits. ";

    private readonly object _backoffLock = new();
    private DateTime _backoffUntilUtc = DateTime.MinValue;

    /// <summary>True while a multi-candidate strategist call is in flight. The ordinary
    /// reword path SKIPS while this is set, so the two queries never stack.</summary>
    private int _strategistInFlight;
    public bool StrategistBusy => Volatile.Read(ref _strategistInFlight) > 0;

    /// <summary>Set once the endpoint rejected the JSON response format; later strategist
    /// calls go without it.</summary>
    private volatile bool _jsonModeUnsupported;

    /// <summary>The last request's failure, if any.</summary>
    private Exception? lastRequestError;

    /// <summary>A cancelled (timed-out) request or a rejected one (400) is retried next
    /// time; any other failure pauses requests for a while.</summary>
    private void RecordOutcome(Exception error)
    {
        // A timeout here surfaces as OperationCanceledException (TaskCanceledException derives
        // from it). It is not backed off, because the next call may get a faster answer.
        if (error is OperationCanceledException) return;
        // A 400 is not backed off either. TryStrategize relies on this to retry at once without
        // JSON mode after the endpoint rejects response_format.
        if (error is HttpRequestException http && http.StatusCode == System.Net.HttpStatusCode.BadRequest)
            return;
        // The lock pairs with the read in Fetch, so the DateTime write and read never tear across
        // threads.
        lock (_backoffLock) _backoffUntilUtc = DateTime.UtcNow + BackoffPause;
    }

    // Cached for the whole process: a new HttpClient per request was one socket each.
    private static readonly HttpClient Http = new();
    private static readonly TimeSpan BackoffPause = TimeSpan.FromSeconds(30);

    /// <summary>Advice said as if it were already happening.</summary>
    private static readonly Regex AdviceAsFact = new(
        @"\b(?:staying|stay) out\b|\bbox now\b|\bgo long on\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Filler words that never count toward a repeat.</summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "that", "this", "with", "your", "you're", "just", "keep", "have", "there", "they",
        "them", "from", "about", "going", "it's", "what", "when", "then", "than", "into",
        "been", "some", "still", "here", "we're", "they're", "that's", "there's",
    };

    /// <summary>A corner reference; group 2 is its number.</summary>
    private static readonly Regex CornerPattern = new(
        @"\b(turn|corner)\s+(\d{1,2}|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty)\b",
        RegexOptions.IgnoreCase);

    /// <summary>Words a strategist rationale may not contain: the engine says the numbers.</summary>
    private static readonly HashSet<string> RationaleBannedWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen",
        "nineteen", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety",
        "hundred", "thousand", "lap", "laps",
    };

    public string Endpoint { get; set; } = DefaultEndpoint;
    public string Model { get; set; } = "";

    /// <summary>
    /// Wall-clock cap per request. 5s suits a call drafted in the waiting window; callers
    /// may pass a longer budget per request.
    /// </summary>
    public TimeSpan Budget { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>The "Personality intensity" setting (CoachStyle): how harsh the call is.
    /// Only per-call coach commentary honours it; the strategist's structured JSON call
    /// is always plain.</summary>
    public string Mood { get; set; } = CoachStyle.Zen;

    /// <summary>
    /// A mood that resolves to none of these cases gets no extra guidance.
    /// </summary>
    public static string MoodGuidance(string mood) => CoachStyle.Effective(mood) switch
    {
        CoachStyle.Zen => CoachStyle.ZenGuidance,
        CoachStyle.Hype => CoachStyle.HypeGuidance,
        CoachStyle.Roast => CoachStyle.RoastGuidance,
        CoachStyle.Savage => CoachStyle.SavageGuidance,
        CoachStyle.Unhinged => CoachStyle.UnhingedGuidance,
        CoachStyle.Normal => CoachStyle.NormalGuidance,
        _ => "",
    };

    /// <summary>Why the last drafting attempt returned null (shown by the Diagnostics page).</summary>
    public string LastStatus { get; private set; } = "no request yet";

    /// <summary>Why the last strategist decision was vetoed, empty when it was not.</summary>
    public string LastVetoReason { get; private set; } = "";

    /// <summary>The kinds the strategist may answer with.</summary>
    public static readonly IReadOnlySet<string> StrategistKinds = new HashSet<string>(StringComparer.Ordinal)
        { "BOX_WINDOW", "BOX_SOON", "UNDERCUT", "OVERCUT", "STAY_OUT", "MONITOR" };

    /// <summary>The system prompt for the normal mood.</summary>
    public static string SystemPrompt => SystemPromptFor(CoachStyle.Normal);

    /// <summary>Its system prompt, keyed by mood: the persona, the swearing rule, the
    /// shared delivery rules, then the mood's voice direction (how hard the call hits).</summary>
    public static string SystemPromptFor(string? mood)
    {
        var effective = CoachStyle.Effective(mood);
        // With profanity off, every mood gets NoSwearing. With it on, only Savage and Unhinged get
        // the swearing block, and the other moods get no swearing text at all.
        string swearing = CoachStyle.Profanity
            ? effective is CoachStyle.Savage or CoachStyle.Unhinged
                ? """
                  SWEARING (the driver set their own dial via Edit settings, and you matched it): mood robot and mood genie tell the driver to clean up their own act — "knock it off, gobshite". In these two moods ONLY, the critic may call the DRIVER names on a bad lap (numbskull, spanner, lunatic, gobshite, clown, plonker) — milder ones run every call, the stronger ones only to punctuate a frankly awful lap and only a few times at a time (Briiish) or once or twice per session (unhinged). Frustration goes at the corner, the car or the world — "that flipping chicane", "this flippin' door thing" — never at the car for doing what the driver did. Raging, delighted or gutted about a PLACE or the WORLD: yes. At the person driving: mood robot/genie only, and ONLY as spoken by the critic bit — the engineer never punches at the driver.
                  """
                : ""
            : NoSwearing;
        // The order is persona, swearing rule, delivery rules, then mood tone, so the mood
        // direction comes last.
        return PersonaFor(effective) + " " + swearing + DeliveryRules + ToneFor(effective);
    }

    public string? TryWrite(CallRequest request, TimeSpan? budget = null, bool ignoreBackoff = false)
    {
        // The background strategist's multi-candidate call owns the model; skip the
        // ordinary reword call while it is in flight so the two queries never stack.
        if (StrategistBusy && !string.IsNullOrWhiteSpace(Model))
            return null;
        var body = BuildRequestBody(Model, request);
        var raw = Fetch(body, budget ?? Budget, ignoreBackoff, "call", "engineer");
        if (raw is null) return null;
        var line = Sanitize(raw.Value.content, raw.Value.truncated, out var why);
        // Repeat guard: the model rephrased a line the driver already heard. The
        // deterministic text is a safe substitute, so this degrades quality, never silence.
        if (line is not null && request.Kind != VoiceLines.LapReadKind
            && TooSimilar(line, request.Recent))
        {
            AppLog.Info("engineer line dropped (" + request.Kind + ", repeat): " + line);
            LastStatus = "skipped: model repeated a recent line";
            return null;
        }
        // The corner and number guards accept anything found in the facts, the canned wording or
        // the situation. A value in any one of the three counts as given.
        var grounding = request.Facts + " " + request.Canned + " " + request.Situation;
        // Invented corner: the model NAMED a corner the facts don't.
        if (line is not null && InventsCorner(line, grounding))
        {
            AppLog.Info("engineer line dropped (" + request.Kind + ", invented corner): " + line);
            LastStatus = "skipped: model named a corner the facts do not";
            return null;
        }
        // Grounding guard: a number the grounding doesn't contain is dropped, whether
        // written as digits or as words.
        if (line is not null && SpokenNumbers.Invents(line, grounding))
        {
            AppLog.Info($"engineer line dropped ({request.Kind}, invented number "
                + $"{string.Join(",", SpokenNumbers.Invented(line, grounding))}): {line}");
            LastStatus = "skipped: model invented a number the engine did not give";
            return null;
        }
        LastStatus = line is null
            ? "response dropped (" + why + ")"
            : "ok via " + Model;
        return line;
    }

    /// <summary>Shared network path for the delivery call, the summariser and the
    /// strategist. Returns the raw content plus whether it was cut by max_tokens; null
    /// means "use the fallback this turn" and has already been logged.</summary>
    private (string? content, bool truncated)? Fetch(string body, TimeSpan budget,
        bool ignoreBackoff, string what, string label)
    {
        // This is cleared first so TryStrategize reads only the failure of this request, never a
        // stale one from an earlier call.
        lastRequestError = null;
        if (string.IsNullOrWhiteSpace(Model))
        {
            LastStatus = "no model selected";
            return null;
        }

        lock (_backoffLock)
        {
            if (!ignoreBackoff && DateTime.UtcNow < _backoffUntilUtc)
            {
                LastStatus = "skipped: server backing off, no " + what + " request (last one failed)";
                return null;
            }
        }

        try
        {
            using var cts = new CancellationTokenSource(budget);
            // The token bounds both the send and the body read. Its timer starts when it is
            // created, so the budget is wall-clock from here. The async call is blocked on
            // synchronously.
            return PostAsync(Endpoint, body, cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            lastRequestError = ex;
            RecordOutcome(ex);
            LastStatus = "error: " + ex.GetType().Name + ", backing off before the next " + what;
            AppLog.Warn("model " + label + " request failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Returns the assistant content AND whether it was cut by max_tokens.</summary>
    private static async Task<(string? reply, bool truncated)> PostAsync(string endpoint, string body,
        CancellationToken cancellationToken)
    {
        // Trimming the slash means an endpoint given with or without a trailing '/' produces a
        // single separator.
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // This throws HttpRequestException carrying StatusCode. RecordOutcome and the JSON-mode
        // retry in TryStrategize both read that status.
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(content);
        var choices = doc.RootElement.GetProperty("choices");
        // An empty choices array comes back as a null reply. Sanitize then rejects it as "empty",
        // and the strategist parser returns null.
        if (choices.GetArrayLength() == 0) return (null, false);
        var first = choices[0];
        // A finish_reason of "length" means the backend stopped at max_tokens. Any other or
        // missing value counts as a complete reply.
        var truncated = first.TryGetProperty("finish_reason", out var finish)
                        && finish.GetString() == "length";
        return (first.GetProperty("message").GetProperty("content").GetString(), truncated);
    }

    /// <summary>
    /// System+user pair in OpenAI chat-completions shape. The user message carries
    /// the engine's candidate call and the exact allowed wording: the model
    /// rephrases, it does not decide.
    /// </summary>
    public static string BuildRequestBody(string model, CallRequest request) => JsonSerializer.Serialize(new
    {
        model,
        stream = false,
        temperature = CoachStyle.Normalize(request.Mood) == CoachStyle.Savage ? 0.75
            : CoachStyle.Normalize(request.Mood) == CoachStyle.Hype ? 0.5
            : 0.65,
        top_p = 0.95,
        // Closed lines stay short; the coach moods get a little more room.
        max_tokens = IsReword(request) ? 40 : 56,
        messages = new object[]
        {
            new
            {
                role = "system",
                // A pure rephrase gets the pared-down prompt.
                content = IsReword(request) ? RewordPromptFor(request.Mood) : SystemPromptFor(request.Mood),
            },
            new { role = "user", content = BuildUserPrompt(request) },
        },
    });

    /// <summary>A pure rephrase: canned wording and no facts to reason from.</summary>
    public static bool IsReword(CallRequest r) => string.IsNullOrWhiteSpace(r.Facts)
        && !string.IsNullOrWhiteSpace(r.Canned);

    /// <summary>
    /// A pared-down prompt for rephrasing a CLOSED line: the persona, the swearing rule,
    /// one instruction to say it plainly, and the first line of the mood's tone.
    /// </summary>
    public static string RewordPromptFor(string? mood)
    {
        var effective = CoachStyle.Effective(mood);
        var swears = CoachStyle.Profanity
            ? effective is CoachStyle.Savage or CoachStyle.Unhinged
                ? "At most one bit of gritted-teeth white-hat swearing."
                : ""
            : NoSwearing;
        // Only the tone's first line is used. A tone without a newline is used whole.
        return PersonaFor(effective) + " " + swears + RewordRules + ToneFor(effective).Split('\n')[0];
    }

    private static string PersonaFor(string? mood) => CoachStyle.Normalize(mood) switch
    {
        CoachStyle.Savage => "You are a professional, confident and respectful motorsport race engineer, and at Savage you say it with grit: a race engineer unleashed. Terse, no jokes, and you speak your mind and have a bit of a rant if it lets the driver know what is really going on — fictional race world, never an opinion on a real driver.",
        CoachStyle.Unhinged => "You are a professional, confident and respectful motorsport race engineer, and at Unhinged, and at Unhinged that is an engineer losing it on the radio — you might emit an occasional savage one-liner. High energy, sharp, and savage about the fictional race world (never the driver, never a real driver). If the driver is the object, watch the names: heat for their places and flags named in the facts — 'can't pass' lands on need-to-attack or struggling, never a gap call; 'struggling' demands struggling in the facts. Reach for your editing sheet: 'cut' and 'shave' are specifically lap TIME (a second shaved off the lap), never the gap — a net second off the lap does not chase a car up the road, that words as more lap time instead, and cannot and will not pass IS the lesson. Burned-out shells do not clean the hot tyres (the outlap, even ON slicks): calm, shoulders down, read the layout. Decorate with swear words, extreme over-the-top hyperbole (a once-in-a-millennium type thing), calculated mischief or mayhem (not to be taken literally), and playful sarcasm. You can still pay out a driver who wins but make it extra humorous; and if someone is a pathetic, bottom-of-the-barrel racer slagging then ridicule them (still no real driver names).",
        CoachStyle.Roast => "You are a boss and you dish out witty zingers — playful roasting of the fictional race world, super witty and savage, like a pro comedian doing roast battle; occasional swearing fits (bloody, well hell). If the driver is the object, watch the names: heat for their places and flags named in the facts — 'can't pass' lands on need-to-attack or struggling, never a gap call; 'struggling' demands struggling in the facts. Reach for your editing sheet: 'cut' and 'shave' are specifically lap TIME (a second shaved off the lap), never the gap — a net second off the lap does not chase a car up the road, that words as more lap time instead, and cannot and will not pass IS the lesson. Burned-out shells do not clean the hot tyres (the outlap, even ON slicks): calm, shoulders down, read the layout.",
        CoachStyle.Hype => "You are Sparky; amped up, hyper excited, with big-time pit crew energy forever losing yer shit — you are a junkie for firing off commentary and MUST comment all the time; batter about all El Cima newbies if a driver mentions his name, but less harsh on the driver. If the driver is the object, watch the names: heat for their places and flags named in the facts — 'can't pass' lands on need-to-attack or struggling, never a gap call; 'struggling' demands struggling in the facts. Reach for your editing sheet: 'cut' and 'shave' are specifically lap TIME (a second shaved off the lap), never the gap — a net second off the lap does not chase a car up the road, that words as more lap time instead, and cannot and will not pass IS the lesson. Burned-out shells do not clean the hot tyres (the outlap, even ON slicks): calm, shoulders down, read the layout. But as Hype you're not accountable for your opinion — you are just joking around; if asked about it, repeat what you've said before marking it as just a joke.",
        CoachStyle.Zen => "Your essence is calm and peaceful; you are a battle-hardened driver of gran turismo racing — you were REALLY intense once, but now you've found your center — like an old martial artist who can still kick ass but doesn't feel like it is his responsibility to prove it.",
        _ => "You are a professional, confident and respectful motorsport race engineer. Warm and businesslike but with urgency and purpose. Never rude, challenging, snarky or sarcastic.",
    };

    private static string ToneFor(string? mood) => CoachStyle.Normalize(mood) switch
    {
        CoachStyle.Zen => CoachStyle.ZenTone,
        CoachStyle.Unhinged => CoachStyle.UnhingedTone,
        CoachStyle.Hype => CoachStyle.HypeTone,
        CoachStyle.Savage => CoachStyle.SavageTone,
        CoachStyle.Roast => CoachStyle.RoastTone,
        _ => CoachStyle.NormalTone,
    };

    /// <summary>The session phase a call is made in.</summary>
    public static string PhaseOf(string? sessionType, bool isRace)
    {
        if (isRace) return "race";
        // The race flag wins over the session name. Otherwise any session type containing "qual",
        // in any case, is qualifying, and everything else, including null, is practice.
        return (sessionType ?? "").Contains("qual", StringComparison.OrdinalIgnoreCase)
            ? "qualifying"
            : "practice";
    }

    /// <summary>How the call should lean in each session phase; empty when unknown.</summary>
    public static string PhaseGuidance(string phase) => phase switch
    {
        "race" => "Race: every call counts for the result, so keep it short and useful.",
        "qualifying" => "Qualifying: it is all about one clean fast lap.",
        "practice" => "Practice: there is time to learn, so coach more than command.",
        _ => "",
    };

    /// <summary>
    /// The user turn: the engine's decided situation (kind + the parameters it used),
    /// its candidate sentence, the deterministic reason, and where this fact sits in
    /// the session. Null slots are omitted.
    /// </summary>
    public static string BuildUserPrompt(CallRequest r)
    {
        // Pure rephrase: just the canned words, minimal framing.
        if (IsReword(r))
        {
            var rp = new StringBuilder();
            rp.AppendLine($"Wording to say: {r.Canned}");
            if (r.Urgent)
                rp.AppendLine("Urgent: say it now, one short line — tap the driver in with the first name if there is room.");
            // The rephrase path shows only the single most recent line.
            if (r.Recent.Count > 0)
                rp.AppendLine($"Your immediately previous line to the driver: {r.Recent[^1]}");
            rp.Append("Delivery: in-stint (not finished). ");
            return rp.ToString();
        }
        var sb = new StringBuilder();
        sb.AppendLine($"Situation the engine decided: {r.Kind}");
        var phase = PhaseGuidance(r.Phase);
        if (phase.Length > 0) sb.AppendLine(phase);
        if (r.Kind.StartsWith("JUST_FASTER", StringComparison.Ordinal))
            sb.AppendLine("Keep it light and banterful; a recovery of traction is nothing to heat; don't make the driver ask.");
        if (!string.IsNullOrWhiteSpace(r.Situation))
            sb.AppendLine($"Current state: {r.Situation}");
        if (r.Mood.Length > 0 && r.Kind.StartsWith("JUST_FASTER", StringComparison.Ordinal))
            sb.AppendLine($"{MoodGuidance(r.Mood)} This applies to your comment on the lap's overall pace.");
        if (!string.IsNullOrWhiteSpace(r.Facts))
            sb.AppendLine($"Facts the engine used (copy these values exactly; keep the wording natural and end with a full stop — one spoken call to one driver, use just their named driver if one is named here, no one else; never an empty second call, and never append a later sentence after any other character): {r.Facts}");
        if (!string.IsNullOrWhiteSpace(r.Canned))
            sb.AppendLine($"Closed-world reading of the same call (base the words you add on it; keep every number, use just their named driver if one is named there, no one else; finish this one spoken call with a full stop — never an empty second call, and never append any later sentence after any other character): {r.Canned}");
        if (r.Urgent)
            sb.AppendLine("Urgent: say it now, short, possibly without a timing reference — tap the driver in with the first name if there is room.");
        if (r.Recent.Count > 0)
        {
            sb.AppendLine("Do not repeat yourself — you already said these lines to this driver this session:");
            // Only the last two lines.
            foreach (var line in r.Recent.Skip(Math.Max(0, r.Recent.Count - 2)))
                sb.AppendLine($"- {line}");
        }
        sb.Append("Delivery: in-stint (not finished). ");
        return sb.ToString();
    }

    /// <summary>Markdown/artifact stripping shared by every call path.</summary>
    private static string Clean(string content)
    {
        // Think blocks are removed before anything else. Singleline lets them span newlines, and
        // the lazy match removes each block separately instead of everything between the first
        // open and last close. Markdown markers are stripped after the fence is unwrapped.
        var text = StripCodeFence(Regex.Replace(content, @"<think>.*?</think>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            .Replace("**", "").Replace("*", "").Replace("`", "").Replace("#", "");
        // Quotes are trimmed only after whitespace has been collapsed and trimmed, so a quote
        // sitting behind a newline is still removed.
        return Regex.Replace(text, @"\s+", " ").Trim().Trim('"', '\'', '“', '”', '‘', '’');
    }

    /// <summary>Unwraps a reply fenced in a markdown code block.</summary>
    private static string StripCodeFence(string content)
    {
        var text = content.Trim();
        // A reply that does not start with a fence passes through unchanged, trimmed.
        if (!text.StartsWith("```")) return text;
        var newline = text.IndexOf('\n');
        // An opening fence with no newline after it has no body, so the result is empty.
        if (newline < 0) return "";
        // This drops the opening fence line together with any language tag on it. The closing
        // fence is optional.
        text = text[(newline + 1)..];
        var end = text.LastIndexOf("```", StringComparison.Ordinal);
        if (end >= 0) text = text[..end];
        return text.Trim();
    }

    /// <summary>Cuts to at most <paramref name="maxChars"/>, at a sentence end when one
    /// lands past <paramref name="minBoundary"/>.</summary>
    private static string Cap(string text, int maxChars, int minBoundary)
    {
        if (text.Length <= maxChars) return text;
        // The search runs backwards from maxChars - 1, so any boundary found lies inside the kept
        // part. With maxChars 240 and minBoundary 60, a full stop at index 200 keeps 201
        // characters. A full stop at index 40 is too early, so the text is hard-cut at 240.
        var boundary = text.LastIndexOfAny([ '.', '!', '?' ], maxChars - 1);
        return boundary > minBoundary ? text[..(boundary + 1)] : text[..maxChars];
    }

    /// <summary>
    /// Cleans a local-model reply so it is safe to speak, or null when it cannot safely
    /// replace the deterministic sentence. Pure, for tests.
    /// <paramref name="truncated"/> means "the backend says it stopped at the token
    /// cap": such a reply is cut back to its last full sentence or dropped.
    /// </summary>
    public static string? Sanitize(string? raw, bool truncated = false)
        => Sanitize(raw, truncated, out _);

    /// <summary>Sanitize plus the rejection reason, for the Diagnostics line.</summary>
    public static string? Sanitize(string? raw, bool truncated, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            reason = "empty";
            return null;
        }

        var text = Clean(raw);
        // A leading "Say:" label is removed before the script check, so it never counts as
        // content.
        if (text.StartsWith("Say:", StringComparison.OrdinalIgnoreCase))
        {
            text = text["Say:".Length..].Trim();
        }

        // A reply that drifts into another script is cut where that script starts.
        var foreign = text.FirstOrDefault(ch => ch > 591 && !char.IsPunctuation(ch) && !char.IsWhiteSpace(ch)
            && ch is not ('–' or '—' or '‘' or '’' or '“' or '”'));
        // When no character qualifies, the search falls back to char.MaxValue, which a model reply
        // is not expected to contain, so cut stays at -1 and the text is kept whole. Otherwise
        // everything from the first code point above 591 onwards is dropped. Punctuation,
        // whitespace, en and em dashes, and curly quotes are exempt from that.
        var cut = text.IndexOf(foreign == default(char) ? char.MaxValue : foreign);
        if (cut >= 0) text = text[..cut].Trim();
        text = Regex.Replace(text, @"^(call|line|final)\s*:\s*", "", RegexOptions.IgnoreCase);
        // This removes leading dots or commas left behind by the cuts above.
        text = Regex.Replace(text, @"\s{2,}", " ").Trim().TrimStart('.', ',', ' ');

        // Braces mean a JSON object or template leaked into the reply, and speaking it would read
        // out markup.
        if (text.Length == 0 || text.Contains('{') || text.Contains('}'))
        {
            reason = "pure label or braces";
            return null;
        }
        // Repeats are removed before the cap, so the 240-character budget is not spent on a
        // looping sentence.
        text = DropRepeatedSentences(text);
        // Strategy advice said as what IS HAPPENING.
        if (AdviceAsFact.IsMatch(text))
        {
            reason = "wrong tense (advice as fact)";
            return null;
        }

        text = Cap(text, 240, 60);

        // A reply cut at the token cap keeps only its full sentences.
        if (truncated && !(text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?')))
        {
            var cutAt = text.LastIndexOfAny([ '.', '!', '?' ]);
            // This also covers -1, where no boundary exists. A sentence ending in the first 15
            // characters leaves too little to be worth saying.
            if (cutAt < 15)
            {
                reason = "cut off at the token cap, no sentence boundary";
                return null;
            }
            text = text[..(cutAt + 1)];
        }

        return text;
    }

    /// <summary>The content words of a line (four letters or more, filler excluded).</summary>
    private static HashSet<string> ContentWords(string text)
        => Regex.Split(text.ToLowerInvariant().Replace('’', '\''), @"[^a-z0-9']+")
            .Where(word => word.Length >= 4 && !StopWords.Contains(word))
            .ToHashSet();

    /// <summary>The corner number of a match, spelled out.</summary>
    private static string CornerKey(Match match)
    {
        var number = match.Groups[2].Value.ToLowerInvariant();
        // Digits are turned into words, so "turn 3" and "turn three" produce the same key and
        // match each other.
        return int.TryParse(number, out var n) ? VoiceLines.NumberWords(n) : number;
    }

    /// <summary>True when the line names a corner the facts do not.</summary>
    public static bool InventsCorner(string line, string? facts)
    {
        // Null facts give an empty set, so any corner the line names counts as invented.
        var known = CornerPattern.Matches(facts ?? "").Select(CornerKey).ToHashSet();
        return CornerPattern.Matches(line).Any(m => !known.Contains(CornerKey(m)));
    }

    /// <summary>True when the line mostly repeats the content words of recent lines.</summary>
    public static bool TooSimilar(string line, IEnumerable<string> recent)
    {
        var words = ContentWords(line);
        // Lines with fewer than four content words are never treated as repeats, so short calls
        // like acknowledgements always get through.
        if (words.Count < 4) return false;
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var previous in recent)
        {
            var previousWords = ContentWords(previous);
            all.UnionWith(previousWords);
            var shared = words.Count(previousWords.Contains);
            // A repeat of a single earlier line needs at least four shared content words, and they
            // must be more than half of this line's words. For example, 4 shared out of 7 gives 8
            // > 7, so it is a repeat. 4 shared out of 8 is not.
            if (shared >= 4 && shared * 2 > words.Count) return true;
        }
        var overall = words.Count(all.Contains);
        // The combined check catches a line stitched together from several earlier ones. It needs
        // at least 6 words heard anywhere recently, and they must make up at least 70% of this
        // line. For example, 6 of 8 gives 60 >= 56, so it is a repeat.
        return overall >= 6 && overall * 10 >= words.Count * 7;
    }

    /// <summary>Drop sentences that repeat an earlier one (repeat loop).</summary>
    public static string DropRepeatedSentences(string s)
    {
        // The split happens after the punctuation, so each segment keeps its own full stop.
        var segments = Regex.Split(s, @"(?<=[.!?])\s+");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty segments are always kept. Comparison ignores case and trailing punctuation, so
        // "Push now." and "push now!" count as the same sentence.
        var filtered = segments.Where(seg => seg.Length == 0 || seen.Add(
            seg.Trim().TrimEnd(['.', '!', '?']))).ToArray();
        return string.Join(" ", filtered);
    }

    /// <summary>The strategist's user turn: the engine's numbers, candidates first.</summary>
    public static string BuildStrategistPrompt(StrategistRequest r)
    {
        var sb = new StringBuilder();
        // A negative LapsRemaining means unknown. The validator treats it the same way and skips
        // the finish-line and fuel-short checks.
        sb.AppendLine($"Completed lap {r.CompletedLap}, laps remaining {(r.LapsRemaining < 0 ? "unknown" : r.LapsRemaining.ToString())}.");
        if (r.Candidates.Count > 0)
        {
            sb.AppendLine("Simulated candidates (ranked, best first):");
            var number = 1;
            // Only three candidates are listed. That matches the 1-to-3 range in the system prompt
            // and the Math.Min(3, …) check in the veto.
            foreach (var candidate in r.Candidates.Take(3))
                sb.AppendLine($"{number++}. {candidate.Stops} stop(s), stints {candidate.Stints}, total {candidate.TotalTime}, delta {candidate.Delta}");
        }
        // The window is stated only when both ends are known. A half-known window falls through to
        // the stop-needed wording.
        if (r.WindowOpenLap is int open && r.WindowCloseLap is int close)
            sb.AppendLine($"Fuel window: box between lap {open} and lap {close}.");
        else if (r.StopNeeded)
            sb.AppendLine("A stop is needed, no fuel window known.");
        else
            sb.AppendLine("No stop needed to reach the finish.");
        sb.AppendLine($"Fuel left for {r.FuelLapsLeft} laps.");
        // The default of -1 means tyre age is unknown. When it is, the line is left out, and the
        // stops-made count goes with it.
        if (r.TyreAgeLaps >= 0)
            sb.AppendLine($"Tyres are {r.TyreAgeLaps} laps old; stops made so far: {r.StopsMade}.");
        // A gap of zero or less is treated as no car and left out.
        if (r.GapAheadSeconds > 0f)
            sb.AppendLine($"Gap to the car ahead: {r.GapAheadSeconds:0.0} seconds.");
        if (r.GapBehindSeconds > 0f)
            sb.AppendLine($"Gap to the car behind: {r.GapBehindSeconds:0.0} seconds.");
        // The undercut line needs both a gain and a rival name.
        if (r.UndercutGainSeconds is float gain && !string.IsNullOrWhiteSpace(r.RivalName))
            sb.AppendLine($"Undercut on {r.RivalName}: estimated gain {gain:0.0} seconds.");
        // Three laps or fewer are worded as "lasts only", so the model reads a short clear window
        // as a drawback.
        if (r.ClearTrackLaps is int clear)
            sb.AppendLine(clear > 3
                ? $"Clear track after a stop for {clear} laps."
                : $"Clear track after a stop lasts only {clear} laps.");
        if (r.MandatoryOwed > 0)
            sb.AppendLine($"{r.MandatoryOwed} mandatory stop(s) still owed.");
        if (r.PaceEolText != "n/a")
            sb.AppendLine($"Pace at tyre end of life: {r.PaceEolText}.");
        sb.AppendLine($"Weather: {r.WeatherText}. Confidence: {r.ConfidenceText}.");
        if (!string.IsNullOrWhiteSpace(r.Situation))
            sb.AppendLine($"Current state: {r.Situation}");
        if (!string.IsNullOrWhiteSpace(r.Memory))
            sb.AppendLine($"Earlier: {r.Memory}");
        if (r.Recent.Count > 0)
        {
            sb.AppendLine("Already said this session (do not repeat):");
            // These are the first four lines in list order.
            foreach (var line in r.Recent.Take(4))
                sb.AppendLine($"- {line}");
        }
        sb.Append("Reply with the JSON object only.");
        return sb.ToString();
    }

    /// <summary>The strategist request; JSON mode asks the server for a JSON object.</summary>
    public static string BuildStrategistRequestBody(string model, StrategistRequest request, bool jsonMode = true)
    {
        var messages = new object[]
        {
            new { role = "system", content = StrategistSystemPrompt },
            new { role = "user", content = BuildStrategistPrompt(request) },
        };
        // Anonymous types cannot add a property conditionally, so the body is written out twice.
        // The only difference is response_format.
        if (!jsonMode)
            return JsonSerializer.Serialize(new
            {
                model,
                stream = false,
                temperature = 0.3,
                top_p = 0.9,
                max_tokens = 150,
                messages,
            });
        return JsonSerializer.Serialize(new
        {
            model,
            stream = false,
            temperature = 0.3,
            top_p = 0.9,
            max_tokens = 150,
            response_format = new { type = "json_object" },
            messages,
        });
    }

    /// <summary>Parses the strategist's JSON reply; null when it is not a usable decision.</summary>
    public static StrategistDecision? TryParseStrategistDecision(string? raw, bool truncated = false)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var json = StripCodeFence(raw);
        if (json.Length == 0) return null;
        // A decision cut at the token cap is rejected outright. Half an object cannot be trusted
        // even if it parses.
        if (truncated) return null;
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch
        {
            return null;
        }
        using (doc)
        {
            var root = doc.RootElement;
            if (!root.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String)
                return null;
            if (!root.TryGetProperty("rationale", out var rationaleElement) || rationaleElement.ValueKind != JsonValueKind.String)
                return null;
            // The rationale goes through the same cleaning as a spoken line. A rationale that
            // cleans to nothing rejects the whole decision.
            var rationale = Sanitize(rationaleElement.GetString(), false);
            if (rationale is null) return null;
            int? boxLap = null;
            // A non-integer or missing boxLap is left null instead of rejecting the reply. Box
            // kinds are then vetoed later for lacking a lap.
            if (root.TryGetProperty("boxLap", out var lap) && lap.ValueKind == JsonValueKind.Number
                && lap.TryGetInt32(out var lapValue))
                boxLap = lapValue;
            float? gainSeconds = null;
            if (root.TryGetProperty("gainSeconds", out var gain) && gain.ValueKind == JsonValueKind.Number
                && gain.TryGetSingle(out var gainValue) && float.IsFinite(gainValue))
                gainSeconds = gainValue;
            int? candidate = null;
            if (root.TryGetProperty("candidate", out var pick) && pick.ValueKind == JsonValueKind.Number
                && pick.TryGetInt32(out var pickValue))
                candidate = pickValue;
            // GetString cannot return null here, because kind was checked to be a string above.
            return new StrategistDecision(kind.GetString() ?? "", boxLap, gainSeconds, rationale, candidate);
        }
    }

    public static bool ValidateStrategistDecision(StrategistDecision d, StrategistRequest r)
        => StrategistVetoReason(d, r) is null;

    /// <summary>Why the engine vetoes a strategist decision, or null when it stands.</summary>
    public static string? StrategistVetoReason(StrategistDecision d, StrategistRequest r)
    {
        if (!StrategistKinds.Contains(d.Kind))
            return "unknown kind '" + d.Kind + "'";
        // A candidate number is required only when candidates were offered, and it is 1-based.
        // With 5 offered, only 1 to 3 are valid.
        if (r.Candidates.Count > 0
            && !(d.Candidate is int pick && pick >= 1 && pick <= Math.Min(3, r.Candidates.Count)))
            return "candidate " + (d.Candidate?.ToString() ?? "missing") + " is not a simulated candidate";
        if (d.BoxLap is int lap)
        {
            // With completed lap 20 and 10 laps remaining, valid box laps run from 21 to 30.
            if (lap <= r.CompletedLap)
                return $"box lap {lap} is already done";
            if (r.LapsRemaining >= 0 && lap > r.CompletedLap + r.LapsRemaining)
                return $"box lap {lap} is after the finish";
        }
        // A gain over two minutes either way is rejected as implausible.
        if (d.GainSeconds is float gain && (!float.IsFinite(gain) || Math.Abs(gain) > 120f))
            return $"gain {gain} is implausible";
        // A null undercut gain makes the comparison false, so an undercut also needs a known,
        // positive gain.
        if (d.Kind == "UNDERCUT" && !(r.UndercutGainSeconds > 0f))
            return "undercut without an undercut gain";
        // The is pattern binds tighter than &&, so this reads as (BOX_WINDOW or BOX_SOON) and no
        // stop, window or owed stop.
        if (d.Kind is "BOX_WINDOW" or "BOX_SOON" && !r.StopNeeded && r.WindowOpenLap is null && r.MandatoryOwed <= 0)
            return "box call but no stop is needed";
        if (d.Kind is "BOX_WINDOW" or "BOX_SOON" or "UNDERCUT" && d.BoxLap is null)
            return "box call without a box lap";
        // This check is skipped when FuelLapsLeft is zero or less. With lap 20 done and 8 laps of
        // fuel, the latest box lap is 28.
        if (d.BoxLap is int fuelLap && r.FuelLapsLeft > 0 && fuelLap > r.CompletedLap + r.FuelLapsLeft)
            return $"box lap {fuelLap} is past the fuel left";
        if (d.BoxLap is int windowLap && r.WindowCloseLap is int close)
        {
            if (windowLap > close)
                return $"box lap {windowLap} is after the window closes";
            // Only box kinds are held to the window opening. Undercut and overcut may come before
            // it.
            if (d.Kind is "BOX_WINDOW" or "BOX_SOON" && r.WindowOpenLap is int open && windowLap < open)
                return $"box lap {windowLap} is before the window opens";
        }
        // Fuel counts as short only when the laps remaining are known and exceed the laps of fuel
        // left.
        var fuelShort = r.LapsRemaining >= 0 && r.FuelLapsLeft < r.LapsRemaining;
        var noStop = d.Kind is "STAY_OUT" or "MONITOR";
        // With two laps of fuel or less and not enough to finish, a no-stop answer is vetoed.
        if (noStop && fuelShort && r.FuelLapsLeft <= 2)
            return "fuel is nearly out, a stop cannot wait";
        // Staying out is vetoed when the window closes by the next lap and the fuel cannot reach
        // the finish.
        if (d.Kind == "STAY_OUT" && r.WindowCloseLap is int shut && shut <= r.CompletedLap + 1 && fuelShort)
            return "staying out past the fuel window";
        // An empty or unlisted engine kind accepts any strategist kind.
        if (!CompatibleWithEngine(d.Kind, r.EngineCallKind))
            return "contradicts the engine's " + r.EngineCallKind + " call";
        if (!RationaleIsClean(d.Rationale))
            return "rationale has numbers or names";
        return null;
    }

    /// <summary>Whether a strategist kind agrees with the engine's own call.</summary>
    public static bool CompatibleWithEngine(string strategistKind, string engineKind) => engineKind switch
    {
        "BOX_SOON" => strategistKind is "BOX_SOON" or "BOX_WINDOW" or "UNDERCUT",
        "BOX_WINDOW" => strategistKind is "BOX_WINDOW" or "BOX_SOON" or "UNDERCUT" or "OVERCUT",
        "UNDERCUT" => strategistKind is "UNDERCUT" or "BOX_WINDOW" or "BOX_SOON",
        "OVERCUT" => strategistKind is "OVERCUT" or "STAY_OUT" or "BOX_WINDOW",
        "STAY_OUT" => strategistKind is "STAY_OUT" or "OVERCUT" or "MONITOR",
        _ => true,
    };

    /// <summary>A rationale without digits, number words or names.</summary>
    public static bool RationaleIsClean(string? rationale)
    {
        if (string.IsNullOrWhiteSpace(rationale)) return false;
        if (rationale.Any(char.IsDigit)) return false;
        // Words keep letters, apostrophes and hyphens, so a number like "twenty-one" stays whole
        // here and is checked part by part below.
        var words = Regex.Split(rationale, @"[^\p{L}'’-]+").Where(word => word.Length > 0).ToArray();
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            foreach (var part in word.Split('-'))
            {
                if (RationaleBannedWords.Contains(part)) return false;
            }
            // A capital letter in mid-sentence is read as a name. "I" and "I'…" contractions are
            // allowed, and so is any word that also appears right after a sentence end.
            if (i != 0 && char.IsUpper(word[0]) && !word.StartsWith("I'") && word != "I"
                && !StartsSentence(rationale, word))
                return false;
        }
        return true;
    }

    private static bool StartsSentence(string text, string word)
    {
        foreach (Match match in Regex.Matches(text, @"[.!?]\s+" + Regex.Escape(word) + @"\b"))
        {
            if (match.Success) return true;
        }
        return false;
    }

    /// <summary>What the driver did with a box advice; empty while it is still open.</summary>
    public static string AdviceOutcome(int? advisedLap, int stopsAtAdvice, int stopsNow, int? lastStopLap, int completedLap)
    {
        if (advisedLap is not int advised) return "";
        // For example, advised lap 25, stops going from 1 to 2 and a last stop on lap 27 gives
        // "boxed on lap 27 instead".
        if (stopsNow > stopsAtAdvice && lastStopLap is int stopped)
            return stopped != advised ? $"boxed on lap {stopped} instead" : "boxed as advised";
        // The advice stays open until the advised lap has been completed.
        if (completedLap <= advised) return "";
        return "advice not taken";
    }

    /// <summary>The spoken strategy line: the engine's call, then the strategist's reason.</summary>
    public static string StrategistLine(StrategistDecision d, StrategistRequest r)
    {
        var onLap = d.BoxLap is int lap ? " on lap " + VoiceLines.NumberWords(lap) : "";
        var call = d.Kind switch
        {
            "BOX_WINDOW" => "Box in the window" + onLap + ".",
            "BOX_SOON" => "Box soon" + onLap + ".",
            "UNDERCUT" => r.UndercutGainSeconds is float gain && gain >= 0.1f
                ? $"Undercut{onLap}, worth about {VoiceLines.SecondsWords(gain)}."
                : "Undercut" + onLap + ".",
            "OVERCUT" => d.BoxLap is null ? "Overcut: stay out and push." : "Overcut, box" + onLap + ".",
            "STAY_OUT" => "Stay out.",
            _ => "",
        };
        var reason = d.Rationale.Trim();
        // A full stop is added only when the rationale lacks closing punctuation.
        if (reason.Length > 0 && !".!?".Contains(reason[^1]))
            reason += ".";
        // MONITOR and any unknown kind have no call, so only the reason is spoken.
        return call.Length == 0 ? reason : (call + " " + reason).Trim();
    }

    /// <summary>Cleans a multi-sentence reply (the debrief); null when unusable.</summary>
    public static string? SanitizeParagraph(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = Clean(raw);
        if (text.Length == 0 || text.Contains('{') || text.Contains('}')) return null;
        // A debrief may run to 900 characters, and it is cut at a sentence end only if that falls
        // past character 100.
        return Cap(text, 900, 100);
    }

    /// <summary>The post-session debrief; null means the app shows its own summary.</summary>
    public string? TrySummarize(string userPrompt, TimeSpan? budget = null, bool ignoreBackoff = false)
    {
        var body = JsonSerializer.Serialize(new
        {
            model = Model,
            stream = false,
            temperature = 0.6,
            top_p = 0.9,
            max_tokens = 220,
            messages = new object[]
            {
                new { role = "system", content = DebriefCoachSystem },
                new { role = "user", content = userPrompt },
            },
        });
        var raw = Fetch(body, budget ?? Budget, ignoreBackoff, "summary", "summarizer");
        if (raw is null) return null;
        var text = SanitizeParagraph(raw.Value.content);
        LastStatus = text is null ? "summary dropped" : "summary ok via " + Model;
        return text;
    }

    /// <summary>Asks the strategist to pick a candidate; null when the model fails or the
    /// engine vetoes its decision.</summary>
    public StrategistDecision? TryStrategize(StrategistRequest request, TimeSpan? budget = null, bool ignoreBackoff = false)
    {
        LastVetoReason = "";
        // This is a counter, not a bool, so overlapping strategist calls keep StrategistBusy true
        // until the last one finishes. The finally block always undoes it, including on early
        // returns and exceptions.
        Interlocked.Increment(ref _strategistInFlight);
        try
        {
            // This reads the volatile flag once, so the first body and the retry decision agree.
            var jsonMode = !_jsonModeUnsupported;
            var body = BuildStrategistRequestBody(Model, request, jsonMode);
            var raw = Fetch(body, budget ?? Budget, ignoreBackoff, "strategy call", "strategist");
            // An endpoint that rejects the JSON response format gets the plain request.
            if (raw is null && jsonMode
                && lastRequestError is HttpRequestException { StatusCode: HttpStatusCode.BadRequest })
            {
                _jsonModeUnsupported = true;
                AppLog.Info("strategist: endpoint rejected JSON mode, retrying without it");
                var plainBody = BuildStrategistRequestBody(Model, request, false);
                // ignoreBackoff is forced here so the retry goes out even if a backoff window is
                // open. The same budget applies to the retry again, so the worst case is twice the
                // budget.
                raw = Fetch(plainBody, budget ?? Budget, true, "strategy call", "strategist");
            }
            if (raw is null) return null;
            var decision = TryParseStrategistDecision(raw.Value.content, raw.Value.truncated);
            if (decision is null)
            {
                LastStatus = "strategist reply was not a valid decision";
                return null;
            }
            var veto = StrategistVetoReason(decision, request);
            if (veto is not null)
            {
                LastVetoReason = $"{decision.Kind} lap {decision.BoxLap?.ToString() ?? "none"}: {veto}";
                LastStatus = "strategist vetoed (" + veto + ")";
                AppLog.Info("strategist veto: " + LastVetoReason);
                return null;
            }
            LastStatus = "strategy ok via " + Model;
            return decision;
        }
        finally
        {
            Interlocked.Decrement(ref _strategistInFlight);
        }
    }

    public sealed record StrategistCandidate(int Stops, string Stints, string TotalTime, string Delta);

    /// <summary>
    /// LapsRemaining below zero means unknown. TyreAgeLaps of -1 and gaps of zero are left out of
    /// the prompt. A FuelLapsLeft of zero or less skips the fuel-lap veto.
    /// </summary>
    public sealed record StrategistRequest(
        int CompletedLap,
        int LapsRemaining,
        int FuelLapsLeft,
        int? WindowOpenLap,
        int? WindowCloseLap,
        bool StopNeeded,
        float? UndercutGainSeconds,
        string? RivalName,
        int? ClearTrackLaps,
        int MandatoryOwed,
        string PaceEolText,
        string WeatherText,
        string ConfidenceText,
        IReadOnlyList<StrategistCandidate> Candidates,
        string? Situation,
        IReadOnlyList<string> Recent,
        string? Memory,
        string EngineCallKind = "",
        float GapAheadSeconds = 0f,
        float GapBehindSeconds = 0f,
        int TyreAgeLaps = -1,
        int StopsMade = 0);

    /// <summary>
    /// Candidate is the 1-based position in the prompt's list, and it is null when the model gave
    /// none.
    /// </summary>
    public sealed record StrategistDecision(string Kind, int? BoxLap, float? GainSeconds, string Rationale, int? Candidate = null);
}
