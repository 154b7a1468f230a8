// Table of named settings values.
namespace Minotra.Desktop.Services;

/// <summary>The stored values and defaults of the voice and strategy settings.</summary>
public static class VoiceKeys
{
    public const string EngineSapi = "sapi";
    /// <summary>The local Pocket engine, which falls back to Kokoro.</summary>
    public const string EngineLocal = VoiceEngines.Pocket;
    public const string EngineKokoro = VoiceEngines.Kokoro;
    public const string DefaultKokoroVoice = "af_heart";
    public const string DefaultPocketVoice = "developer";
    /// <summary>The Pocket voice that was the default before the recorded voice.</summary>
    public const string LegacyPocketDefault = "alba";
    public const string LinesOff = "off";
    /// <summary>The engineer's general talk, written by the AI engineer.</summary>
    public const string LinesBalanced = "balanced";
    public const string LlmDeviceCpu = "cpu";
    public const string LlmDeviceGpu = "gpu";
    public const string DefaultDelivery = "calm";
    public const string DefaultMood = "Normal";
    public const string DefaultChattiness = "normal";
    /// <summary>A <c>BrainMode</c> name.</summary>
    public const string DefaultStrategyMode = "Balanced";
    /// <summary>The <c>ReplanPolicy</c> that asks the driver before a replan applies.</summary>
    public const string PolicyAsk = "Confirm";
    /// <summary>The default <c>CautionPolicy</c>.</summary>
    public const string CautionCaution = "Auto";
}
