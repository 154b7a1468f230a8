/*
 * Keeps calibration entries in memory, loaded once from calibration.json in the given directory,
 * and rewrites the whole file after every change. Record folds per-lap fuel and wear into running
 * means, while RecordSession folds in lap time, best lap and pit loss. Get rebuilds a
 * CalibrationProfile from an entry, and Blend chooses between a live figure and that profile.
 */
using System.Text.Json;

namespace Minotra.Domain.Strategy;

// The per-car/track feedback loop: observed fuel burn and tyre wear are averaged per
// (game, car, track, condition) and offered back into the next plan, so the numbers
// sharpen race over race on that car.
public sealed class CalibrationStore
{
    private readonly string _path;

    /// <summary>
    /// Record, RecordSession and Get hold this lock, so each Save also runs inside it and the file
    /// keeps pace with the dictionary.
    /// </summary>
    private readonly object _gate = new();

    private readonly Dictionary<string, Entry> _entries = new();

    public CalibrationStore(string directory)
    {
        _path = Path.Combine(directory, "calibration.json");
        // A missing file, unreadable file or invalid JSON leaves the store empty, because the
        // exception is swallowed.
        try
        {
            if (File.Exists(_path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path));
                if (loaded is not null)
                {
                    foreach (var (key, entry) in loaded)
                    {
                        _entries[key] = entry;
                    }
                }
            }
        } catch
        {
        }
    }

    public static string Key(string game, string car, string track, string condition, string temperatureBand = "")
    {
        // With no band the key has four parts, so "g|c|t|dry" and "g|c|t|dry|hot" are separate
        // entries that never merge.
        if (temperatureBand.Length <= 0)
        {
            return $"{game}|{car}|{track}|{condition}";
        }
        return $"{game}|{car}|{track}|{condition}|{temperatureBand}";
    }

    public CalibrationProfile? Get(string game, string car, string track, string condition, string temperatureBand = "")
    {
        lock (_gate)
        {
            // An absent key gives null. The identity fields of the result come from the arguments,
            // and null strings read from JSON become empty.
            if (!_entries.TryGetValue(Key(game, car, track, condition, temperatureBand), out var entry))
            {
                return null;
            }
            return new CalibrationProfile(game, car, track, condition, entry.FuelPerLap, entry.DegPer10Laps, entry.Samples, entry.LapSeconds, entry.BestLapSeconds, entry.PitLossSeconds, entry.Sessions, entry.LastSession ?? "", entry.UpdatedUtc ?? "");
        }
    }

    public void Record(string game, string car, string track, string condition, float fuelPerLap, float degPer10Laps, string temperatureBand = "")
    {
        // Returns without storing when both values are zero or negative; one positive value is
        // enough to add a sample.
        if (!(fuelPerLap <= 0.0f) || !(degPer10Laps <= 0.0f))
        {
            lock (_gate)
            {
                string key = Key(game, car, track, condition, temperatureBand);
                _entries.TryGetValue(key, out Entry? current);
                if (current is null)
                {
                    current = new Entry { Samples = 0 };
                }
                // A missing value enters as the stored mean, which leaves that mean unchanged. On
                // a new key that mean is 0, and the first real value then replaces it.
                float fuel = ((!(fuelPerLap > 0.0f)) ? current.FuelPerLap : fuelPerLap);
                float wear = ((!(degPer10Laps > 0.0f)) ? current.DegPer10Laps : degPer10Laps);
                // Samples rises even when one value was missing, since that value re-enters as the
                // mean. Session fields are copied unchanged.
                current = new Entry
                {
                    FuelPerLap = Average(current.FuelPerLap, current.Samples, fuel),
                    DegPer10Laps = Average(current.DegPer10Laps, current.Samples, wear),
                    Samples = current.Samples + 1,
                    LapSeconds = current.LapSeconds,
                    BestLapSeconds = current.BestLapSeconds,
                    PitLossSeconds = current.PitLossSeconds,
                    Sessions = current.Sessions,
                    LastSession = current.LastSession,
                    UpdatedUtc = DateTime.UtcNow.ToString("O")
                };
                _entries[key] = current;
                Save();
            }
        }
    }

    public void RecordSession(string game, string car, string track, string condition, string temperatureBand, string sessionType, float fuelPerLap, float degPer10Laps, float lapSeconds, float bestLapSeconds, float pitLossSeconds)
    {
        // Nothing is stored unless at least one figure is positive.
        if (!(fuelPerLap > 0.0f || degPer10Laps > 0.0f || lapSeconds > 0.0f || bestLapSeconds > 0.0f || pitLossSeconds > 0.0f))
        {
            return;
        }
        lock (_gate)
        {
            string key = Key(game, car, track, condition, temperatureBand);
            _entries.TryGetValue(key, out Entry? current);
            if (current is null)
            {
                current = new Entry();
            }
            // Sessions counts RecordSession calls; Math.Max turns a negative count read from the
            // file into 0.
            int observations = Math.Max(0, current.Sessions);
            // Fuel and wear take the session figure only while Samples is 0, so per-lap Record
            // data is never overwritten once present. Until then each session replaces these
            // values rather than averaging them. Best lap keeps the lowest positive value.
            current = new Entry
            {
                FuelPerLap = ((!(fuelPerLap > 0.0f) || current.Samples != 0) ? current.FuelPerLap : fuelPerLap),
                DegPer10Laps = ((!(degPer10Laps > 0.0f) || current.Samples != 0) ? current.DegPer10Laps : degPer10Laps),
                Samples = current.Samples,
                LapSeconds = Average(current.LapSeconds, observations, lapSeconds),
                BestLapSeconds = ((bestLapSeconds > 0.0f && (current.BestLapSeconds <= 0.0f || bestLapSeconds < current.BestLapSeconds)) ? bestLapSeconds : current.BestLapSeconds),
                PitLossSeconds = Average(current.PitLossSeconds, observations, pitLossSeconds),
                Sessions = observations + 1,
                LastSession = sessionType,
                UpdatedUtc = DateTime.UtcNow.ToString("O")
            };
            _entries[key] = current;
            Save();
        }
    }

    /// <summary>
    /// Ignores a non-positive incoming value, and lets the first positive value replace an unset
    /// mean or a zero count. Example: current 90, count 3, incoming 86 gives (270 + 86) / 4 = 89.
    /// </summary>
    private static float Average(float current, int count, float incoming)
    {
        if (!(incoming <= 0.0f))
        {
            if (!(current <= 0.0f) && count > 0)
            {
                return (current * count + incoming) / (count + 1);
            }
            return incoming;
        }
        return current;
    }

    /// <summary>
    /// Uses a positive live value if there is one, then the profile's FuelPerLap if the profile has
    /// Samples and a positive figure, and otherwise defaultValue. A profile with Sessions only
    /// falls through to defaultValue.
    /// </summary>
    public static float Blend(float live, CalibrationProfile? profile, float defaultValue)
    {
        if (!(live > 0.0f))
        {
            if (profile == null || profile.Samples <= 0 || !(profile.FuelPerLap > 0.0f))
            {
                return defaultValue;
            }
            return profile.FuelPerLap;
        }
        return live;
    }

    private void Save()
    {
        // Write failures are swallowed, so the in-memory entries stay updated even when the file
        // is not.
        try
        {
            string? directory = Path.GetDirectoryName(_path);
            if (directory != null)
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        } catch
        {
        }
    }

    /// <summary>
    /// Mutable JSON shape of one stored key; System.Text.Json uses these property names as the
    /// file's field names.
    /// </summary>
    private sealed class Entry
    {
        public float FuelPerLap { get; set; }

        public float DegPer10Laps { get; set; }

        public int Samples { get; set; }

        public float LapSeconds { get; set; }

        public float BestLapSeconds { get; set; }

        public float PitLossSeconds { get; set; }

        public int Sessions { get; set; }

        public string? LastSession { get; set; }

        public string? UpdatedUtc { get; set; }
    }
}
