namespace Minotra.Domain.Strategy;

/// <summary>Severity class of a detected impact.</summary>
public enum ImpactKind
{
    /// <summary>
    /// Numbered by rising severity, so numeric comparison ranks impacts.
    /// </summary>
    None = 0,
    /// <summary>An incident with no impact, a spin alone; the same as <see cref="None"/>.</summary>
    Spin = None,
    Scrape = 1,
    Hit = 2,
    Shunt = 3,
    /// <summary>Light contact; the same class as <see cref="Scrape"/>.</summary>
    Contact = Scrape,
    /// <summary>A real hit; the same class as <see cref="Hit"/>.</summary>
    Collision = Hit,
    /// <summary>A light touch, as the radio words it; the same class as <see cref="Scrape"/>.</summary>
    Light = Scrape,
    /// <summary>A heavy hit, as the radio words it; the same class as <see cref="Hit"/>.</summary>
    Heavy = Hit,
    /// <summary>A severe impact, as the radio words it; the same class as <see cref="Shunt"/>.</summary>
    Severe = Shunt,
}
