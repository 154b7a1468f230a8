// Table of named flag texts.
namespace Minotra.Desktop.Services;

/// <summary>The car flags the telemetry writes.</summary>
public static class Flags
{
    public const string Yellow = "Yellow";
    public const string White = "White";
}
