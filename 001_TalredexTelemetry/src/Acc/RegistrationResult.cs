namespace Talredex.Telemetry.Acc;

/// <summary>ACC's answer to a broadcast client's registration.</summary>
public sealed record RegistrationResult(int ConnectionId, bool Success, bool ReadOnly, string ErrorMessage);
