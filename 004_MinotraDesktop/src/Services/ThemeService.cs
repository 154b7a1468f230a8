/*
 * Maps a stored theme choice to one concrete skin, swaps that skin's XAML dictionary into the
 * application resources, and persists the choice. The SimSuite choice reads the suite's last-seen
 * theme. SuiteDark further depends on the Windows light/dark setting: it gives SuiteLight when
 * Windows is light, otherwise the remembered dark accent. Current keeps what the user picked, and
 * Resolved is what is actually loaded. Palette and IsDark derive from Resolved. The ThemeChanged
 * event and the dictionary reload happen only when Resolved really changes. A Windows preference
 * change re-runs Apply only while SuiteDark is selected.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using ScottPlot;

namespace Minotra.Desktop.Services;

/// <summary>
/// 应用唯一的换肤点。其中"跟随系统"先把偏好解析成 SuiteLight 或暗色 accent
/// 再套用 --- ScottPlot 不认 DynamicResource，所以图表走 PlotPalette 而不是绑样式。
/// </summary>
public sealed class ThemeService
{
	/// <summary>
	/// There are eleven tokens. Removing SuiteLight, SuiteDark and SimSuite leaves the eight
	/// dark-family tokens in _darkAccents, and SuitePaper is among them.
	/// </summary>
	public static readonly string[] Supported = ["SimSuite", "WorkshopDark", "SuiteSlate", "SuitePaper", "SuiteLake", "SuiteSage", "SuiteSlateGreen", "SuiteSlateViolet", "SuiteSlateAmber", "SuiteLight", "SuiteDark"];
	public const string FollowSuite = "SimSuite";
	public const string DefaultTheme = "WorkshopDark";

	private readonly AppSettings _settings;
	// 暗色家族：除浅色与两档"跟随"之外的全部档名。
	private static readonly string[] _darkAccents = Supported.Where(s => s != "SuiteLight" && s != "SuiteDark" && s != FollowSuite).ToArray();

	/// <summary>
	/// The constructor only records the stored choice and loads no dictionary. Resolved keeps
	/// DefaultTheme until Apply is called.
	/// </summary>
	public ThemeService(AppSettings settings)
	{
		_settings = settings;
		// A stored accent is kept only if it is a dark-family token. Any other value, or null,
		// falls back to WorkshopDark.
		_darkAccent = settings.ThemeAccent is { } sa && _darkAccents.Contains(sa) ? sa : DefaultTheme;
		switch (settings.ThemeName)
		{
			case FollowSuite:
				Current = FollowSuite;
				break;
			case "SuiteLight":
				Current = "SuiteLight";
				break;
			case "SuiteDark":
				Current = "SuiteDark";
				break;
			// "Auto" is rewritten to SuiteSlate and saved. On later starts, SuiteSlate takes the
			// default branch as an ordinary dark token.
			case "Auto":
				Current = "SuiteSlate";
				// 老条目已丢；正当 token 恒指向稳定 alias，自愈一次。
				settings.ThemeName = "SuiteSlate";
				settings.Save();
				break;
			default:
				// A dark token becomes both the selection and the remembered accent. Any other
				// unknown name is reset to WorkshopDark and saved.
				if (_darkAccents.Contains(settings.ThemeName))
					Current = _darkAccent = settings.ThemeName;
				else
				{
					Current = Resolved = DefaultTheme;
					settings.ThemeName = DefaultTheme;
					settings.Save();
				}
				break;
		}

		// SystemEvents raises this handler whenever a Windows user preference changes.
		SystemEvents.UserPreferenceChanged += OnWindowsPreferenceChanged;
	}

	/// <summary>使用者选的档名 --- 下拉列表就绑它。跟随系统这一档也保留"跟随"本身。</summary>
	public string Current { get; private set; } = DefaultTheme;
	/// <summary>
	/// This is the last dark token applied. SuiteDark resolves to it when Windows is not in light
	/// mode.
	/// </summary>
	private string _darkAccent = DefaultTheme;

	/// <summary>真正套上去的是这个；它只会是 SuiteLight 或暗色家族 token。</summary>
	public string Resolved { get; private set; } = DefaultTheme;

	/// <summary>
	/// Every resolved token other than SuiteLight counts as dark.
	/// </summary>
	public bool IsDark => Resolved != "SuiteLight";

	/// <summary>图表配色 --- 来自用户主题的一点衍生料，不去碰各皮肤那坨 Color=#hex。</summary>
	public PlotPalette Palette => Resolved switch
	{
		"SuiteLight" => PlotPalette.Light,
		DefaultTheme => PlotPalette.WorkshopDark,
		_ => PlotPalette.Dark
	};

	/// <summary>显式测试固定目标时使用；null 是生产态的 live Application.Resources。</summary>
	public ResourceDictionary? Target { get; set; }

	/// <param name="name">档名，取值域 <see cref="Supported"/>。</param>
	public void Apply(string name)
	{
		// Names outside Supported are ignored with no state change.
		if (!Supported.Contains(name)) return;
		Current = name;
		string target = name == FollowSuite ? ReadSuitePreference() : name;
		// Example: with name SimSuite and SuiteThemeSeen set to SuiteDark, the target is
		// SuiteDark. In a dark Windows setting that resolves to _darkAccent, for example
		// SuiteLake. A concrete dark token resolves to itself.
		string resolved = target switch { "SuiteDark" => IsSystemLight() ? "SuiteLight" : _darkAccent, "SuiteLight" => "SuiteLight", _ => target };
		// Any dark result becomes the remembered accent. It is written to the settings object here
		// but only saved to disk if the save below runs.
		if (resolved != "SuiteLight")
		{
			_darkAccent = resolved;
			_settings.ThemeAccent = resolved;
		}
		// Comparing with the previous Resolved means that reselecting the same skin neither
		// reloads resources nor raises ThemeChanged.
		bool changed = resolved != Resolved;
		Resolved = resolved;
		if (changed) LoadDictionary(resolved);
		// The settings are saved when the picked name differs from the stored one, or when the
		// resolved skin changed.
		if (name != _settings.ThemeName || changed)
		{
			_settings.ThemeName = name;
			_settings.Save();
		}
		if (changed) ThemeChanged?.Invoke(this);
	}

	/// <summary>换肤后引用会丢失 --- 调用方订阅这个去刷新自己手里的配色。</summary>
	public event Action<ThemeService>? ThemeChanged;

	private void LoadDictionary(string name)
	{
		// An explicit Target takes precedence. With neither Target nor a running Application,
		// nothing is loaded, but the state above has already changed.
		var target = Target ?? Application.Current?.Resources;
		if (target is null) return;
		// The dictionary path comes directly from the resolved token.
		var uri = new Uri($"pack://application:,,,/Themes/Suite/{name}.xaml", UriKind.Absolute);
		var fresh = new ResourceDictionary { Source = uri };
		var merged = target.MergedDictionaries;

		// 按皮肤目录识别旧条目，MinotraBrushes 不动 --- 后面出现的赢。
		var stale = merged.FirstOrDefault(d =>
		{
			// Dictionaries without a Source can never match, so only file-backed skin dictionaries
			// are replaced.
			var src = d.Source?.OriginalString;
			return src is not null
				&& src.Contains("Themes/Suite/")
				&& !src.Contains("MinotraBrushes");
		});
		// Replacing in place keeps the slot. A first load goes to index 0 so later dictionaries
		// such as MinotraBrushes override it.
		if (stale is not null) merged[merged.IndexOf(stale)] = fresh;
		else merged.Insert(0, fresh);
	}

	/// <summary>
	/// 跟随设置套件里当前真正生效的那档 --- 而不是自己摆个开关。
	/// 取 SuiteThemeSeen；它缺失、不在取值域内或又是"跟随套件"，回落到默认主题。
	/// </summary>
	private string ReadSuitePreference()
	{
		string? name = _settings.SuiteThemeSeen;
		// SuiteThemeSeen may itself be SuiteDark, and Apply then sends it through the system light
		// check.
		if (name is not (null or "") && name != FollowSuite && Supported.Contains(name)) return name;
		return DefaultTheme;
	}

	/// <summary>系统当前是否为浅色 --- 仅在"跟随系统"档决定本地 accent。</summary>
	private static bool IsSystemLight()
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(
				"Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
			// The theme counts as light only when the AppsUseLightTheme value exists as an int
			// equal to 1. A missing key or value counts as dark.
			return key?.GetValue("AppsUseLightTheme") is int v && v == 1;
		}
		catch
		{
			// A failed registry read is treated as dark.
			return false;
		}
	}

	private void OnWindowsPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
	{
		// Re-applying SuiteDark re-reads the Windows setting. If it switched between light and
		// dark, Resolved changes and the skin reloads.
		if (Current == "SuiteDark") Apply("SuiteDark");
	}
}
