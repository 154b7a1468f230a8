// Table of named session codes.
namespace Minotra.Desktop.Services;

/// <summary>Session codes the live extras compare the snapshot with.</summary>
public static class SessionInfo
{
    /// <summary>The full-course caution code the hub writes.</summary>
    public const string Caution = Sc.Data.RawNames.SafetyCar;
    /// <summary>The class colour of a car whose class has none.</summary>
    public const string Unknown = "#9E9E9E";
}
