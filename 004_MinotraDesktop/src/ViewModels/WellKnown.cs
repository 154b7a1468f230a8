// Table of named game ids.
namespace Minotra.Desktop.ViewModels;

/// <summary>Game ids a page treats specially.</summary>
public static class WellKnown
{
    public const string IRacing = "iracing";
}
