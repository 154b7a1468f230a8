/*
 * Declares a table of getters that take no arguments and each return string.Empty, the same
 * zero-length string for every getter. The class is internal, so only code in the same assembly
 * can call it. There is no general lookup by number, so each getter must be declared before code
 * can call it.
 */
namespace Resources;

/// <summary>
/// The licensing part's hidden-string table. Its texts are not in the repository, so each getter the
/// code calls is declared and returns an empty string.
/// </summary>
internal static class StringTable
{
    /// <summary>
    /// GetString10 through GetString35 are the only unbroken run, 26 getters. Each is an
    /// expression-bodied static method that keeps no state, so any call, in any order and from any
    /// thread, gives the same result. A new getter needs the same shape, internal static and
    /// returning string, to match how the others are called.
    /// </summary>
    internal static string GetString10() => string.Empty;
    internal static string GetString11() => string.Empty;
    internal static string GetString12() => string.Empty;
    internal static string GetString13() => string.Empty;
    internal static string GetString14() => string.Empty;
    internal static string GetString15() => string.Empty;
    internal static string GetString16() => string.Empty;
    internal static string GetString17() => string.Empty;
    internal static string GetString18() => string.Empty;
    internal static string GetString19() => string.Empty;
    internal static string GetString20() => string.Empty;
    internal static string GetString21() => string.Empty;
    internal static string GetString22() => string.Empty;
    internal static string GetString23() => string.Empty;
    internal static string GetString24() => string.Empty;
    internal static string GetString25() => string.Empty;
    internal static string GetString26() => string.Empty;
    internal static string GetString27() => string.Empty;
    internal static string GetString28() => string.Empty;
    internal static string GetString29() => string.Empty;
    internal static string GetString30() => string.Empty;
    internal static string GetString31() => string.Empty;
    internal static string GetString32() => string.Empty;
    internal static string GetString33() => string.Empty;
    internal static string GetString34() => string.Empty;
    internal static string GetString35() => string.Empty;
    /// <summary>
    /// GetString51 stands alone, with nothing between it and 35 or between it and 64. A call to a
    /// number the table does not declare, such as GetString36, will not compile.
    /// </summary>
    internal static string GetString51() => string.Empty;
    /// <summary>
    /// GetString64 through GetString67 are a run of four.
    /// </summary>
    internal static string GetString64() => string.Empty;
    internal static string GetString65() => string.Empty;
    internal static string GetString66() => string.Empty;
    internal static string GetString67() => string.Empty;
    /// <summary>
    /// GetString78 through GetString91 are a run of fourteen.
    /// </summary>
    internal static string GetString78() => string.Empty;
    internal static string GetString79() => string.Empty;
    internal static string GetString80() => string.Empty;
    internal static string GetString81() => string.Empty;
    internal static string GetString82() => string.Empty;
    internal static string GetString83() => string.Empty;
    internal static string GetString84() => string.Empty;
    internal static string GetString85() => string.Empty;
    internal static string GetString86() => string.Empty;
    internal static string GetString87() => string.Empty;
    internal static string GetString88() => string.Empty;
    internal static string GetString89() => string.Empty;
    internal static string GetString90() => string.Empty;
    internal static string GetString91() => string.Empty;
    /// <summary>
    /// GetString107 through GetString127 are the last run, twenty-one getters. The table holds 66
    /// getters in all.
    /// </summary>
    internal static string GetString107() => string.Empty;
    internal static string GetString108() => string.Empty;
    internal static string GetString109() => string.Empty;
    internal static string GetString110() => string.Empty;
    internal static string GetString111() => string.Empty;
    internal static string GetString112() => string.Empty;
    internal static string GetString113() => string.Empty;
    internal static string GetString114() => string.Empty;
    internal static string GetString115() => string.Empty;
    internal static string GetString116() => string.Empty;
    internal static string GetString117() => string.Empty;
    internal static string GetString118() => string.Empty;
    internal static string GetString119() => string.Empty;
    internal static string GetString120() => string.Empty;
    internal static string GetString121() => string.Empty;
    internal static string GetString122() => string.Empty;
    internal static string GetString123() => string.Empty;
    internal static string GetString124() => string.Empty;
    internal static string GetString125() => string.Empty;
    internal static string GetString126() => string.Empty;
    internal static string GetString127() => string.Empty;
}
