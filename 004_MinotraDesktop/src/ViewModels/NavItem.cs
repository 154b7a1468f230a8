namespace Minotra.Desktop.ViewModels;

/// <summary>
/// A main-navigation entry.
/// </summary>
public sealed record NavItem(string Id, string Title, string Group = "")
{
    /// <summary>Group value that pins the row to the bottom of the list.</summary>
    public const string BottomGroup = "BOTTOM";
}
