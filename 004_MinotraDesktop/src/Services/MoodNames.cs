// Table of named moods.
namespace Minotra.Desktop.Services;

/// <summary>The coach moods at the ends of the pace scale, as <c>CoachStyle.Normalize</c> spells them.</summary>
public static class MoodNames
{
    public const string ChatterBox = CoachStyle.Hype;
    public const string Concentrate = CoachStyle.Savage;
    public const string Cool = CoachStyle.Zen;
    public const string Buzz = CoachStyle.Unhinged;
}
