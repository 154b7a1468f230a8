// Table of named moods.
namespace Minotra.Desktop.Services;

/// <summary>The coach moods at the ends of the pace scale, as <c>CoachStyle.Normalize</c> spells them.</summary>
public static class MoodNames
{
    public const string ChatterBox = "Mad";
    public const string Concentrate = "Angry";
    public const string Cool = "Bored";
    public const string Buzz = "Pissed";
}
