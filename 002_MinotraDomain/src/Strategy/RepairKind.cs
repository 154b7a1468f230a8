namespace Minotra.Domain.Strategy;

/// <summary>The kinds of repair advice.</summary>
public static class RepairKind
{
    /// <summary>Box to repair.</summary>
    public const string Box = "repair";

    /// <summary>The repair would not pay back; stay out.</summary>
    public const string NotWorth = "stay_out";

    /// <summary>Repair at the stop already planned.</summary>
    public const string AtPlannedStop = "at_planned_stop";

    /// <summary>A repair would pay back a little, not enough to box for.</summary>
    public const string Continue = "marginal";
}
