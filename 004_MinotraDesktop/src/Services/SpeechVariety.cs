using System.Text.RegularExpressions;

namespace Minotra.Desktop.Services;

/// <summary>
/// Keeps the narration from sounding like the same half-sentence repeated all match long.
/// Two rules, both purely about sound: a whole line isn't said twice inside two minutes, and
/// the same sentence (a temperature, a count, a score…) isn't re-announced after the first
/// sentence of a line for ten minutes. Critical lines always bypass both — a warning is
/// never traded away to avoid a repetition.
/// </summary>
public sealed partial class SpeechVariety
{
	public static readonly TimeSpan TagWindow = TimeSpan.FromMinutes(10);
	public static readonly TimeSpan LineWindow = TimeSpan.FromMinutes(2);

	private readonly Dictionary<string, DateTime> _tagSpoken = new();
	private readonly Dictionary<string, DateTime> _lineSpoken = new();

	/// <summary>
	/// The line to use right now, or null to stay quiet — because it would repeat something said
	/// a moment ago.
	/// </summary>
	public string? Apply(string phrase, bool critical, DateTime now)
	{
		// Expired entries go first, so a line or sentence whose window has run out is never held
		// back by an old timestamp.
		Prune(now);

		if (critical)
		{
			// Critical lines are still recorded, so an ordinary repeat of a warning just after it
			// is suppressed.
			Remember(phrase, now);
			return phrase;
		}

		var whole = Norm(phrase);
		// A phrase that normalizes to nothing, such as punctuation only, is never blocked as a
		// repeat.
		if (whole.Length > 0 && _lineSpoken.TryGetValue(whole, out var heardAt) && now - heardAt < LineWindow)
		{
			return null;
		}

		var sentences = Sentences().Split(phrase.Trim()).Where(s => s.Trim().Length > 0).ToList();
		if (sentences.Count > 1)
		{
			// The first sentence always stays; only later ones can be dropped. "Round three. Score
			// 2-1." after "Score 2-1." five minutes ago becomes "Round three."
			var kept = new List<string> { sentences[0].Trim() };
			foreach (var s in sentences.Skip(1))
			{
				var key = Norm(s);
				if (key.Length > 0 && _tagSpoken.TryGetValue(key, out var at) && now - at < TagWindow)
				{
					continue;
				}
				kept.Add(s.Trim());
			}
			phrase = string.Join(' ', kept);
		}

		// Only what is actually said is recorded, so a dropped sentence's ten minutes still run
		// from when it was last heard.
		Remember(phrase, now);
		return phrase;
	}

	private void Remember(string phrase, DateTime now)
	{
		_lineSpoken[Norm(phrase)] = now;

		foreach (var sentence in Sentences().Split(phrase))
		{
			var key = Norm(sentence);
			if (key is not null && key.Length > 0)
			{
				_tagSpoken[key] = now;
			}
		}
	}

	private void Prune(DateTime now)
	{
		foreach (var k in _tagSpoken.Where(kv => now - kv.Value > TagWindow).Select(kv => kv.Key).ToList())
		{
			_tagSpoken.Remove(k);
		}

		foreach (var k in _lineSpoken.Where(kv => now - kv.Value > LineWindow).Select(kv => kv.Key).ToList())
		{
			_lineSpoken.Remove(k);
		}
	}

	/// <summary>
	/// Case and punctuation are ignored: "Score: 2-1!" and "score 2 1" share one key.
	/// </summary>
	private static string Norm(string s) => Letters().Replace(s.ToLowerInvariant(), " ").Trim();

	/// <summary>
	/// Splits after the end mark, which stays with its sentence.
	/// </summary>
	[GeneratedRegex(@"(?<=[.!?…])\s+")]
	private static partial Regex Sentences();

	[GeneratedRegex(@"[^a-z0-9]+")]
	private static partial Regex Letters();
}
