namespace Minotra.Domain.Strategy.Brain;

/// <summary>Number formats for the brain's wording.</summary>
public static class Fmt
{
    /// <summary>One decimal place.</summary>
    public const string One = "0.0";
}
