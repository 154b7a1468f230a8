/*
 * Loads one game's cars, tracks and conditions from a JSON file embedded in this assembly and
 * caches the parsed result per game id. Get holds one lock around both the cache check and the
 * parse, so concurrent first calls for a game parse the file only once. FindCar and FindTrack both
 * go through Get and then search its lists in order. A cached GameData is returned as the same
 * object to every later caller.
 */
using System.Reflection;
using System.Text.Json;

namespace Minotra.Domain.Data;

public static class GameDataCatalog
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparison, so "ABC" and "abc" are separate
    /// entries that name separate resources.
    /// </summary>
    private static readonly Dictionary<string, GameData> Cache = new();
    private static readonly object Gate = new();

    public static GameData Get(string gameId)
    {
        // The lock also covers the JSON parse, so while one game loads, callers asking for any
        // other game wait.
        lock (Gate)
        {
            if (Cache.TryGetValue(gameId, out var cached))
            {
                return cached;
            }

            var assembly = typeof(GameDataCatalog).Assembly;
            // The gameId keys both the cache and the resource name, e.g. "abc" reads
            // Minotra.Domain.Resources.GameData.abc.json.
            var resourceName = $"Minotra.Domain.Resources.GameData.{gameId}.json";
            // A game without data gets an empty catalogue and caches nothing, so each later call
            // retries the lookup.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
                return new GameData(gameId, [], [], []);
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            // A parse error or a missing property throws here or in the GetProperty calls below.
            // The exception leaves the method before Cache is written, so a malformed file fails
            // on every call.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var cars = new List<CarModelInfo>();
            foreach (var item in root.GetProperty("cars").EnumerateArray())
            {
                cars.Add(new CarModelInfo(
                    item.GetProperty("key").GetString() ?? string.Empty,
                    item.GetProperty("label").GetString() ?? string.Empty,
                    item.GetProperty("carId").GetString() ?? string.Empty,
                    item.GetProperty("averageDryQualifyingLapSpeedKph").GetSingle(),
                    item.GetProperty("averageDryRaceSpeedKph").GetSingle()));
            }

            var tracks = new List<TrackInfo>();
            foreach (var item in root.GetProperty("tracks").EnumerateArray())
            {
                tracks.Add(new TrackInfo(
                    item.GetProperty("name").GetString() ?? string.Empty,
                    item.GetProperty("trackLength").GetSingle(),
                    item.GetProperty("averageSpeed").GetSingle(),
                    item.GetProperty("averageQualiLap").GetInt32(),
                    item.GetProperty("pitLaneLoss").GetSingle(),
                    item.GetProperty("raceFuelMultiiplier").GetSingle(),
                    item.GetProperty("climate").GetString() ?? string.Empty));
            }

            var conditions = new List<TrackCondition>();
            foreach (var item in root.GetProperty("conditions").EnumerateArray())
            {
                conditions.Add(new TrackCondition(
                    item.GetProperty("name").GetString() ?? string.Empty,
                    item.GetProperty("trackLength").GetSingle()));
            }

            var gameData = new GameData(
                root.GetProperty("game").GetString() ?? gameId,
                cars,
                tracks,
                conditions);
            Cache[gameId] = gameData;
            return gameData;
        }
    }

    public static CarModelInfo? FindCar(string gameId, string keyOrCarIdOrLabel)
    {
        if (string.IsNullOrWhiteSpace(keyOrCarIdOrLabel))
        {
            return null;
        }
        var data = Get(gameId);
        // Only the query is trimmed, and stored values must match it exactly and case-sensitively.
        // The order is Key, then CarId, then Label: if one car's Label equals another car's Key,
        // the Key match wins.
        var trimmed = keyOrCarIdOrLabel.Trim();
        return data.Cars.FirstOrDefault(c => c.Key == trimmed)
            ?? data.Cars.FirstOrDefault(c => c.CarId == trimmed)
            ?? data.Cars.FirstOrDefault(c => c.Label == trimmed);
    }

    public static TrackInfo? FindTrack(string gameId, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var data = Get(gameId);
        // An exact name match wins first. Otherwise the first track in file order whose name
        // contains the query in any case is returned, e.g. "spa" can match "Spa-Francorchamps".
        // Unlike FindCar, the query is not trimmed here.
        return data.Tracks.FirstOrDefault(t => t.Name == name)
            ?? data.Tracks.FirstOrDefault(t => t.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
    }
}
