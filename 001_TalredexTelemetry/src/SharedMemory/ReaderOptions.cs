namespace Talredex.Telemetry.SharedMemory;

/// <summary>Parameters handed to a shared-memory reader when the hub creates it.</summary>
public sealed record ReaderOptions
{
    /// <summary>The pages as the game writes them, with nothing derived or filtered.</summary>
    public static ReaderOptions Raw { get; } = new();
}
