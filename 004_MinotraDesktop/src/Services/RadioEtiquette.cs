namespace Minotra.Desktop.Services;

/// <summary>
/// Radio etiquette — the human part of the race engineer.
///
/// A real driver asks a quick question while the car is nearly stopped and goes
/// quiet under heavy braking, and an engineer worth listening to does the same.
/// Every announcement is classified as <em>critical</em> or not. Non-critical
/// ones are deferred while the driver is braking, steering hard or not yet on
/// the throttle. Critical calls are spoken immediately no matter what. A
/// message that has waited <see cref="RelaxAfter"/> may speak on any stretch
/// without braking or heavy steering.
/// </summary>
public static class RadioEtiquette
{
    /// <summary>How long a non-critical call waits before it settles for a calmer moment.</summary>
    public static readonly TimeSpan RelaxAfter = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Messages that can never be deferred. These are safety / race-state calls:
    /// flags, damage and pit decisions.
    /// </summary>
    public static bool IsCritical(string kind)
        => kind is InGameLapFeed.DamagePuncture
                or InGameLapFeed.DamageAero
                or InGameLapFeed.DamageEngine
                or InGameLapFeed.DamageGearbox
                or InGameLapFeed.DamageGeneric
                or InGameLapFeed.DriveLineFailed
                or InGameLapFeed.PitMistake
                or InGameLapFeed.YMinus
                || kind == InGameRaceRadio.Danger
                || kind == InGameRaceRadio.SafetyCarGreen
                || kind == InGameRaceRadio.SafetyCarIn
                || kind == InGameRaceRadio.CautionEnd
                || kind == InGameRaceRadio.Blue
                || kind == InGameRaceRadio.FullCourseYellow
                || kind == InGameRaceRadio.EngineerPitNow
                || kind == InGameRaceRadio.EngineerPitConfirm
                || kind == InGameRaceRadio.EngineerBox;

    /// <summary>
    /// Is this call allowed at the chosen chattiness? Minimal radio lets through
    /// critical calls and a short list of others; normal radio drops only the
    /// own-sector call.
    /// </summary>
    public static bool Allowed(string? kind, Chattiness level)
    {
        // Critical calls pass at every chattiness level, so Minimal never silences a flag, damage
        // or pit call.
        if (IsCritical(kind))
            return true;
        // Any level other than Minimal or Normal falls to the default arm and allows everything. A
        // null kind is dropped under Minimal but allowed under Normal, since null is not equal to
        // the own-sector kind.
        return level switch
        {
            Chattiness.Minimal => kind
                is InGameLapFeed.DamageMinorAero
                or InGameLapFeed.OvertakeOpportunity
                or InGameLapFeed.DefendPosition
                or InGameLapFeed.NextVsMe
                or InGameLapFeed.BehindVsMe
                or InGameLapFeed.GapToAheadUp
                or InGameLapFeed.GapToBehindDown
                or InGameLapFeed.BestSector
                or InGameLapFeed.FastestLapCall
                || kind == InGameRaceRadio.EngineerPlenty
                || kind == InGameRaceRadio.EngineerConserve,
            Chattiness.Normal => kind != InGameLapFeed.SectorOwn,
            _ => true,
        };
    }

    /// <summary>
    /// May this call break through an active mute? Only the two most urgent
    /// damage calls do.
    /// </summary>
    public static bool BreaksMute(string? kind)
        => kind is InGameLapFeed.DamagePuncture or InGameLapFeed.DamageAero;

    /// <summary>
    /// The longest a call of this kind should be held back.
    /// </summary>
    public static TimeSpan MaxWait(string? kind)
        => kind switch
        {
            InGameLapFeed.DamageEngine
                => TimeSpan.FromSeconds(2.0),
            InGameLapFeed.TyreBubble or InGameLapFeed.ReDeposit
                or InGameLapFeed.PitTyreChange or InGameLapFeed.DamageClear
                => TimeSpan.FromSeconds(10),
            InGameLapFeed.CarUnfolding or InGameLapFeed.PitNotInWindow
                or InGameLapFeed.SlowDownTheTurns or InGameLapFeed.KeepingIt2Gether
                or InGameLapFeed.DamageClearUnderline
                => TimeSpan.FromSeconds(15),
            InGameLapFeed.OlderRpm
                => TimeSpan.FromSeconds(40),
            InGameLapFeed.BrakeEmergency
                => TimeSpan.FromSeconds(6),
            _ => TimeSpan.FromSeconds(25),
        };

    /// <summary>
    /// Normalised steering magnitude. Some sims report steering in degrees
    /// rather than on a -1..1 scale, so a value above the unit range is scaled
    /// against a typical lock angle instead of clamped.
    /// </summary>
    public static float SteerFraction(float steer)
    {
        // Values up to 1.5 are taken as unit scale and capped at 1, so 1.2 gives 1.0. Larger
        // values are read as degrees against 450, so 90 gives 0.2 and 900 gives 1.0.
        var a = MathF.Abs(steer);
        return a <= 1.5f ? MathF.Min(1f, a) : MathF.Min(1f, a / 450f);
    }

    /// <summary>
    /// May a non-critical call speak now? Comfortable driving — on the throttle,
    /// off the brakes, straight — or a long enough wait.
    /// </summary>
    public static bool CanTalk(float gas, float brake, float steer,
        float speedKmh, bool inPitLane, TimeSpan waited)
    {
        // This branch ignores how long the message has waited.
        if (inPitLane || speedKmh < 60)
            return true;   // nearly stationary: talk now, or it stops mattering

        var steerFraction = SteerFraction(steer);
        // On a degree-reporting sim, the 0.1 limit is 45 degrees of lock.
        if (gas >= 0.8f && brake < 0.05f && steerFraction < 0.1f)
            return true;   // flat out down a straight

        // After RelaxAfter, throttle is no longer required and the steering limit loosens to 0.25
        // (112.5 degrees). The brake must still be almost fully released.
        return waited >= RelaxAfter && brake < 0.05f && steerFraction < 0.25f;
    }
}
