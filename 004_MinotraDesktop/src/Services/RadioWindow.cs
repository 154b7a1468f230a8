namespace Minotra.Desktop.Services;

/// <summary>
/// Remembers the driver's recent inputs so the radio can hold a message back
/// until he is not busy, and can be muted for a while.
/// </summary>
public sealed class RadioWindow
{
    /// <summary>
    /// Guards the input snapshot and mutedUntil together, so a reader never mixes inputs from two
    /// updates. Level and RaceOver are not covered by it.
    /// </summary>
    private readonly object gate = new();
    private float gas;
    private float brake;
    private float steer;
    private float speedKmh;
    private bool inPitLane;
    private bool onQualifyingLap;
    /// <summary>
    /// MinValue means no telemetry yet, which CanTalkNow treats as stale, so calls are not held
    /// before the first Update.
    /// </summary>
    private DateTime updated = DateTime.MinValue;
    /// <summary>
    /// MinValue means not muted, because the remaining time is negative and is clamped to zero.
    /// </summary>
    private DateTime mutedUntil = DateTime.MinValue;

    /// <summary>The chattiness the driver has chosen in settings. Read live on
    /// every announcement, so changing it mid-race takes effect at once.</summary>
    public Chattiness Level { get; set; } = Chattiness.Normal;

    /// <summary>
    /// The chequered flag has been shown. After it only the calls accepted by
    /// <see cref="SpokenAfterFlag"/> are spoken; everything else is dropped.
    /// </summary>
    public bool RaceOver { get; set; }

    /// <summary>
    /// The calls still spoken once the race is over.
    /// </summary>
    public static bool SpokenAfterFlag(string? kind)
        => kind == InGameLapFeed.YMinus
            || kind == InGameLapFeed.FastestLapCall
            || kind == InGameRaceRadio.CautionEnd;

    /// <summary>Record the latest driver inputs. Called from the telemetry loop.</summary>
    public void Update(float gas, float brake, float steer, float speedKmh,
        bool inPitLane, bool onQualifyingLap)
    {
        lock (gate)
        {
            this.gas = gas;
            this.brake = brake;
            this.steer = steer;
            this.speedKmh = speedKmh;
            this.inPitLane = inPitLane;
            this.onQualifyingLap = onQualifyingLap;
            // UTC keeps the two-second staleness check free of local clock shifts.
            updated = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Say nothing for the next <paramref name="span"/>. Replaces any mute
    /// already running.
    /// </summary>
    public void MuteFor(TimeSpan span)
    {
        // A zero or negative span leaves the radio unmuted.
        lock (gate) mutedUntil = DateTime.UtcNow + span;
    }

    /// <summary>Lift the mute at once.</summary>
    public void Unmute()
    {
        lock (gate) mutedUntil = DateTime.MinValue;
    }

    /// <summary>How much of the mute is left.</summary>
    public TimeSpan MutedFor
    {
        // Clamped so an expired mute reads as zero instead of a negative span.
        get { lock (gate) { var left = mutedUntil - DateTime.UtcNow; return left > TimeSpan.Zero ? left : TimeSpan.Zero; } }
    }

    /// <summary>
    /// Throw a call away rather than play it — because the chattiness setting
    /// does not allow it, because the mute is on and the call does not break
    /// it, or because the race is over and the call is not one spoken after
    /// the flag.
    /// </summary>
    public bool ShouldDrop(string? kind)
        => !RadioEtiquette.Allowed(kind, Level)
            || (MutedFor > TimeSpan.Zero && !RadioEtiquette.BreaksMute(kind))
            || (RaceOver && !SpokenAfterFlag(kind));

    /// <summary>May a message speak right now, or should it keep waiting?</summary>
    public bool CanTalkNow(string? kind, TimeSpan waited)
    {
        // Critical calls skip the lock and every telemetry check.
        if (RadioEtiquette.IsCritical(kind))
            return true;

        // Held across the checks so CanTalk sees one consistent set of inputs.
        lock (gate)
        {
            // Stale telemetry (paused, alt-tabbed, in the menus) → do not hold.
            if (DateTime.UtcNow - updated > TimeSpan.FromSeconds(2))
                return true;
            // On a qualifying lap, hold everything non-critical until the car
            // is in the pit lane.
            if (onQualifyingLap && !inPitLane)
                return false;

            // Only reached off a qualifying lap or in the pit lane, so slow driving on a
            // qualifying lap never releases a call.
            return RadioEtiquette.CanTalk(gas, brake, steer, speedKmh, inPitLane, waited);
        }
    }
}
