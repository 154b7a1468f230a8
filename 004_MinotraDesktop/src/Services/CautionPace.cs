// Table of named caution codes.
namespace Minotra.Desktop.Services;

/// <summary>Caution codes besides the full-course yellow.</summary>
public static class CautionPace
{
    public const string VirtualCaution = Sc.Data.RawNames.Vsc;
    public const string CautionClass = "CLASS";
}
