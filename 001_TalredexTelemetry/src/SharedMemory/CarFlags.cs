namespace Talredex.Telemetry.SharedMemory;

/// <summary>Turns a source's per-car flag fields into one <see cref="CarFlag"/>.</summary>
public static class CarFlags
{
    /// <summary>
    /// LMU scoring: a finished car shows the chequered flag and a DNF or DQ car is retired; then a
    /// yellow beats a blue flag (flag 6), and a blue beats pending penalties.
    /// </summary>
    public static CarFlag FromLmu(sbyte finishStatus, byte flag, bool underYellow, short numPenalties) =>
        finishStatus == 1 ? CarFlag.Checkered
        : finishStatus is 2 or 3 ? CarFlag.Retired
        : underYellow ? CarFlag.Yellow
        : flag == 6 ? CarFlag.Blue
        : numPenalties > 0 ? CarFlag.Penalty
        : CarFlag.None;
}
