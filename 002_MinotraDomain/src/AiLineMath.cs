namespace Minotra.Domain;

/// <summary>Racing-line math for the lap coach's reference laps. The coach's files import it
/// with <c>using static</c> and call none of it yet, so it holds no members.</summary>
public static class AiLineMath
{
}
