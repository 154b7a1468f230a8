/*
 * Each public method wraps its payload in an anonymous object holding the display name and key,
 * then passes it to the one private writer. That writer creates the logs folder, stamps the file
 * name and writes the object as indented JSON. Nothing is cached between calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Talredex.Telemetry.Snapshot;

namespace Telemetry.Core.Services;

/// <summary>
/// The hub's diagnostic dumps: coverage, raw, mapped and reference logs written as
/// <c>telemetry-{kind}-{game}-{stamp}.json</c> under <see cref="AppPaths.LogsDir"/>. Each call
/// returns the path written.
/// </summary>
public sealed class TelemetryLogService
{
    /// <summary>
    /// Named floating-point literals let NaN or Infinity readings serialize as strings instead of
    /// making the serializer throw.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public string LogCoverage(string key, string name, Dictionary<string, object> report) =>
        Write("coverage", key, new { game = name, key, report });

    public string LogRawData(string key, string name, Dictionary<string, object> values) =>
        Write("raw", key, new { game = name, key, values });

    public string LogMappedData(string key, string name, FlatTelemetrySnapshot flat) =>
        Write("mapped", key, new { game = name, key, values = flat.ToDict() });

    /// <summary>
    /// When mapped is null, the "mapped" property is still written, as JSON null.
    /// </summary>
    public string LogReference(string key, string name, List<RawField> fields, Dictionary<string, object> rawValues,
        FlatTelemetrySnapshot? mapped, Dictionary<string, object> coverage) =>
        Write("reference", key, new
        {
            game = name,
            key,
            fields = fields.Select(f => new { f.Name, type = f.Type.Name, f.Unit, f.Offset }),
            rawValues,
            mapped = mapped?.ToDict(),
            coverage,
        });

    /// <summary>The files this service has written, newest first.</summary>
    public IEnumerable<string> GetLogFiles() =>
        Directory.Exists(AppPaths.LogsDir)
            ? Directory.GetFiles(AppPaths.LogsDir, "telemetry-*.json").OrderByDescending(File.GetLastWriteTimeUtc)
            : [];

    /// <summary>
    /// Unlike AppLog, an I/O failure here is not caught and reaches the caller.
    /// </summary>
    private static string Write(string kind, string key, object content)
    {
        Directory.CreateDirectory(AppPaths.LogsDir);
        // The millisecond stamp gives two dumps of one kind and key within the same second
        // distinct names, e.g. _143005_120 and _143005_870.
        var path = Path.Combine(AppPaths.LogsDir, $"telemetry-{kind}-{key}-{DateTime.Now:yyyyMMdd_HHmmss_fff}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(content, Options));
        return path;
    }
}
