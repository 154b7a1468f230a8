/*
 * Lists the log files in the app's logs folder, newest first, and shows the last 300 lines of the
 * selected one. It also lets the user change the log level, open a file or its folder, and build a
 * diagnostics bundle. Refresh rebuilds the list and reselects a file. Selecting a file triggers
 * RefreshTail, which reads on a background thread and writes back through the dispatcher. A log
 * level change is applied to AppLog right away and saved to settings.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Telemetry.Core;

namespace Minotra.Desktop.ViewModels;

public sealed record LogFileInfo(string Path, string Name, long Size, DateTime Modified)
{
    /// <summary>
    /// Below 1 MiB the size is shown in whole KB with a floor of 1, so 300 bytes shows "1 KB" and
    /// 5000 shows "4 KB". Larger sizes are shown in MB with one decimal, so 3145728 shows "3.0 MB".
    /// </summary>
    public string SizeText => Size < 1024 * 1024 ? $"{Math.Max(1, Size / 1024)} KB" : $"{Size / 1048576.0:0.0} MB";
    public string ModifiedText => Modified.ToString("dd.MM HH:mm:ss");
}

public sealed class DiagnosticsViewModel : ObservableObject
{
    private const int TailLines = 300;
    private readonly ObservableCollection<LogFileInfo> logFiles = [];
    private readonly AppSettings settings;
    private readonly IReadOnlyList<string> logLevels = AppLog.Levels;
    private LogFileInfo? selectedLog;
    private string tail = "";
    private string systemSummary = "";
    private string selectedLogLevel;
    private string bundlePath = "";

    public DiagnosticsViewModel(AppSettings settings)
    {
        this.settings = settings;
        selectedLogLevel = settings.LogLevel;
        // A saved level that AppLog does not offer falls back to Information.
        if (!LogLevels.Contains(selectedLogLevel))
            selectedLogLevel = "Information";
        Refresh();
    }

    public ObservableCollection<LogFileInfo> LogFiles => logFiles;
    public IReadOnlyList<string> LogLevels => logLevels;
    public LogFileInfo? SelectedLog
    {
        get => selectedLog;
        // Set returns true only when the value changes, so choosing the same file again does not
        // read it again.
        set { if (Set(ref selectedLog, value)) RefreshTail(); }
    }
    public string Tail { get => tail; private set => Set(ref tail, value); }
    public string SystemSummary { get => systemSummary; private set => Set(ref systemSummary, value); }
    public string SelectedLogLevel
    {
        get => selectedLogLevel;
        set
        {
            // A null or unchanged value skips applying and saving the level.
            if (value is null || !Set(ref selectedLogLevel, value)) return;
            AppLog.ApplyLevel(value);
            settings.LogLevel = value;
            settings.Save();
        }
    }
    public string BundlePath { get => bundlePath; private set => Set(ref bundlePath, value); }

    public void Refresh()
    {
        SystemSummary = DiagnosticsService.BuildSummary();
        // The path is kept because the list is rebuilt from new records, so the old selection can
        // only be found again by path.
        var selectedPath = selectedLog?.Path;
        LogFiles.Clear();
        if (Directory.Exists(AppPaths.LogsDir))
            foreach (var file in Directory.GetFiles(AppPaths.LogsDir)
                .Where(f => Path.GetExtension(f) is ".jsonl" or ".log" or ".txt" or ".json")
                .OrderByDescending(File.GetLastWriteTime))
            {
                var info = new FileInfo(file);
                LogFiles.Add(new LogFileInfo(file, info.Name, info.Length, info.LastWriteTime));
            }
        // With no earlier selection, app.log is preferred, then the newest file. Otherwise the
        // same path is reselected, and the selection becomes null if that file is gone, which
        // clears the tail.
        SelectedLog = selectedPath is null ? LogFiles.FirstOrDefault(f => f.Name == "app.log") ?? LogFiles.FirstOrDefault()
            : LogFiles.FirstOrDefault(f => f.Path == selectedPath);
    }

    public void RefreshTail()
    {
        if (selectedLog is null) { Tail = ""; return; }
        // Path and name are copied so the background task does not depend on a selection that may
        // change while it runs.
        var path = selectedLog.Path;
        var name = selectedLog.Name;
        _ = Task.Run(() =>
        {
            try
            {
                // ReadLines streams the file, and TakeLast keeps only the final TailLines lines.
                var tail = string.Join(Environment.NewLine, File.ReadLines(path).TakeLast(TailLines));
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Results are dropped if the user picked another file during the read.
                    if (SelectedLog?.Path == path) Tail = tail;
                });
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (SelectedLog?.Path == path) Tail = $"Не удалось прочитать {name}: {ex.Message}";
                });
            }
        });
    }

    public void OpenSelected()
    {
        if (selectedLog is null) return;
        try { Process.Start(new ProcessStartInfo(selectedLog.Path) { UseShellExecute = true }); }
        catch (Exception ex) { Tail = $"Не удалось открыть {selectedLog.Name}: {ex.Message}"; }
    }

    public void OpenLogFolder()
    {
        try
        {
            var path = selectedLog?.Path ?? AppPaths.LogsDir;
            // The /select switch opens Explorer with the file highlighted. With nothing selected,
            // the logs folder path is passed instead.
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, Arguments = $"/select,\"{path}\"" });
        }
        catch (Exception ex) { Tail = "Не удалось открыть папку логов: " + ex.Message; }
    }

    /// <summary>
    /// The bundle is created synchronously, and the returned location is shown after a prefix.
    /// </summary>
    public void CreateBundle() => BundlePath = "Пакет создан: " + DiagnosticsService.CreateBundle();
}
