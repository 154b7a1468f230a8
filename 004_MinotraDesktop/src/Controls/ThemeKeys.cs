// Table of named theme resource keys.
namespace Minotra.Desktop.Controls;

/// <summary>The resource keys the theme dictionaries define for the section pages.</summary>
public static class ThemeKeys
{
    public const string AccentBrush = "AccentBrush";
    public const string BorderBrush = "BorderBrush";
    public const string CardBackground = "CardBackground";
    public const string ContentBackground = "ContentBackground";
    public const string HeaderBrush = "HeaderBrush";
    public const string MediumCornerRadius = "MediumCornerRadius";
    public const string SmallCornerRadius = "SmallCornerRadius";
}
