/*
 * Picks a pace mode and reason code for the coming laps, then turns that pair into display text.
 * Decide checks its rules in a fixed order and returns on the first match, so an earlier rule
 * hides any later one that also holds. Text recognises only the reason constants below, so both
 * methods must use them.
 */
namespace Minotra.Domain.Strategy.Brain;

/// <param name="LapsLeftInStint">Laps until the next stop; only consulted once TyreWorn reaches the wear gate.</param>
public sealed record PaceInputs(int CurrentLap, BrainCall Call,
    BattleCall? Battle = null, bool JustPitted = false,
    float? TyreWorn = null, int LapsLeftInStint = 0);

/// <summary>
/// Stateless mode for the next laps. Push spends laps usefully, Save
/// protects fuel, energy or tyres. The locked plan wins outright;
/// otherwise forced calls, then battles, then wear.
/// </summary>
public static class PaceAdvisor
{
    public const string FuelSave = "fuel_save";
    public const string Undercut = "undercut_in_lap";
    public const string Overcut = "overcut";
    public const string Cover = "cover";
    public const string OutLap = "out_lap";
    public const string Tyres = "tyre_manage";
    public const string Plan = "locked";
    public const string None = "";

    public static (PaceMode Mode, string Reason) Decide(PaceInputs i, PaceMode? locked)
    {
        // A locked mode returns with reason Plan whatever the inputs are.
        if (locked is { } m) return (m, Plan);

        var call = i.Call;
        if (call.Kind is BrainCallKind.FuelSave or BrainCallKind.EnergySave)
            return (PaceMode.Save, FuelSave);
        // Pushes only when the undercut lap is this lap or the next: on lap 20, target 21 pushes,
        // but target 22 falls through.
        if (call.Kind == BrainCallKind.Undercut && call.TargetLap is int under
            && under <= i.CurrentLap + 1)
            return (PaceMode.Push, Undercut);
        if (i.Battle is { Kind: BattleKind.Overcut })
            return (PaceMode.Push, Overcut);
        // Pushes when the cover's box lap is at most two laps ahead: on lap 20, box lap 22 pushes.
        if (i.Battle is { Kind: BattleKind.Cover } cover && cover.BoxLap <= i.CurrentLap + 2)
            return (PaceMode.Push, Cover);
        if (i.JustPitted) return (PaceMode.Push, OutLap);
        // Both gates must hold: wear 0.75 with 5 laps left in the stint falls through to Normal.
        if (i.TyreWorn is float w && w >= 0.7f && i.LapsLeftInStint >= 6)
            return (PaceMode.Save, Tyres);
        return (PaceMode.Normal, None);
    }

    /// <summary>
    /// Normal, or any pair not listed here, gives an empty string; TargetLap gets its text whatever
    /// the reason.
    /// </summary>
    public static string Text(PaceMode mode, string reason) => (mode, reason) switch
    {
        (PaceMode.Push, Undercut) => "Push lap to undercut",
        (PaceMode.Push, Overcut) => "Push lap on old tyres, holding the rival in clean air",
        (PaceMode.Push, Cover) => "Push lap to close on the car under my wheels",
        (PaceMode.Push, OutLap) => "Push out-lap on the new set",
        (PaceMode.Push, Plan) => "Pace plan",
        (PaceMode.Save, FuelSave) => "Fuel save to make it home without lifting and coasting",
        (PaceMode.Save, Tyres) => "Tyre manage",
        (PaceMode.Save, Plan) => "Pace plan",
        (PaceMode.TargetLap, _) => "Hold this lap time",
        _ => "",
    };
}
