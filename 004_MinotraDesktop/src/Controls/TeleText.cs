// Table of named UI texts.
namespace Minotra.Desktop.Controls;

/// <summary>Texts the controls fall back on.</summary>
public static class TeleText
{
    public const string Empty = "";
    /// <summary>A thin space, set between the letters of a spaced-out title.</summary>
    public const string NarrowGap = "\u2009";
    /// <summary>Shown where a reading is missing.</summary>
    public const string Placeholder = "—";
}
