namespace Minotra.Desktop.Services;

/// <summary>The voices on the radio. Flags: a phase tunes any set of them (see <see cref="RadioRoles"/>).</summary>
[Flags]
public enum RadioRole
{
    None = 0,
    Engineer = 1,
    Coach = 2,
    Strategist = 4,
    Spotter = 8,
}
