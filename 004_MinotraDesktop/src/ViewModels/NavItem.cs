namespace Minotra.Desktop.ViewModels;

/// <summary>
/// A main-navigation entry.
/// </summary>
public sealed record NavItem(string Id, string Title, string Group = "")
{
    /// <summary>Group value that pins the row to the bottom of the list.</summary>
    public const string BottomGroup = "BOTTOM";

    /// <summary>The pinned group under the name the sidebar reads it by: its own list, under the groups.</summary>
    public const string TopGroup = BottomGroup;
}
