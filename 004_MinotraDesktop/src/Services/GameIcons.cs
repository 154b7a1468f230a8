using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Minotra.Desktop.Services;

/// <summary>Per-game logo artwork loaded from the backend. Cached per-process
/// (failures included) and frozen when already decoded so XAML bindings don't recreate the decode on
/// every row virtualisation. Returns null when the image can't be created.</summary>
public static class GameIcons
{
    private static readonly object _lock = new();
    private static readonly Dictionary<string, ImageSource?> _cache = new();

    public static ImageSource? Get(string gameId)
    {
        lock (_lock)
        {
            if (_cache.TryGetValue(gameId, out var cached)) return cached;
        }

        ImageSource? img = null;
        try
        {
            var bi = new BitmapImage(new Uri($"{Backend.BaseUrl}/api/images/game-icons/{gameId}.png"));
            // Frozen images can be shared across threads. A remote image still downloading can't be frozen,
            // so only the UI thread that draws it keeps it; another thread gets null and caches nothing.
            if (!bi.IsDownloading) bi.Freeze();
            else if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == false) return null;
            img = bi;
        }
        catch { img = null; }

        // Null is cached too, so an id that failed once is never retried for the life of the
        // process.
        lock (_lock) _cache[gameId] = img;
        return img;
    }
}
