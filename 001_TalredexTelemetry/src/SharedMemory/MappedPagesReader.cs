using System.IO.MemoryMappedFiles;
using Talredex.Telemetry.SharedMemory.Structs;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// Base of the game readers: opens the game's named mappings read-only, as Windows does, and copies
/// pages out of them. Turning the copied bytes into the Evo shapes is the derived reader's job and
/// works on plain byte arrays, so it runs without the game.
/// </summary>
public abstract class MappedPagesReader : ISharedMemoryReader
{
    readonly string[] _names;
    (MemoryMappedFile File, MemoryMappedViewAccessor View)[]? _maps;

    /// <summary>A reader of the named mappings, in the order <see cref="ReadPage(int, byte[])"/> indexes them.</summary>
    protected MappedPagesReader(params string[] names) => _names = names;

    /// <summary>True while every mapping is open.</summary>
    public bool IsConnected => _maps is not null;

    public event Action? GameConnected;
    public event Action? GameDisconnected;

    /// <summary>
    /// Opens every mapping. False when one cannot be opened: the game is not running, or the
    /// platform has no named mappings (OpenExisting throws on Linux).
    /// </summary>
    public bool TryConnect()
    {
        if (_maps is not null) return true;
        var maps = new List<(MemoryMappedFile, MemoryMappedViewAccessor)>();
        try
        {
            foreach (var name in _names)
            {
                var file = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
                try { maps.Add((file, file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))); }
                catch { file.Dispose(); throw; }
            }
        }
        catch
        {
            Close(maps);
            return false;
        }
        _maps = [.. maps];
        GameConnected?.Invoke();
        return true;
    }

    public void Disconnect()
    {
        if (_maps is null) return;
        Close(_maps);
        _maps = null;
        GameDisconnected?.Invoke();
    }

    /// <summary>Copies the start of mapping <paramref name="index"/> into <paramref name="page"/>,
    /// zero past the mapping's end; false when not connected.</summary>
    protected bool ReadPage(int index, byte[] page)
    {
        if (_maps is null) return false;
        var view = _maps[index].View;
        int n = (int)Math.Min(page.Length, view.Capacity);
        view.ReadArray(0, page, 0, n);
        Array.Clear(page, n, page.Length - n);
        return true;
    }

    /// <summary>A fresh copy of the first <paramref name="size"/> bytes of mapping
    /// <paramref name="index"/>; null when not connected.</summary>
    protected byte[]? ReadPage(int index, int size)
    {
        var page = new byte[size];
        return ReadPage(index, page) ? page : null;
    }

    public abstract bool TryReadPhysics(out SPageFilePhysicsEvo physics);
    public abstract bool TryReadGraphics(out SPageFileGraphicEvo graphics);
    public abstract bool TryReadStatic(out SPageFileStaticEvo staticData);

    public void Dispose()
    {
        Disconnect();
        GC.SuppressFinalize(this);
    }

    static void Close(IEnumerable<(MemoryMappedFile File, MemoryMappedViewAccessor View)> maps)
    {
        foreach (var (file, view) in maps)
        {
            view.Dispose();
            file.Dispose();
        }
    }
}
