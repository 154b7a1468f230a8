/*
 * Turns a strategy call kind string into its on-screen label through one switch expression. The
 * empty kind is tested first and gets its own fixed label. Known kinds are matched by exact string
 * equality, and several kinds share one label. Any kind not listed falls back to its own text with
 * underscores turned into spaces.
 */
namespace Minotra.Desktop.Services;

/// <summary>
/// Single source of truth for how a strategy call KIND reads to the driver on
/// screen (HUD, feed history, and the structured call log). One call used to
/// render five different ways; now every surface asks here.
/// </summary>
public static class CallLabels
{
    /// <summary>
    /// Arms are tried top to bottom and the first match wins. Comparison is case-sensitive, so a
    /// kind that differs only in letter case takes the fallback. The fallback turns "box_this_lap"
    /// into "box this lap". The kind must not be null, because the first arm reads its Length.
    /// </summary>
    public static string For(string kind) => kind switch
    {
        _ when kind.Length == 0 => alz.asu.I(),
        _ when kind == alz.asu.EV() => alz.asu.eL(),
        _ when kind == alz.asu.v() => alz.asu.el(),
        _ when kind == alz.asu.W() => alz.asu.eM(),
        _ when kind == alz.asu.w() => alz.asu.em(),
        _ when kind == alz.asu.Ew() => alz.asu.eN(),
        _ when kind == alz.asu.ec() => alz.asu.en(),
        _ when kind == alz.asu.EX() => alz.asu.eO(),
        _ when kind == alz.asu.ee() => alz.asu.eo(),
        _ when kind == alz.asu.eG() => alz.asu.eP(),
        _ when kind == alz.asu.eD() => alz.asu.ep(),
        _ when kind == alz.asu.EY() => alz.asu.eQ(),
        _ when kind == alz.asu.eA() => alz.asu.eq(),
        _ when kind == alz.asu.eh() => alz.asu.eR(),
        _ when kind == alz.asu.eI() => alz.asu.eI(),
        _ when kind == alz.asu.ea() => alz.asu.eI(),
        _ when kind == alz.asu.ej() => alz.asu.er(),
        _ when kind == alz.asu.eB() => alz.asu.eS(),
        _ when kind == alz.asu.Ey() => alz.asu.es(),
        _ when kind == alz.asu.eb() => alz.asu.eT(),
        _ when kind == alz.asu.eK() => alz.asu.et(),
        _ when kind == alz.asu.ek() => alz.asu.eU(),
        _ when kind == alz.asu.eF() => alz.asu.eu(),
        _ when kind == alz.asu.ef() => alz.asu.eV(),
        _ when kind == alz.asu.Ex() => alz.asu.ev(),
        _ when kind == alz.asu.eg() => alz.asu.eW(),
        _ when kind == alz.asu.ei() => alz.asu.ei(),
        _ when kind == alz.asu.ed() => alz.asu.er(),
        _ when kind == alz.asu.eH() => alz.asu.ew(),
        _ when kind == alz.asu.eE() => alz.asu.eX(),
        _ when kind == alz.asu.EZ() => alz.asu.ex(),
        _ when kind == alz.asu.Dk() => alz.asu.eY(),
        _ when kind == alz.asu.Ev() => alz.asu.ey(),
        _ when kind == alz.asu.Ez() => alz.asu.eZ(),
        _ when kind == alz.asu.EW() => alz.asu.ez(),
        _ when kind == alz.asu.eJ() => alz.asu.FA(),
        _ when kind == alz.asu.eC() => alz.asu.Fa(),
        _ => kind.Replace('_', ' '),
    };
}
