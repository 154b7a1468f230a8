namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// Per-driver caller mode. Stored per-driver under
/// FusionInputs.BrainModeByDriver (matched by CarIdx against the active +
/// active+1 drivers; defaults to Auto when no entry matches).
/// </summary>
public enum BrainMode
{
    /// <summary>
    /// Default. Active/active+1's plan-changing calls run through Brain
    /// internally (closed loop — actuators fire WITHOUT a operator
    /// confirm). Read calls suppressed for those drivers.
    /// </summary>
    Auto = 0,

    /// <summary>
    /// Operator-confirmed. Brain runs the loop internally but its plan-
    /// changing directives go via a pending-action IPC handshake: gates
    /// evaluated, action stashed in a shm pending block, the directive is
    /// dispatched ONLY when the operator presses the activate button
    /// (effectively sealing INV-2 by requiring a human button press).
    /// </summary>
    Manual = 1,

    /// <summary>Lurker. Brain runs but DRIVER_OVERRIDE_ARG_NONE means no actuator (regardless of action).</summary>
    Remote = 2,

    /// <summary>The settings' default mode name; the same as <see cref="Auto"/>.</summary>
    Balanced = Auto,
    /// <summary>The brain runs the plan and may offer replans; the same as <see cref="Auto"/>.</summary>
    Brain = Auto,
    /// <summary>The stops follow the plan the brain runs; the same as <see cref="Auto"/>.</summary>
    Standard = Auto,
    /// <summary>The driver set the plan (a forced stop count); the same as <see cref="Manual"/>.</summary>
    SetPlan = Manual,
}
