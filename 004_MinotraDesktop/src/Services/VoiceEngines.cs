// Table of named voice engine ids.
namespace Minotra.Desktop.Services;

/// <summary>The speech engines the radio can speak with.</summary>
public static class VoiceEngines
{
    public const string Kokoro = "kokoro";
    public const string Pocket = "pocket";
    public const string Sapi = "sapi";
}

/// <summary>The voice engine settings that need the local engines warmed up.</summary>
public static class VoiceEngineMode
{
    public const string Kokoro = VoiceEngines.Kokoro;
    /// <summary>Pocket with Kokoro behind it.</summary>
    public const string Mixed = VoiceEngines.Pocket;
}

/// <summary>The engineer-lines setting under which the AI engineer writes the calls.</summary>
public static class EngineerLinesMode
{
    public const string Ai = VoiceKeys.LinesBalanced;
}
