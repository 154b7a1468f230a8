namespace Minotra.Desktop.ViewModels;

/// <summary>A selectable option with a display name (circuits, tyre packs, sessions…).</summary>
public sealed record GameOption(string Id, string Name)
{
    /// <summary>
    /// Returns Name so lists and combo boxes without a template show the display name.
    /// </summary>
    public override string ToString() => Name;
    /// <summary>
    /// The icon is looked up by Id on each read and is not stored.
    /// </summary>
    public System.Windows.Media.ImageSource? Icon => Services.GameIcons.Get(Id);
}
