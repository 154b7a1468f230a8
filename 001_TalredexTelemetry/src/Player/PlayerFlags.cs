namespace Talredex.Telemetry.Player;

/// <summary>Values of <see cref="Snapshot.PlayerSection.Flag"/> that callers compare with.</summary>
public static class PlayerFlags
{
    public const string Blue = "Blue";
    public const string YellowFake = "YellowFake";
}
