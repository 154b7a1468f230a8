using Talredex.Telemetry.Hub;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>A colour-banded timeline segment of the planned (or actual) stint order.</summary>
public sealed record TimelineBlock(string Label, string Driver, double Width, string Color, string Tip,
    bool IsCurrent, bool IsDone);

/// <summary>A driver's planned-vs-driven line in the timeline legend.</summary>
public sealed record DriverTotalRow(
    string Name, string Color, string Planned, string Driven, string Min, string Status, string StatusColor);
