using System.Text.RegularExpressions;

namespace Minotra.Desktop.Services;

/// <summary>
/// The model states a number badly now and then — a count gone up by ten, a percentage invented
/// out of nothing, two different figures for the same thing in one message. The narration has to
/// say what is true, so a number it says has to trace back to the facts it was given.
///
/// Spelled-out numbers are read properly: a speech aloud writes them that way, and a filter that
/// only understood "22" would wave every real number through.
/// </summary>
public static class SpokenNumbers
{
	private static readonly Dictionary<string, double> SpelledOut = new(StringComparer.OrdinalIgnoreCase)
	{
		["zero"] = 0, ["oh"] = 0, ["nought"] = 0,
		["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
		["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
		["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15,
		["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19, ["twenty"] = 20,
		["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50, ["sixty"] = 60,
		["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90, ["hundred"] = 100,
		["first"] = 1, ["second"] = 2, ["third"] = 3, ["fourth"] = 4, ["fifth"] = 5,
		["sixth"] = 6, ["seventh"] = 7, ["eighth"] = 8, ["ninth"] = 9, ["percent"] = 10,
		["dozen"] = 12,
	};

	/// <summary>
	/// Digits with one optional decimal separator, or a spelled-out word. A hyphen can join it only
	/// to a word worth 1 to 9, not zero, oh or nought.
	/// </summary>
	private static readonly Regex Pattern = new(
		$@"(?<n>\d+(?:[.,]\d+)?)|(?<w>\b(?:{string.Join('|', SpelledOut.Keys)})\b(?:\s*-\s*(?:{string.Join('|', SpelledOut.Keys.Where(k => SpelledOut[k] < 10 && k != "zero" && k != "oh" && k != "nought"))}))?)",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>Everything in the text that reads as "some amount", normalized so that "22" and
	/// "twenty-two" are the same figure. A decimal comma reads as a decimal point.</summary>
	public static HashSet<double> Values(string text)
	{
		var values = new HashSet<double>();
		// No text gives no values, so with empty facts every line number outside the ignore set
		// counts as invented.
		if (string.IsNullOrWhiteSpace(text))
		{
			return values;
		}

		// One pass over the words, in order, so a compound number stays one number: "twenty" + "two"
		// is 22, not 20 and 2.
		var words = new List<string>();
		foreach (Match m in Pattern.Matches(text))
		{
			words.Add(m.Groups["n"].Success ? m.Groups["n"].Value.Replace(',', '.') : m.Groups["w"].Value.ToLowerInvariant());
		}

		for (var i = 0; i < words.Count; i++)
		{
			if (words[i] == "percent" || !TryWord(words[i], out var value))
			{
				continue;
			}

			var j = i;
			value = JoinUnits(value, ref j);

			// A single digit before the joining word counts hundreds; a spelled-out figure below a
			// hundred after it is added on.
			if (j + 1 < words.Count && words[j + 1] == "hundred" && value is > 0 and < 10)
			{
				value *= 100;
				j++;
				if (j + 1 < words.Count && words[j + 1] != "percent" && !StartsWithDigit(words[j + 1])
					&& TryWord(words[j + 1], out var rest) && rest is > 0 and < 100)
				{
					j++;
					value += JoinUnits(rest, ref j);
				}
			}

			// Rounding to two places stops floating-point noise from splitting one figure into two
			// set entries.
			values.Add(Round(value));

			// A figure below ten followed by the unit word also counts as a tenth of itself.
			if (j + 1 < words.Count)
			{
				var unit = words[j + 1];
				if (unit == "percent" || unit == "per")
				{
					if (value < 10)
					{
						values.Add(Round(value / 10));
					}
				}
			}

			// Skips the words already folded in, so the "two" in "twenty two" is not added again
			// as 2.
			i = j;
		}

		return values;

		// A round tens word followed by a spelled-out single digit is one figure; a written
		// digit after it is not joined.
		double JoinUnits(double tens, ref int at)
		{
			if (tens >= 20 && tens < 100 && tens % 10 == 0
				&& at + 1 < words.Count && TryWord(words[at + 1], out var units)
				&& units is > 0 and < 10 && !StartsWithDigit(words[at + 1]))
			{
				// "twenty two" becomes 22, while "twenty 2" stays 20 and 2.
				at++;
				return tens + units;
			}

			return tens;
		}
	}

	private static bool StartsWithDigit(string word) => word.Length > 0 && char.IsDigit(word[0]);

	private static bool TryWord(string word, out double value)
	{
		if (StartsWithDigit(word))
		{
			return double.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
		}

		if (SpelledOut.TryGetValue(word, out value))
		{
			return true;
		}

		// "twenty-two" is one match, but what it says is two numbers added: a figure must read as the
		// sum of its parts, or Values("twenty-two") and Values("22") would say different things.
		var dash = word.IndexOf('-');
		if (dash > 0
			&& SpelledOut.TryGetValue(word[..dash], out var tens) && SpelledOut.TryGetValue(word[(dash + 1)..], out var singles)
			&& tens >= 20 && singles < 10)
		{
			value = tens + singles;
			return true;
		}

		value = 0;
		return false;
	}

	private static double Round(double value) => Math.Round(value, 2);

	/// <summary>Does the line say something the facts never said? Numbers in the ignore set never
	/// count, nor does a number the facts hold as it is, at ten times its size or at a tenth.</summary>
	public static bool Invents(string line, string facts)
	{
		var known = Values(facts);
		// A factor of ten either way is tolerated: 4.5 in the line is backed by 45 or 0.45 in the
		// facts.
		return Values(line).Any(number => !IgnoreNumbers.Contains(number) && !known.Contains(number) && !known.Contains(Round(number * 10)) && !known.Contains(Round(number / 10)));
	}

	public static IReadOnlyList<double> Invented(string line, string facts)
	{
		var known = Values(facts);
		// Same test as Invents, returned in ascending order, and empty when nothing is invented.
		return Values(line).Where(number => !IgnoreNumbers.Contains(number) && !known.Contains(number) && !known.Contains(Round(number * 10)) && !known.Contains(Round(number / 10))).OrderBy(number => number).ToList();
	}

	/// <summary>
	/// These figures never count as invented, even when the facts lack them.
	/// </summary>
	private static readonly HashSet<double> IgnoreNumbers = new() { 0, 0.1, 0.2, 1, 2, 3, 100 };
}
