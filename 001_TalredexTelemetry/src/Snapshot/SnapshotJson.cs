using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talredex.Telemetry.Snapshot;

/// <summary>
/// Static helper providing a JsonSerializerOptions that writes
/// NaN/Infinity as named literals, excludes null properties,
/// writes enums as strings, and uses camelCase naming.
/// </summary>
public static class SnapshotJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Serialize a snapshot using these shared options.
    /// </summary>
    public static string Serialize(TelemetrySnapshot snap) =>
        JsonSerializer.Serialize(snap, Options);

    /// <summary>
    /// Returns the shared cached instance. It becomes read-only after first use, so callers must
    /// not modify it.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions => Options;
}
