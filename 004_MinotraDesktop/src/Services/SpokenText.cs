/*
 * Rewrites a short display string into words a speech engine can read aloud. Prepare runs an
 * ordered chain of regex passes over the text. First come separator cleanup and legacy terms, then
 * lap times, signed gaps and units, then position, lap, turn and version tags, then bare integers,
 * then abbreviations and single letters. Each pass sees the output of the ones before it. The
 * result then goes to ShortSentences, which breaks long sentences, and to Capitalize. Number
 * wording comes from VoiceLines plus the local Whole and Number helpers.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Minotra.Desktop.Services;

public static class SpokenText
{
    /// <summary>
    /// Sentences with at most this many words pass through PhraseSafeSplit unchanged; longer ones
    /// are split.
    /// </summary>
    public const int MaxWordsPerSentence = 18;

    // Known domain terms spoken letter by letter or phonetically.
    private static readonly (Regex, string)[] ProtectedTerms =
    [
        (new Regex(@"\bAP\b"), "AEYE PEE"),
        (new Regex(@"\bBB\b"), "B B"),
        (new Regex(@"\bDRS\b"), "DEE ARR ESS"),
        (new Regex(@"\bERS\b"), "EE ARR ESS"),
        (new Regex(@"\bFL\b"), "F L"),
        (new Regex(@"\bFR\b"), "F R"),
        (new Regex(@"\bGT3\b"), "G T three"),
        (new Regex(@"\bGTP\b"), "G T P"),
        (new Regex(@"\bIMOLA\b"), "Imola"),
        (new Regex(@"\bJSON\b"), "JAY SON"),
        (new Regex(@"\bQR\b"), "Q R"),
        (new Regex(@"\bRL\b"), "R L"),
        (new Regex(@"\bRR\b"), "R R"),
        (new Regex(@"\bSQLite\b", RegexOptions.IgnoreCase), "S Q LITE"),
        (new Regex(@"\bTURNIO\b"), "TOON EE O"),
        (new Regex(@"\bUVIEW\b", RegexOptions.IgnoreCase), "YOU VIEW"),
        (new Regex(@"\bXML\b"), "X M L")
    ];

    /// <summary>
    /// Applied before any number conversion, so these whole-word matches run on the raw text; the
    /// FIT replacement keeps its leading space.
    /// </summary>
    private static readonly (Regex, string)[] LegacySpecific =
    [
        (new Regex(@"\b(?:IPC|RIC)\b"), "I met"),
        (new Regex(@"\bFIT\b")," Fit")
    ];

    public static string Prepare(string text, bool urgent = false)
    {
        // Null, empty or whitespace-only input is returned as given, without trimming.
        if (string.IsNullOrWhiteSpace(text))
            return text;

        var prepared = text.Trim();
        // Strips a leading dash only when one of the listed flag words follows it.
        prepared = Regex.Replace(prepared, @"^\s*-\s*(?=Danger|Yellow|SC|Green)", "");
        prepared = prepared.Replace("Pack.", "Pack,").Replace("pit wall", "pit-wall");
        // A hyphen, slash or plus between two letters, or between a digit and a letter (next
        // line), becomes a space, so "3-lap" becomes "3 lap" for the lap pass below.
        prepared = Regex.Replace(prepared, @"(?<=[A-Za-z])[-/+](?=[A-Za-z])", " ");
        prepared = Regex.Replace(prepared, @"(?<=[0-9])[-/+](?=[A-Za-z])", " ");
        // Any remaining slash between non-space characters becomes a comma pause, e.g. "1/2"
        // becomes "1, 2".
        prepared = Regex.Replace(prepared, @"(?<=[^\s])/(?=[^\s])", ", ");

        foreach ((var pattern, var replacement) in LegacySpecific)
            prepared = pattern.Replace(prepared, replacement);

        // Convert numbers before broad time/unit expansion to avoid "two point five C".
        prepared = Regex.Replace(prepared, @"(\d+):(\d{2})(?:\.(\d+))?",
            i =>
            {
                // The fraction is parsed as "0." plus its digits, so any digit count scales
                // correctly: "1:23.5" gives 60000 + 23000 + 500 = 83500 ms.
                var milliseconds = int.Parse(i.Groups[1].Value) * 60000 +
                                   int.Parse(i.Groups[2].Value) * 1000 +
                                   (i.Groups[3].Success
                                       ? (int)(double.Parse("0." + i.Groups[3].Value,
                                           CultureInfo.InvariantCulture) * 1000)
                                       : 0);

                return VoiceLines.SpokenLapTime(milliseconds);
            });
        // The sign becomes a word. Values under 10 go through VoiceLines.SpokenGap and larger ones
        // through Number, e.g. "-12.34s" gives "minus " + Number(12.34), which is Whole(12) + "
        // point " + NumberWords(3).
        prepared = Regex.Replace(prepared, @"([+-])(\d+(?:\.\d+)?)s\b",
            i =>
            {
                var seconds = ParseNumber(i.Groups[2].Value);
                var sign = i.Groups[1].Value == "-" ? "minus " : "plus ";

                return sign + (seconds < 10 ? VoiceLines.SpokenGap(seconds) : Number(seconds));
            });
        prepared = Regex.Replace(prepared, @"[+-](\d+(?:\.\d+)?)s\b",
            i => VoiceLines.SpokenGap(ParseNumber(i.Groups[1].Value)));
        // Percentages are rounded to a whole number here, e.g. "62.6%" is spoken through
        // Whole(63).
        prepared = Regex.Replace(prepared, @"(?<![A-Za-z])(\d+(?:\.\d+)?)%",
            i => Whole(ParseNumber(i.Groups[1].Value)) + " percent");
        prepared = Regex.Replace(prepared, @"(?<![A-Za-z])(\d+(?:\.\d+)?)kg\b",
            i => Number(ParseNumber(i.Groups[1].Value)) + " kilograms");
        prepared = Regex.Replace(prepared, @"(?<![A-Za-z])(\d+(?:\.\d+)?)lap\b",
            i =>
            {
                // Lap counts drop any fraction, so "1.7lap" reads as "one lap".
                var laps = (int)Math.Floor(ParseNumber(i.Groups[1].Value));
                return laps == 1 ? "one lap" : Whole(laps) + " laps";
            });
        prepared = Regex.Replace(prepared, @"(?<![A-Za-z])(\d+(?:\.\d+)?)%",
            i => Number(ParseNumber(i.Groups[1].Value)) + " percent");
        prepared = Regex.Replace(prepared, @"(?<![A-Za-z])(\d+(?:\.\d+)?)kg\b",
            i => Number(ParseNumber(i.Groups[1].Value)) + " kilograms");
        prepared = Regex.Replace(prepared, @"(?<![A-Za-z])(\d+(?:\.\d+)?)laps\b",
            i => Number(ParseNumber(i.Groups[1].Value)) + " laps");
        // Runs before the generic integer pass so the digits after P are still present, e.g. "P3"
        // gives "position " + Whole(3).
        prepared = Regex.Replace(prepared, @"\bP(\d+)\b", i => "position " + Whole(int.Parse(i.Groups[1].Value)));

        // Each term must be a whole word; matching is case-sensitive except for SQLite and UVIEW.
        foreach ((var pattern, var replacement) in ProtectedTerms)
            prepared = pattern.Replace(prepared, replacement);

        // A lone V, L or T directly followed by digits gets its spoken prefix, e.g. "T4" gives
        // "turn " + NumberWords(4).
        prepared = Regex.Replace(prepared, @"\bV(\d+)\b", i => "version " + VoiceLines.NumberWords(int.Parse(i.Groups[1].Value)));
        prepared = Regex.Replace(prepared, @"\bL(\d+)\b", i => "lap " + VoiceLines.NumberWords(int.Parse(i.Groups[1].Value)));
        prepared = Regex.Replace(prepared, @"\bT(\d+)\b", i => "turn " + VoiceLines.NumberWords(int.Parse(i.Groups[1].Value)));
        // Minor digits are read one by one, so "v1.23" gives Whole(1) + " point " + NumberWords(2)
        // + " " + NumberWords(3). The lookahead makes a three-part form such as "v1.2.3" fail to
        // match.
        prepared = Regex.Replace(prepared, @"\bv(\d+)\.(\d+)\b(?!\.\d)", i =>
            Whole(int.Parse(i.Groups[1].Value)) + " point " +
            string.Join(" ", i.Groups[2].Value.Select(digit => VoiceLines.NumberWords(digit - '0'))));
        // Every integer still standing alone is passed to Whole.
        prepared = Regex.Replace(prepared, @"\b\d+\b", i => Whole(int.Parse(i.Value)));

        prepared = Regex.Replace(prepared, @"\bA\b", "a");
        prepared = prepared.Replace("_", " ").Replace("&", " and ").Replace("\"", "");
        prepared = Regex.Replace(prepared, @"\bQ\b", "Q.");
        // A standalone I, touching no letter or digit, is replaced by one of two phrases chosen by
        // urgent.
        if (!urgent)
            prepared = Regex.Replace(prepared, @"(?<![\p{L}\p{N}])I(?![\p{L}\p{N}])", "E yes");
        else
            prepared = Regex.Replace(prepared, @"(?<![\p{L}\p{N}])I(?![\p{L}\p{N}])", "Confirmed");

        // The trailing dot added to D, N and S lets ShortSentences split after it and Capitalize
        // upper-case the following word.
        prepared = Regex.Replace(prepared, @"(?<![\p{L}\p{N}])D(?![\p{L}\p{N}])", "D.");
        prepared = Regex.Replace(prepared, @"(?<![\p{L}\p{N}])N(?![\p{L}\p{N}])", "N."); 
        prepared = Regex.Replace(prepared, @"(?<![\p{L}\p{N}])S(?![\p{L}\p{N}])", "S.");
        
        // Leading and trailing spaces and commas are trimmed after the last slash conversion.
        prepared = Regex.Replace(prepared, @"\s*/\s*([A-Za-z])", ", $1").Trim(' ', ',');

        prepared = ShortSentences(prepared);
        return Capitalize(prepared);
    }

    public static string ShortSentences(string text)
    {
        // The lookbehind keeps each punctuation mark on its own segment. Empty pieces are dropped
        // before the segments are joined back with single spaces.
        var segments = Regex.Split(text, @"(?<=[.!?])\s+");
        var output = new List<string>();

        foreach (var segment in segments)
            output.AddRange(PhraseSafeSplit(segment.Trim()));

        return string.Join(" ", output.Where(i => i.Length > 0));
    }

    private static IEnumerable<string> PhraseSafeSplit(string text)
    {
        var totalWords = WordCount(text);
        if (totalWords <= MaxWordsPerSentence)
            yield return text;
        else if (!text.Contains(", "))
        {
            // With no comma to split at, the words are cut into consecutive chunks, e.g. 40 words
            // give 18, 18 and 4.
            for (var start = 0; start < totalWords; start += MaxWordsPerSentence)
                yield return string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(start).Take(MaxWordsPerSentence));
        }
        else
        {
            // A split index i means the first i comma parts form the leading piece.
            var points = text.Split(", ").Select((part, index) => new { part, index }).ToArray();
            // Prefers a split whose leading piece has 7 to 10 words, choosing the one closest to
            // MaxWordsPerSentence, which is the longest such prefix. FirstOrDefault yields 0 when
            // none qualifies.
            var split = points.Select(i => i.index).Where(i => i > 0 && WordCount(string.Join(", ", points.Take(i).Select(x => x.part))) is >= 7 and <= 10)
                .OrderBy(i => Math.Abs(WordCount(string.Join(", ", points.Take(i).Select(x => x.part))) - MaxWordsPerSentence)).FirstOrDefault();

            // The fallback picks the prefix whose word count is closest to 10. First() always
            // finds an index above 0 because text containing ", " splits into at least two parts.
            if (split <= 0)
                split = points
                    .Select(i => new { i.index, words = WordCount(string.Join(", ", points.Take(i.index).Select(x => x.part))), penalty = Math.Abs(WordCount(string.Join(", ", points.Take(i.index).Select(x => x.part))) - 10) })
                    .Where(i => i.index > 0).OrderBy(i => i.penalty).First().index;

            yield return string.Join(", ", points.Take(split).Select(i => i.part));
            // The remainder is rejoined with commas and split recursively until each piece is
            // short enough or holds no comma.
            foreach (var rest in PhraseSafeSplit(string.Join(", ", points.Skip(split).Select(i => i.part))))
                yield return rest;
        }
    }
    /// <summary>
    /// Repeated spaces do not add empty words.
    /// </summary>
    private static int WordCount(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Upper-cases a lowercase letter at the very start or after sentence punctuation plus
    /// whitespace; any other first character is left as is.
    /// </summary>
    private static string Capitalize(string text) =>
        Regex.Replace(text, @"(^|[.!?]\s+)([a-z])",
            m => m.Groups[1].Value + char.ToUpperInvariant(m.Groups[2].Value[0]));

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the system locale.
    /// </summary>
    private static float ParseNumber(string value) => float.Parse(value, CultureInfo.InvariantCulture);
    private static string Number(float value)
    {
        // Rounds to one decimal before splitting, e.g. 2.96 becomes 3.0 and yields only Whole(3),
        // while 4.3 gives Whole(4) + " point " + NumberWords(3).
        var rounded = Math.Round(value, 1);
        var whole = (int)rounded;
        var tenth = (int)Math.Round((rounded - whole) * 10);
        return tenth == 0 ? Whole(whole) : Whole(whole) + " point " + VoiceLines.NumberWords(tenth);
    }

    private static string Whole(float value) => Whole((int)Math.Round(value));
    /// <summary>
    /// Negatives get a "minus" prefix and 0 to 99 go straight to NumberWords. Values 100 to 999 are
    /// built from hundreds, e.g. 305 gives NumberWords(3) + " hundred and " + NumberWords(5).
    /// Values above 999 come back as digits.
    /// </summary>
    private static string Whole(int value)
    {
        if (value < 100)
            return value < 0 ? "minus " + Whole(-value) : VoiceLines.NumberWords(value);
        if (value > 999)
            return value.ToString();
        var hundreds = value / 100;
        var remainder = value % 100;
        return remainder == 0
            ? VoiceLines.NumberWords(hundreds) + " hundred"
            : VoiceLines.NumberWords(hundreds) + " hundred and " + VoiceLines.NumberWords(remainder);
    }
}
