/*
 * Converts metric values to the user's display units at the moment they are shown. The unit flags
 * are read from the current settings on every call.
 */
using Minotra.Domain;

namespace Minotra.Desktop.Services;

/// <summary>
/// 显示单位换算 --- 数据库永远按公制存，这里只在显示时转一次。
///
/// <para>静态类，每次换算读 AppServices.Instance，不持有任何字段：
/// 改设置立刻生效，没有预计算缓存会和设置窗口对不齐。</para>
/// </summary>
public static class UnitService
{
	public static AppSettings? Settings => AppServices.Instance?.Settings;

	/// <summary>
	/// The speed unit matches only the exact lowercase "mph", while the temperature unit accepts
	/// "f" or "F". With no AppServices instance, both flags are false and metric units are shown.
	/// </summary>
	public static bool Mph => Settings?.SpeedUnit == "mph";
	public static bool Fahrenheit => string.Equals(Settings?.TempUnit, "f", StringComparison.OrdinalIgnoreCase);

	// ---- 换算本身 ----
	public static float  ToSpeed(float kmh)     => Mph ? kmh * 0.621371f : kmh;
	/// <summary>
	/// Example: 100 °C gives 100 × 9 / 5 + 32 = 212 °F, and 100 km/h gives 62.1371 mph.
	/// </summary>
	public static float  ToTemp(float celsius)  => Fahrenheit ? celsius * 9f / 5f + 32f : celsius;
	public static double ToSpeed(double kmh)    => Mph ? kmh * 0.621371  : kmh;
	public static double ToTemp(double celsius) => Fahrenheit ? celsius * 9d / 5d + 32d : celsius;

	// ---- 后缀 ----
	public static string SpeedSuffix => Mph ? "mph" : "km/h";
	public static string TempSuffix  => Fahrenheit ? "°F" : "°C";

}
