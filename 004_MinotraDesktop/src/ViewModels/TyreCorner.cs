/*
 * Holds the display strings, colours and life fraction for one tyre position as a value-equal
 * record.
 */
namespace Minotra.Desktop.ViewModels;

public sealed record TyreCorner(
    string Label, string Inner, string Middle, string Outer,
    string InnerColor, string MiddleColor, string OuterColor,
    string Pressure, string Life, double LifeFraction, string LifeColor,
    string Brake, string BrakeColor, string Dirt, string Rate);
