// Table of named UI texts.
namespace Talredex.I18n;

/// <summary>Corner labels shared by the suite's tyre displays.</summary>
public static class Strings
{
    public const string TyreFL = "FL";
    public const string TyreFR = "FR";
    public const string TyreRL = "RL";
    public const string TyreRR = "RR";
}
