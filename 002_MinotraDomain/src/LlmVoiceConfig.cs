namespace Minotra.Domain;

/// <summary>Defaults of the local language model that writes the engineer's lines.</summary>
public static class LlmVoiceConfig
{
    /// <summary>The device the model runs on unless another is chosen.</summary>
    public const string DefaultVendorKey = "cpu";

    /// <summary>The port of the local OpenAI-compatible server (Ollama's).</summary>
    public const int DefaultConsolePort = 11434;
}
