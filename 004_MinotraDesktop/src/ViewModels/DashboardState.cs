/*
 * Immutable display records for one tyre corner and one car row, with values already formatted.
 */
namespace Minotra.Desktop.ViewModels;

public sealed record DashTyre(string Corner, string Life, string LifeColor, string Temp, string TempColor, string Pressure);
public sealed record DashCar(string Position, string Name, string Gap, string GapColor, string Last, bool IsMe, string ClassColor);
