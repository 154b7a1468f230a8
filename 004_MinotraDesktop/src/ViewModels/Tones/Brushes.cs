// Table of named UI colours.
namespace Minotra.Desktop.ViewModels.Tones;

/// <summary>
/// The planner's status tones. Kept in its own namespace so it never hides WPF's
/// <c>System.Windows.Media.Brushes</c> in the views.
/// </summary>
public static class Brushes
{
    public const string ToneDanger = "#E5484D";
    public const string ToneWarn = "#F59E0B";
    public const string ToneSuccess = "#4CAF50";
    public const string ToneMuted = "#546A7A";
}
