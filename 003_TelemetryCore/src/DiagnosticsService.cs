using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Telemetry.Core;

/// <summary>What the diagnostics window shows and the support bundle it packs.</summary>
public static class DiagnosticsService
{
    /// <summary>Version, system and the data folders, one per line.</summary>
    public static string BuildSummary()
    {
        var log = new FileInfo(AppLog.FilePath);
        return string.Join(Environment.NewLine,
            $"Version: {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version}",
            $"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})",
            $".NET: {RuntimeInformation.FrameworkDescription}",
            $"Data: {AppPaths.Root}",
            $"Logs: {AppPaths.LogsDir}",
            $"Log size: {(log.Exists ? log.Length : 0)} bytes");
    }

    /// <summary>
    /// Zips the summary and every file of the logs folder into
    /// <c>minotra-diagnostics-{stamp}.zip</c> under <paramref name="outputDir"/> (default: the data
    /// root) and returns its path.
    /// </summary>
    public static string CreateBundle(string? outputDir = null)
    {
        string dir = outputDir ?? AppPaths.Root;
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, $"minotra-diagnostics-{DateTime.Now:yyyyMMdd_HHmmss}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("summary.txt").Open()))
            w.Write(BuildSummary());
        if (Directory.Exists(AppPaths.LogsDir))
            foreach (var file in Directory.GetFiles(AppPaths.LogsDir))
            {
                // A file held open by a writer is skipped rather than failing the bundle.
                try { zip.CreateEntryFromFile(file, "logs/" + Path.GetFileName(file)); }
                catch (IOException) { }
            }
        return path;
    }
}
