// Table of named tile ids.
namespace Minotra.Desktop.Views;

/// <summary>The ids of the driver monitor's tiles, under which their layout is saved.</summary>
public static class TileIds
{
    public const string Session = "session";
    public const string Race = "race";
    public const string Strategy = "strategy";
    public const string Stint = "stint";
    public const string Gaps = "gaps";
    public const string Call = "call";
}
