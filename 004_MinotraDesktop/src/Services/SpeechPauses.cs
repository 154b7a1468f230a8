/*
 * Breaks composed spotter text into timed pieces for speech synthesis. Sentences and Split cut a
 * line at punctuation that is followed by whitespace or the end, and attach a pause to each piece,
 * with the last piece always getting 0. BreathGroups joins Sentences output into groups of up to
 * MaxGroupWords words, using Topic to start a new group on a topic change. ScaledMs and SapiRate
 * adapt pauses and speaking rate to the delivery setting.
 */
namespace Minotra.Desktop.Services;

/// <summary>Basic timed-synthesis pause values: ~220 ms after a comma, ~420 ms after a sentence-ender.</summary>
public static class SpeechPauses
{
    public const int CommaMs = 220;
    public const int SentenceMs = 420;
    public const int MaxGroupWords = 18;
    public const int MinGroupWords = 10;
    public const int GroupGapMs = 140;

    /// <summary>Scale a base pause for the delivery pacing; zero stays zero.</summary>
    public static int ScaledMs(int pauseMs, VoiceDelivery delivery)
    {
        // Example: 420 ms gives 294 for Snappy and 210 for Call; negative input also returns 0.
        if (pauseMs <= 0) return 0;
        double factor = delivery switch
        {
            VoiceDelivery.Normal => 1.0,
            VoiceDelivery.Snappy => 0.7,
            _ => 0.5 // VoiceDelivery.Call
        };
        return (int)Math.Round(pauseMs * factor);
    }

    /// <summary>SAPI rate for the delivery setting: 0 / 2 / 4 (the higher, the snappier).</summary>
    public static int SapiRate(VoiceDelivery delivery) => delivery switch
    {
        VoiceDelivery.Normal => 0,
        VoiceDelivery.Snappy => 2,
        _ => 4 // VoiceDelivery.Call
    };

    /// <summary>
    /// The spotter's breath groups: a natural pause BETWEEN topics, never inside
    /// one. Groups are capped at 18 words; a topic change ("right-hand side",
    /// "traffic", …) between sentences starts a new group once the group is big enough.
    /// </summary>
    public static List<(string Text, int GapMs)> BreathGroups(string text, Random? rng = null)
    {
        var groups = new List<(string Text, int GapMs)>();
        var group = new List<string>();
        int groupWords = 0;
        string? topic = null;
        foreach (var s in Sentences(text))
        {
            int words = WordCount(s.Text);
            string? t = Topic(s.Text);
            bool tooBig = groupWords + words > MaxGroupWords;
            // A topic change only splits once the group has at least 10 words, and sentences with
            // no topic never cause one; the group's topic is the first non-null topic seen in it.
            bool topicChange = t is not null && topic is not null && t != topic && groupWords >= MinGroupWords;
            // A single sentence over 18 words still forms one group, because a group is only
            // closed when it already holds something.
            if (group.Count > 0 && (tooBig || topicChange))
            {
                // Gaps between groups are 140 ms, or 120 to 160 ms with a random source, and the
                // last group gets 0. Example: a 12-word right-hand sentence followed by a traffic
                // sentence yields two groups.
                groups.Add((string.Join(" ", group), GroupGapMs + (rng is null ? 0 : rng.Next(-20, 21))));
                group.Clear();
                groupWords = 0;
                topic = null;
            }
            group.Add(s.Text);
            groupWords += words;
            topic ??= t;
        }
        if (group.Count > 0) groups.Add((string.Join(" ", group), 0));
        return groups;
    }

    private static int WordCount(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    // Topic keywords only ever decide group BOUNDARIES — never wording.
    internal static string? Topic(string text)
    {
        // The checks run in order and the first match decides; penalt matches both penalty and
        // penalties.
        string t = " " + text.ToLowerInvariant() + " ";
        if (t.Contains("right-hand") || t.Contains("right hand")) return "side";
        if (t.Contains("left-hand") || t.Contains("left hand")) return "side";
        if (t.Contains("traffic")) return "traffic";
        if (t.Contains("standing by") || t.Contains("green flag") || t.Contains("racing again")) return "race";
        if (t.Contains("caution") || t.Contains("slow down") || t.Contains("penalt")) return "flags";
        if (t.Contains("boost") || t.Contains("tyre set") || t.Contains("weight penalty") || t.Contains("refuel")) return "rules";
        return null;
    }

    /// <summary>Split a composed line into sentences, each with its pause.</summary>
    public static List<(string Text, int PauseMs)> Sentences(string text, Random? rng = null)
    {
        var result = new List<(string, int)>();
        var current = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            current.Append(c);
            bool sentenceEnd = c is '.' or '!' or '?';
            // A period counts only when it is followed by whitespace or the end, so 3.5 stays in
            // one piece.
            if (sentenceEnd && (i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1])))
            {
                string piece = current.ToString().Trim();
                if (piece.Length > 0)
                {
                    // One-word sentences get 220 ms and longer ones 340 ms; with rng, a jitter of
                    // ±60 ms is added, and the result never drops below 120 ms.
                    int baseMs = piece.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 1 ? CommaMs : SentenceMs - 80;
                    int jitter = rng is null ? 0 : rng.Next(-60, 61);
                    result.Add((piece, Math.Max(120, baseMs + jitter)));
                }
                current.Clear();
            }
        }
        string tail = current.ToString().Trim();
        // Trailing text without ending punctuation becomes a last piece, and the final piece's
        // pause is zeroed so nothing waits after the line.
        if (tail.Length > 0) result.Add((tail, 0));
        if (result.Count > 0) result[^1] = (result[^1].Item1, 0);
        return result;
    }

    /// <summary>Split a composed line into sentences/fragments, each with its pause.</summary>
    public static List<(string Text, int PauseMs)> Split(string text)
    {
        var result = new List<(string, int)>();
        var current = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            current.Append(c);
            bool boundary = c == ',' || c is '.' or '!' or '?' or ':' or ';';
            if (boundary && (i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1])))
            {
                // Commas, colons and semicolons pause 220 ms and sentence enders 420 ms. Example:
                // "Car left, clear." gives ("Car left,", 220) and ("clear.", 0).
                int pause = c switch { ',' => CommaMs, '.' or '!' or '?' => SentenceMs, _ => CommaMs };
                string piece = current.ToString().Trim();
                if (piece.Length > 0) result.Add((piece, pause));
                current.Clear();
            }
        }
        string tail = current.ToString().Trim();
        if (tail.Length > 0) result.Add((tail, 0));
        if (result.Count > 0) result[^1] = (result[^1].Item1, 0);
        return result;
    }
}
