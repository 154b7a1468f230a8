using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Talredex.Telemetry.Hub;
using Talredex.Telemetry.SharedMemory;
using Talredex.Telemetry.SharedMemory.Structs;

namespace Telemetry.Core.Services;

/// <summary>
/// A game's raw data blocks, section by section (physics, graphics, static; LMU: header, scoring,
/// physics): the fields of their layouts and their values read from the game's shared memory.
/// Keys are catalogue ids or their legacy aliases.
/// </summary>
public sealed class RawDataService
{
    /// <summary>The fields of one section's layout; empty for a section the game does not have.</summary>
    public List<RawField> GetRawFields(string gameKey, string section)
    {
        var type = LayoutOf(GameCatalog.Canonicalize(gameKey), section);
        if (type is null) return [];
        // Offsets exist only for the marshalled page structs, not for parsed records.
        bool paged = type.IsValueType;
        return type.GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Select(f => new RawField(f.Name, f.FieldType, UnitOf(f.Name), paged ? (int)Marshal.OffsetOf(type, f.Name) : -1))
            .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new RawField(p.Name, p.PropertyType, UnitOf(p.Name), -1)))
            .ToList();
    }

    /// <summary>
    /// One live read of a section: each field with its value (byte strings decoded). Empty when the
    /// game is not running or the section is unknown.
    /// </summary>
    public IEnumerable<(string Name, object Value)> ReadRawValues(string gameKey, string section)
    {
        var game = GameCatalog.Find(GameCatalog.Canonicalize(gameKey));
        if (game is null || game == GameCatalog.Replay) return [];
        using var reader = game.CreateReader();
        if (!reader.TryConnect()) return [];
        object? block = section switch
        {
            "physics" => reader.TryReadPhysics(out var p) ? p : null,
            "graphics" when reader is AccSharedMemoryReader acc => acc.TryReadGraphicsBoth(out _, out var a) ? a : null,
            "graphics" => reader.TryReadGraphics(out var g) ? g : null,
            "static" => reader.TryReadStatic(out var s) ? s : null,
            "scoring" when reader is LmuSharedMemoryReader lmu => lmu.ReadScoring()?.Info,
            _ => null,
        };
        if (block is null) return [];
        var t = block.GetType();
        return t.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => (f.Name, Plain(f.GetValue(block))))
            .Concat(t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => (p.Name, Plain(p.GetValue(block)))))
            .ToList();
    }

    private static Type? LayoutOf(string gameId, string section) => section switch
    {
        "physics" => typeof(SPageFilePhysicsEvo),
        "graphics" when gameId == "acc" => typeof(AccGraphics),
        "graphics" when gameId != "lemansultimate" => typeof(SPageFileGraphicEvo),
        "static" when gameId != "lemansultimate" => typeof(SPageFileStaticEvo),
        "scoring" when gameId == "lemansultimate" => typeof(LmuScoringInfo),
        _ => null,
    };

    private static string UnitOf(string name) =>
        name.EndsWith("Kmh") ? "km/h"
        : name.EndsWith("Ms") ? "ms"
        : name.EndsWith("TemperatureC") || name.EndsWith("TempC") ? "°C"
        : "";

    // Byte strings are NUL-terminated UTF-8; everything else goes out as read.
    private static object Plain(object? value) => value switch
    {
        null => "",
        byte[] b => Encoding.UTF8.GetString(b, 0, Array.IndexOf(b, (byte)0) is var n and >= 0 ? n : b.Length),
        _ => value,
    };
}
