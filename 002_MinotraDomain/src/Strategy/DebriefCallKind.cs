namespace Minotra.Domain.Strategy;

/// <summary>The call kinds the debrief reviews, as the call log records them.</summary>
public static class DebriefCallKind
{
    /// <summary>Push or hold on the plan.</summary>
    public const string Push = "call_kind_push";

    /// <summary>Box now.</summary>
    public const string Pitting = "call_kind_box_now";

    /// <summary>Box on a coming lap.</summary>
    public const string PitReady = "call_kind_box_lap";

    /// <summary>The pit window is open.</summary>
    public const string PitWindow = "call_kind_window_open";

    /// <summary>Cover the car behind.</summary>
    public const string Defend = "call_kind_cover";

    /// <summary>Undercut the car ahead.</summary>
    public const string Attacking = "call_kind_undercut";
}
