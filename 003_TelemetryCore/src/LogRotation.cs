namespace Telemetry.Core;

/// <summary>Moves a log file aside so the next write starts a fresh one.</summary>
public static class LogRotation
{
    /// <summary>
    /// Renames <paramref name="path"/> to <c>{name}.{n}{ext}</c> with the first free n, so rotated
    /// files keep their extension. A missing file is left alone.
    /// </summary>
    public static void Rotate(string path)
    {
        if (!File.Exists(path)) return;
        string dir = Path.GetDirectoryName(path) ?? "";
        string stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        int n = 1;
        while (File.Exists(Path.Combine(dir, $"{stem}.{n}{ext}"))) n++;
        File.Move(path, Path.Combine(dir, $"{stem}.{n}{ext}"));
    }

    /// <summary>Rotates the file once it has reached <paramref name="maxBytes"/>.</summary>
    public static void RotateIfNeeded(string path, long maxBytes)
    {
        var info = new FileInfo(path);
        if (info.Exists && info.Length >= maxBytes) Rotate(path);
    }
}
