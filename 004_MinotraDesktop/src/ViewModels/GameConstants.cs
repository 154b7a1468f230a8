// Table of named game ids and caution codes.
namespace Minotra.Desktop.ViewModels;

/// <summary>Game ids and session caution codes the pit wall compares the snapshot with.</summary>
public static class GameConstants
{
    public const string IRacing = "iracing";
    public const string Ams2 = "ams2";
    /// <summary>The catalogue's rFactor 2 id.</summary>
    public const string Rf2 = "rfactor2";
    public const string CautionGreenheld = "GREENHELD";
    public const string CautionVsc = "VSC";
    public const string CautionYellow = "YELLOW";
}
