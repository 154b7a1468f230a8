using System.Diagnostics.CodeAnalysis;
using Talredex.Telemetry;
using Talredex.Telemetry.Acc;
using Talredex.Telemetry.RFactor2;
using Talredex.Telemetry.SharedMemory;

namespace Talredex.Telemetry.Hub;

/// <summary>
/// The set of games TelemetryHub knows how to read. Adding a title is one
/// <see cref="Games"/> entry (plus its line in the CLI's --game help text).
/// </summary>
[SuppressMessage("Code", "DESIGN_A022:IDE.AssertClassLength", Justification="Static data registry — every game's definition in one place by intent")]
public static class GameCatalog
{
    /// <summary>The replay pseudo-source: reads a recorded TelemetryCapture file.</summary>
    public const string ReplayId = "replay";

    /// <summary>Game ids that callers compare snapshots with.</summary>
    public static class Ids
    {
        /// <summary>rFactor 2, as in <see cref="Games"/>.</summary>
        public const string RF2 = "rfactor2";
        /// <summary>Project CARS 2, which has no catalogued reader.</summary>
        public const string PCARS2 = "pcars2";
    }

    /// <summary>The games this build can capture.</summary>
    public static readonly GameInfo[] Games =
    [
        new("acc", "Assetto Corsa Competizione", "Local\\acpmf_physics", true,
            OpponentSourceKind.Broadcast, (o) => new AccSharedMemoryReader(o))
        {
            // Canonicalize searches only Games for this alias, and the first match wins, so two
            // entries must never share a LegacyId. Find knows only canonical ids, so a
            // user-supplied alias must be canonicalized before lookup.
            LegacyId = "assettocorsac", // the pre-v2 "assettocorsac" alias
        },
        new("ac1", "Assetto Corsa (AC1)", "Local\\acpmf_physics", false,
            OpponentSourceKind.None, (o) =>  new AssettoCorsaSharedMemoryReader(o))
        {
            LegacyId = "assettocorsa", //the pre-v2 "assettocorsa"  alias
        },
        new("acevo", "Assetto Corsa EVO", "Local\\acevo_pmf_physics", true,
            OpponentSourceKind.CoordsOnly, (o) => new SharedMemoryReader(o)),
        new("raccoroom", "RaceRoom Racing Experience", "$R3E", true,
            OpponentSourceKind.SharedMemory, (o) => new RaceroomSharedMemoryReader(o)),
        new("lemansultimate", "Le Mans Ultimate", "LMU_Data", true,
            OpponentSourceKind.SharedMemory, (o) => new LmuSharedMemoryReader(o)),
        new("rfactor2", "rFactor 2 (experimental)" ,"$rFactor2Telemetry$", true,
            OpponentSourceKind.SharedMemory, (_) => new RFactor2SharedMemoryReader()) { IsExperimental = true },
    ];

    /// <summary>The replay pseudo-descriptor (not in <see cref="Games"/> — it has no
    /// shared memory).</summary>
    public static readonly GameInfo Replay = new(ReplayId, "Replay (recorded fixtures)", "", true,
        OpponentSourceKind.Broadcast,
        (_) => throw new NotSupportedException("Replay has no shared-memory reader"))
    {
        LegacyId = ReplayId,
    };

    /// <summary>The game with this canonical id, replay included; null if unknown.</summary>
    public static GameInfo? Find(string id) =>
        Games.FirstOrDefault(g => g.Id == id) ?? (id == ReplayId ? Replay : null);

    /// <summary>
    /// The canonical id for a user-supplied <c>--game</c> value — resolves the pre-v2
    /// legacy aliases (e.g. "assettocorsac" → "acc"); an id that
    /// resolves to nothing passes through unchanged (the CLI rejects it).
    /// </summary>
    public static string Canonicalize(string idOrLegacy) =>
        Games.FirstOrDefault(g => g.LegacyId == idOrLegacy)?.Id ?? idOrLegacy;

    /// <summary>
    /// Maps a running process basename to its game; null if the process is not
    /// a known game.
    /// </summary>
    public static GameInfo? FindByProcessName(string processName)
    {
        // Expects the bare basename, without an extension such as .exe, and matches
        // case-insensitively. Each branch goes through Find, so its id must equal a Games Id
        // exactly, or the process maps to null instead of failing. ACC and AC1 share the mapping
        // name Local\acpmf_physics, so only the process name or MapSizeMatches can tell them
        // apart. A 1000-byte mapping passes only for acc, and a 500-byte one only for ac1.
        return processName.ToLowerInvariant() switch
        {
            "acc" => Find("acc"),
            "acs" or "assettocorsa" => Find("ac1"),
            "acevo" or "assettocorsaevo" => Find("acevo"),
            "raceroom" or "rrre" or "rrre64" => Find("raccoroom"),
            "lmu" or "lemansultimate" => Find("lemansultimate"),
            "rfactor2" => Find("rfactor2"),
            _ => null
        };
    }

    /// <summary>Display name for a catalogued id; falls back to the id.</summary>
    public static string DisplayName(string id) => Find(id)?.DisplayName ?? id;

    /// <summary>
    /// Map size plausibility per game: ACC's physics mapping is at least 800 bytes;
    /// AC1 shares the mapping name, so only a mapping of 200 up to 800 bytes counts
    /// as AC1's; other games accept any non-empty mapping.
    /// </summary>
    public static bool MapSizeMatches(string gameId, long capacity) => gameId switch
    {
        "acc" => capacity >= 800,
        "ac1" => capacity >= 200 && capacity < 800,
        _ => capacity > 0,
    };
}
