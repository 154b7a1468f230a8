namespace Minotra.Desktop.Services;

/// <summary>How much the radio says, from nothing at all to every remark (see <see cref="RadioEtiquette.Allowed"/>).</summary>
public enum Chattiness
{
    Silent,
    Quiet,
    Minimal,
    Normal,
    Chatty,
}
