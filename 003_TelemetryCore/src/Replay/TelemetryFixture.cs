using System.Text.Json;

namespace Telemetry.Core.Replay;

/// <summary>What <see cref="TelemetryFixture.Read"/> found: the header, the frames and how many lines were skipped.</summary>
public sealed record FixtureContents(FixtureHeader? Header, IReadOnlyList<TelemetryFrameDump> Frames, int CorruptLines);

/// <summary>
/// Fixture files as NDJSON: the <see cref="FixtureHeader"/> on the first line, then one
/// <see cref="TelemetryFrameDump"/> per line.
/// </summary>
public static class TelemetryFixture
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Writes the header and frames to <paramref name="path"/>, creating its folder.</summary>
    public static void Write(string path, FixtureHeader header, IEnumerable<TelemetryFrameDump> frames)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var writer = new StreamWriter(path);
        writer.WriteLine(JsonSerializer.Serialize(header, Options));
        foreach (var frame in frames)
            writer.WriteLine(JsonSerializer.Serialize(frame, Options));
    }

    /// <summary>
    /// Reads a fixture. Lines that are not valid JSON of their kind are skipped and counted; blank
    /// lines are ignored. A missing file throws.
    /// </summary>
    public static FixtureContents Read(string path)
    {
        FixtureHeader? header = null;
        var frames = new List<TelemetryFrameDump>();
        int corrupt = 0;
        bool first = true;
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                if (first) header = JsonSerializer.Deserialize<FixtureHeader>(line, Options);
                else if (JsonSerializer.Deserialize<TelemetryFrameDump>(line, Options) is { } frame) frames.Add(frame);
                else corrupt++;
            }
            catch (JsonException) { corrupt++; }
            first = false;
        }
        return new FixtureContents(header, frames, corrupt);
    }
}
