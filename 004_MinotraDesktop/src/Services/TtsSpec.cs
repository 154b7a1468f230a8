/*
 * Immutable records that describe a text-to-speech engine setup, including its downloads, pip
 * packages, selectable voices and default voice.
 */
namespace Minotra.Desktop.Services;

public sealed record VoiceOption(string Id, string DisplayName, string Country)
{
    /// <summary>
    /// List controls that call ToString show only the display name, not the record's generated text
    /// of every member.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed record TtsSpec(
    string Name, string Folder, string ServerScript,
    (string Url, string Sha256, long Size)[] Downloads,
    string[] PipInstalls,
    IReadOnlyList<VoiceOption> Voices,
    string? DefaultVoice,
    string SetupNote);
