using System.Speech.Synthesis;

namespace Minotra.Desktop.Services;

/// <summary>The Windows (SAPI) voices installed on this PC, for the voice picker and the status line.</summary>
public static class WindowsVoiceCatalog
{
    /// <summary>The enabled installed voices, by name, grouped under their language. Empty where Windows speech is missing.</summary>
    public static IReadOnlyList<VoiceOption> Installed()
    {
        try
        {
            using var synth = new SpeechSynthesizer();
            return synth.GetInstalledVoices()
                .Where(v => v.Enabled)
                .Select(v => new VoiceOption(v.VoiceInfo.Name, v.VoiceInfo.Name, v.VoiceInfo.Culture.DisplayName))
                .ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>The status line for the Windows voice engine.</summary>
    public static string Describe()
    {
        int count = Installed().Count;
        return count == 0
            ? "Windows voice: no Windows voices are installed"
            : $"Windows voice: {count} voice{(count == 1 ? "" : "s")} installed, ready";
    }
}
