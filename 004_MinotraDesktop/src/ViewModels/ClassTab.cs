namespace Minotra.Desktop.ViewModels;

/// <summary>
/// One entry in the header tab strip. Key is the ClassColor hex (or "all");
/// Label is the human-readable class name (or "ALL") shown on the pill;
/// Color is the swatch in the class-color-map editor's class list.
/// </summary>
public sealed record ClassTab(string Key, string Label, string Color);
