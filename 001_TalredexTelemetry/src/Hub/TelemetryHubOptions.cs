using System.Runtime.Versioning;
using Talredex.Telemetry.Acc;
using Talredex.Telemetry.SharedMemory;

namespace Talredex.Telemetry.Hub;

/// <summary>
/// Settings for the telemetry hub: reader parameters and the ACC broadcast login.
/// </summary>
public sealed record TelemetryHubOptions
{
    /// <summary>Reader parameters shared with the standalone CLIs.</summary>
    public ReaderOptions ReaderOptions { get; init; } = ReaderOptions.Raw;
    /// <summary>ACC broadcast display name.</summary>
    public string? AccBroadcastDisplayName { get; init; } = "DefinitiveSimRacingStrategy";
    /// <summary>ACC broadcast password.</summary>
    public string? AccBroadcastPassword { get; init; } = "asd";
}
