// Table of named UI colours.
namespace Minotra.Desktop.ViewModels;

/// <summary>The colours a dash value takes by how good or bad it is.</summary>
public static class Thresholds
{
    public const string Red = "#EF4444";
    public const string Amber = "#F59E0B";
    public const string Green = "#22C55E";
    public const string Neutral = "#9AA0A6";
    /// <summary>The class colour of a car whose class has none.</summary>
    public const string Teal = "#00CED1";
}
