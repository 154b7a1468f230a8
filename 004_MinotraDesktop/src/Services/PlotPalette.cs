/*
 * Holds the chart colours for each resolved theme. ThemeService.Palette picks one of the three
 * static instances, so charts follow the theme through this record rather than through XAML
 * resources. All three instances use the same colour for the figure background and the data
 * background.
 */
using ScottPlot;

namespace Minotra.Desktop.Services;

/// <summary>
/// Chart colours for one resolved theme. Figure parts use ScottPlot Color; series colours are
/// strings. WarnLine and AccentPurple take their defaults when omitted.
/// </summary>
public sealed record PlotPalette(
    Color FigureBackground,
    Color DataBackground,
    Color GridMajor,
    Color GridMinor,
    Color Axis,
    string[] WheelColors,
    string BestLapColor,
    string AccentLine,
    string WarnLine = "#f59e0b",
    string AccentPurple = "#a855f7")
{
    /// <summary>
    /// The palette for every dark token except WorkshopDark. It shares its series, best-lap and
    /// accent colours with WorkshopDark and differs only in the figure, grid and axis colours.
    /// </summary>
    public static readonly PlotPalette Dark = new(
        new Color(26, 29, 38, 255),
        new Color(26, 29, 38, 255),
        new Color(55, 65, 81, 255),
        new Color(38, 45, 58, 255),
        new Color(156, 163, 175, 255),
        ["#f87171", "#60a5fa", "#e879f9", "#4ade80"],
        "#c084fc",
        "#22d3ee");

    /// <summary>
    /// Only used when the resolved theme is exactly WorkshopDark (DefaultTheme). It has greyer,
    /// lower-contrast figure colours than Dark.
    /// </summary>
    public static readonly PlotPalette WorkshopDark = new(
        new Color(35, 38, 41, 255),
        new Color(35, 38, 41, 255),
        new Color(53, 57, 61, 255),
        new Color(42, 45, 49, 255),
        new Color(134, 139, 144, 255),
        ["#f87171", "#60a5fa", "#e879f9", "#4ade80"],
        "#c084fc",
        "#22d3ee");

    /// <summary>
    /// The series colours are darker shades of the same hues as the dark palettes, so they stay
    /// readable on a white background.
    /// </summary>
    public static readonly PlotPalette Light = new(
        new Color(255, 255, 255, 255),
        new Color(255, 255, 255, 255),
        new Color(226, 232, 240, 255),
        new Color(241, 245, 249, 255),
        new Color(71, 85, 105, 255),
        ["#dc2626", "#2563eb", "#c026d3", "#16a34a"],
        "#7c3aed",
        "#0891b2");
}
