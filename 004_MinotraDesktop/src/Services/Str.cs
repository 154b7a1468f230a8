// Table of named relation words.
namespace Minotra.Desktop.Services;

/// <summary>How another car stands to the player.</summary>
public static class Str
{
    public const string Ahead = "Ahead";
    public const string Behind = "Behind";
    public const string Leader = "Leader";
    public const string Nearby = "Nearby";
}
