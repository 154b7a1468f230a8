namespace Minotra.Domain.Strategy;

/// <summary>A run-time event produced by the monitor (the UI turns these into announcements / log lines).</summary>
public sealed record CarEvent(CarEventKind Kind, string Detail, float PenaltyPerLap = 0f, string Area = "");
