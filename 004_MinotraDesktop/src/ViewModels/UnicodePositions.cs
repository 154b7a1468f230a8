// Table of named spotter texts.
namespace Minotra.Desktop.ViewModels;

/// <summary>Spotter alert texts.</summary>
public static class UnicodePositions
{
    /// <summary>The line <see cref="SpotterMath.BuildAlerts"/> gives when no car is near.</summary>
    public const string Clear = "Clear";
}
