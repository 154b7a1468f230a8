using System.Collections.Generic;
using System.IO;

namespace Talredex.Telemetry.Snapshot;

/// <summary>
/// Holds a flat table of (column → value) produced by a per-namespace builder once per tick.
///
/// Column naming:
/// - Fixed namespaces: "{NS}_{Field}"       e.g. "S_SessionType"
/// - Indexed namespaces: "{NS}{N}_{Field}"  e.g. "C0_Pos", "C41_Lap", "D17_TyreTempInner_1"
///
/// The flat table is then converted to a typed FrozenTelemetrySnapshot per subscription.
/// </summary>
public sealed class FlatTelemetrySnapshot
{
    /// <summary>
    /// Keys compare ordinally and case-sensitively, so "S_Track" and "s_track" are separate
    /// columns.
    /// </summary>
    private readonly Dictionary<string, object?> _values = new();
    private readonly object _lock = new();

    // -------------------------------------------------------------------------
    // Write API (called by builders)
    // -------------------------------------------------------------------------

    public void Set(string field, object? value)
    {
        lock (_lock) _values[field] = value;
    }

    public object? this[string field]
    {
        // A column holding null and a column never set both read as null.
        get { lock (_lock) return _values.TryGetValue(field, out var v) ? v : null; }
        set { lock (_lock) _values[field] = value; }
    }

    // -------------------------------------------------------------------------
    // Snapshot lifecycle
    // -------------------------------------------------------------------------

    /// <summary>A new snapshot holding the metadata columns _game, _ts and _frame.</summary>
    public static FlatTelemetrySnapshot Create(string gameId, DateTime ts, long frame)
    {
        var s = new FlatTelemetrySnapshot();
        s._values["_game"] = gameId;
        s._values["_ts"] = ts;
        s._values["_frame"] = frame;
        return s;
    }

    /// <summary>Number of columns written so far.</summary>
    public int Count { get { lock (_lock) return _values.Count; } }

    /// <summary>Returns an independent copy of the current flat snapshot.</summary>
    public FlatTelemetrySnapshot Clone()
    {
        var clone = new FlatTelemetrySnapshot();
        // Values are assigned, not copied, so a clone shares any reference-type value, such as an
        // array.
        lock (_lock)
            foreach (var (k, v) in _values)
                clone._values[k] = v;
        return clone;
    }

    /// <summary>Returns an immutable key→value dictionary for downstream consumers (e.g. shared memory).</summary>
    public IReadOnlyDictionary<string, object?> ToDict()
    {
        // The result is a copy; later Set or Reset calls leave it unchanged.
        lock (_lock) return new Dictionary<string, object?>(_values);
    }

    /// <summary>Clears all columns so the next snapshot starts empty.</summary>
    public void Reset()
    {
        lock (_lock) _values.Clear();
    }

    // -------------------------------------------------------------------------
    // Diagnostics
    // -------------------------------------------------------------------------

    public void WriteToTextWriter(TextWriter writer)
    {
        // The lock is held for the whole dump, so any Set waits until it finishes.
        lock (_lock)
            foreach (var (key, value) in _values)
                writer.WriteLine($"{key}={value}");
    }
}
