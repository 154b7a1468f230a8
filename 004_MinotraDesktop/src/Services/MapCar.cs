using Minotra.Desktop.Hosting;
using Telemetry.Core;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Talredex.Licensing;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>One car on the track map: <paramref name="Fraction"/> is its position along the lap
/// relative to the player. The name, class, flag and id fields describe the car for display.</summary>
public sealed record MapCar(string Label, string Color, double Fraction,
    bool IsPlayer, bool InPit, int Position,
    string Name = "", string ClassName = "", string Flag = "", string Id = "");

/// <summary>An advisory shown in the map panel: its <paramref name="Kind"/>, a
/// <paramref name="Headline"/> and <paramref name="Detail"/> text, and whether to box now.</summary>
public sealed record CautionAdvice(string Kind, string Headline, string Detail, bool BoxNow);
