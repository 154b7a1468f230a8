namespace Talredex.Telemetry.Snapshot;

/// <summary>The jobs of a pit stop, done or planned; stored as its int value in the flat snapshot.</summary>
[Flags]
public enum PitWork
{
    Refuel = 1,
    Fuel = Refuel,
    FrontTyres = 2,
    RearTyres = 4,
    DriverChange = 8,
    Brakes = 16,
    RepairBodywork = 32,
    RepairAero = 64,
    RepairSuspension = 128,
    RepairEngine = 256,
}
