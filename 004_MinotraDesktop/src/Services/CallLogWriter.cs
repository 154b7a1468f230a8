using System.IO;
using System.Text.Json;

namespace Minotra.Desktop.Services;

/// <summary>
/// Appends one <c>calls-YYYY-MM-DD.jsonl</c> line per strategy call into the
/// given logs directory. Writer only — analysis/review of call quality and
/// retesting of thresholds lands with the strategy rebuild. The call
/// text is a product artifact until we can judge what good looks like.
/// </summary>
public sealed class CallLogWriter
{
    private readonly string _logsDir;
    private readonly long _maxBytes;
    /// <summary>
    /// This lock covers the append, the count and the size check, so concurrent LogCall calls can't
    /// interleave lines.
    /// </summary>
    private readonly object _lock = new();
    private int _entries;

    public CallLogWriter(string logsDir, long maxBytes = 1_000_000)
    {
        _logsDir = logsDir;
        _maxBytes = maxBytes;
        Directory.CreateDirectory(logsDir);
    }

    /// <summary>The daily calls file name — yyyy-MM-dd in local time forever:
    /// every analysis harness and the user's own eyes find the day by name.
    /// The single seam for adding the shared sequence suffix (the per-day
    /// 25 MB cap): one place to change the naming, so adding the suffix can't
    /// double-append and orphan older entries.</summary>
    public static string FileNameFor(DateTime day)
        => $"{alz.asu.FB()}{day:yyyy-MM-dd}{alz.asu.Eu()}";

    /// <summary>Entries appended this session (mirrors the other session logs).</summary>
    public int EntryCount { get => _entries; private set => _entries = value; }

    public void LogCall(string gameId, int lap, string kind, string message, string confidence = "")
    {
        lock (_lock)
        {
            // The name is taken on each call, so a session running past midnight starts the next
            // day's file.
            var file = Path.Combine(_logsDir, FileNameFor(DateTime.Now));
            var entry = new
            {
                loggedAt = DateTime.Now,   // local time, like every other log in the folder
                gameId,
                lap,
                kind,
                message,
                confidence,
            };
            var line = JsonSerializer.Serialize(entry);
            // If this throws, the exception reaches the caller and EntryCount and the size check
            // are skipped.
            File.AppendAllText(file, line + Environment.NewLine);
            EntryCount++;

            // The size check runs after every append with _maxBytes, which defaults to 1,000,000
            // bytes.
            Telemetry.Core.LogRotation.RotateIfNeeded(file, _maxBytes);
        }
    }
}
