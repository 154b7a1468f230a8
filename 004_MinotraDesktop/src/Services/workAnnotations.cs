// Table of hidden update-check texts: their text is not in the repository, so each getter returns an empty string.
namespace Minotra.Desktop.Services;

/// <summary>Hidden-string table called by <c>UpdateService</c>; every member returns <see cref="string.Empty"/>.</summary>
public static class workAnnotations
{
    /// <summary>The hidden text stored under the given keys.</summary>
    public static string CompositeKeyOfArray(params uint[] keys) => string.Empty;

    /// <summary>The hidden text kept for empty values.</summary>
    public static string emptyStringIntern => string.Empty;
}
