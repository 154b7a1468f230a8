namespace Talredex.Telemetry.Snapshot;

/// <summary>
/// Game ids as they stand in <see cref="TelemetrySnapshot.GameId"/>: the catalogue's ids where the
/// hub reads the game, otherwise ids that no catalogued game carries.
/// </summary>
public static class GameIds
{
    public const string Acc = "acc";
    public const string AssettoCorsa = "ac1";
    /// <summary>AC EVO, the catalogue's other Kunos page reader.</summary>
    public const string Kunos = "acevo";
    public const string Rf2 = "rfactor2";
    public const string AccConsole = "acc-console";
    public const string Automobilista2 = "automobilista2";
    public const string Dirt = "dirt";
    public const string Forza = "forza";
    public const string Iracing = "iracing";
    public const string PredatorBsr = "predator-bsr";
    public const string Project21 = "project21";
    public const string Rf1 = "rfactor1";
    /// <summary>No game: the hub's game id while nothing is connected.</summary>
    public const string Unknown = "";
}
