namespace Minotra.Desktop.ViewModels;

public sealed record DebriefStopChoice(int Index, int Lap, string Label)
{
    /// <summary>
    /// List controls without a template show Label as the item text.
    /// </summary>
    public override string ToString() => Label;
}
