namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Per-driver caution policy. Stored per-driver under
/// FusionInputs.BrainCautionPolicyByDriver (matched by CarIdx against the
/// active + active+1 drivers; defaults to Auto when no entry matches). Pure
/// plugin-side routing/participation preference — the PitCommand wire format
/// is untouched (Round 39 precedent). The actuator still enforces compound 0.
/// </summary>
public enum CautionPolicy
{
    /// <summary>
    /// Default. A usable caution may Box only during the graduated 08c window;
    /// outside it (or off the idle-box grid), the prediction-confirmed / KEPT
    /// StayOut policy runs. Established caution-aware Auto drivers keep
    /// BeginStayOut authority (the one-per-stint suppressor now resets only on
    /// Box/CommitPit, so StayOut still seals the stint for the rest of the SC).
    /// </summary>
    Auto = 0,
    /// <summary>A usable caution → CautionStop, independent of any open window.</summary>
    Always = 1,
    /// <summary>The caution stop is voluntary and suppressed; StayOut / prediction path.</summary>
    Never = 2,
}
