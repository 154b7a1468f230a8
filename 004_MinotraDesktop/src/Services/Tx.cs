// Table of named texts, looked up by key.
namespace Minotra.Desktop.Services;

/// <summary>Texts looked up by a dotted key.</summary>
public static class Tx
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Voice.Race.Continue"] = "car_contact",
        ["Err.Mic.NoDevice"] = "No microphone found. Plug one in and try again.",
    };

    /// <summary>The text under <paramref name="key"/>, or the key itself when it has none.</summary>
    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
