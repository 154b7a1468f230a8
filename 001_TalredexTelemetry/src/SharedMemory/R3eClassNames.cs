/*
 * Maps R3E numeric class and car model ids to display names read from the game's data JSON, which
 * it finds under a Steam library folder. Each lookup table is a lazily built dictionary filled on
 * first use by Load. Load gets the file path from FindDataFile, which tries each root that
 * SteamLibraries yields: the registry's SteamPath, then the default Program Files folder, each
 * followed by the libraries listed in its libraryfolders.vdf. When no file is found or parsing
 * fails, every positive id falls back to a generated label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>Car model / class display names from R3E's r3e-data.json, so multi-car
/// leaderboards can show names instead of numeric ids.</summary>
public static partial class R3eClassNames
{
    /// <summary>
    /// Built once, on the first read of Value. Lazy's default mode is thread-safe, so concurrent
    /// callers share one load. Each table parses the data file separately.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<int, string>> _names =
        new(() => Load("classes"));

    private static readonly Lazy<IReadOnlyDictionary<int, string>> _cars =
        new(() => Load("cars"));

    /// <summary>"" for 0 (unknown); "Car &lt;id&gt;" for ids missing from the data file.</summary>
    public static string GetCar(int modelId)
    {
        // Zero and negative ids give "". A positive id missing from the table, for example 7,
        // gives "Car 7".
        if (modelId <= 0) return "";
        return _cars.Value.TryGetValue(modelId, out var n) ? n : $"Car {modelId}";
    }

    public static string Get(int classId)
    {
        // Same contract as GetCar: 0 gives "", and an unknown id such as 42 gives "Class 42".
        if (classId <= 0) return "";
        return _names.Value.TryGetValue(classId, out var n) ? n : $"Class {classId}";
    }

    /// <summary>
    /// Entries added before an exception stay in the map, because the map is returned after the
    /// catch. So a bad entry, such as a Name that is not a string (GetString throws), cuts the
    /// table short instead of emptying it.
    /// </summary>
    private static IReadOnlyDictionary<int, string> Load(string table)
    {
        var map = new Dictionary<int, string>();
        try
        {
            var path = FindDataFile();
            if (path == null) return map;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty(table, out var list)) return map;
            // Property names under the table are ignored. Only each value's Id and Name are used,
            // and a later duplicate Id overwrites an earlier one.
            foreach (var c in list.EnumerateObject())
            {
                if (c.Value.TryGetProperty("Id", out var id)
                    && c.Value.TryGetProperty("Name", out var name)
                    && id.TryGetInt32(out var i)
                    && name.GetString() is { Length: > 0 } s)
                    map[i] = s;
            }
        }
        catch { /* missing file or parse error → "{prefix} <id>" fallbacks */ }
        return map;
    }

    private static string? FindDataFile()
    {
        // Appended to each library root. The first file that exists wins, so the yield order of
        // SteamLibraries sets the priority.
        const string rel = @"steamapps\common\raceroom racing experience\Game\GameData\General\r3e-data.json";
        foreach (var lib in SteamLibraries())
        {
            var p = Path.Combine(lib, rel);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>Steam install root plus any extra libraries it lists in
    /// libraryfolders.vdf.</summary>
    private static IEnumerable<string> SteamLibraries()
    {
        var candidates = new List<string>();
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamPath") is string p && p.Length > 0)
                candidates.Add(p.Replace('/', '\\'));
        }
        catch { }
        // Always added as a fallback. The case-insensitive seen set drops it if the registry
        // already gave the same folder.
        candidates.Add(@"C:\Program Files (x86)\Steam");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in candidates)
        {
            // Roots and libraries are yielded lazily, so once FindDataFile finds a file, the
            // remaining vdf files are never read.
            if (seen.Add(root)) yield return root;
            var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            string text;
            try { if (!File.Exists(vdf)) continue; text = File.ReadAllText(vdf); }
            catch { continue; }
            foreach (Match m in VdfPath().Matches(text))
            {
                // The vdf file writes backslashes doubled, so they are collapsed back to single
                // ones.
                var lib = m.Groups[1].Value.Replace(@"\\", @"\");
                if (seen.Add(lib)) yield return lib;
            }
        }
    }

    /// <summary>
    /// Captures the quoted value that follows each "path" key in libraryfolders.vdf.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
    private static partial Regex VdfPath();
}
