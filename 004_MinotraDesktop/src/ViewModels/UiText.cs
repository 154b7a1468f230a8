// Table of named UI texts.
namespace Minotra.Desktop.ViewModels;

/// <summary>Placeholders of the driver monitor.</summary>
public static class UiText
{
    /// <summary>Shown where a value is not known yet.</summary>
    public const string Dash = "—";
    /// <summary>A lap time not set yet.</summary>
    public const string PlaceholderClock = "--:--.---";
    /// <summary>No strategist note; empty, so the strategist line hides.</summary>
    public const string None = "";
    /// <summary>The colour of a call with no tone.</summary>
    public const string ClearColor = "Transparent";
}
