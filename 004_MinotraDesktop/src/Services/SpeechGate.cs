/*
 * Decides whether a spoken line of a given kind may play now, keeping the last allowed time per
 * kind. Callers pass the last utterance's time and message. ShouldSpeak records the kind's time
 * only when it answers yes, so a refused line doesn't push back its own cadence.
 */
namespace Minotra.Desktop.Services;

/// <summary>
/// Service that gates standby and advisory sentences to prevent spam.
/// </summary>
public sealed class SpeechGate
{
    // Per-kind repeat cadence for auto announcements
    public const int UrgentRepeatSeconds = 30;
    public const int AdvisoryRepeatSeconds = 150;
    public const int InPitRepeatSeconds = 90; // 1.5 minutes = 90 seconds
    public const int BlueFlagRepeatSeconds = 30;
    public const int MinIntervalSeconds = 2;

    /// <summary>
    /// Per-kind time of the last allowed line; a kind that is absent counts as never spoken.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastSpokenByKind = new();

    public static bool IsUrgent(string kind)
    {
        return kind is SpotterSpeech.PDAlarm or SpotterSpeech.PCarLeft or SpotterSpeech.PCarRight or SpotterSpeech.StandbyUrgent;
    }

    public static bool IsEvent(string kind)
    {
        return kind is SpotterSpeech.PGreenStart or SpotterSpeech.PHotLap or SpotterSpeech.POnePLeaderResume or ConfirmOneLapToGo.Whole or ConfirmLastLap.Whole or ConfirmFinalStandings.Whole or ConfirmWarmupLimit.Whole
            or ConfirmPitStop.Whole or ConfirmCarSaved.Whole or ConfirmPackChange.FragDefault or ConfirmPackChange.FragFuelCliff or ConfirmManySat.Whole
            or ConfirmTrackHot.Whole or ConfirmTrackCold.Whole
            or ConfirmTorqueUp.Whole or ConfirmTorqueDown.Whole or ConfirmAsOpponent50.Whole or ConfirmStabilityUp.Whole or ConfirmStabilityDown.Whole
            or ConfirmEbrakeUp.Whole or ConfirmEbrakeDown.Whole or ConfirmDruUp.Whole or ConfirmDruDown.Whole
            or ConfirmBrakeBias.FragForwardStandby or ConfirmBrakeBias.FragRearStandby
            or ConfirmTcOn.Whole or ConfirmTcOff.Whole or ConfirmAbsOn.Whole or ConfirmAbsOff.Whole;
    }

    public bool ShouldSpeak(string kind, string message, DateTime now, DateTime? lastSpokenAt, string? lastSpokenKind, string? lastSpokenMessage)
    {
        bool result = ShouldSpeakInternal(kind, message, now, lastSpokenAt, lastSpokenMessage);
        if (result)
        {
            _lastSpokenByKind[kind] = now;
        }
        return result;
    }

    private bool ShouldSpeakInternal(string kind, string message, DateTime now, DateTime? lastSpokenAt, string? lastSpokenMessage)
    {
        bool isUrgent = IsUrgent(kind);

        if (lastSpokenAt != null)
        {
            // Any non-urgent line within 2 s of the last utterance is refused; this check runs
            // before the always-speak kinds below, so it applies to them too.
            double msSinceLast = (now - lastSpokenAt.Value).TotalSeconds;
            if (msSinceLast < MinIntervalSeconds && !isUrgent)
            {
                return false;
            }
        }

        if (kind == SpotterSpeech.PDAlarmCancel) return true;
        if (kind == SpotterSpeech.PPersonalBest) return true;

        // Event lines skip the cadence and play unless their message equals the last spoken
        // message.
        if (IsEvent(kind))
        {
            return message != lastSpokenMessage;
        }

        // Standby/advisory: speak at the kind's cadence
        double elapsed = _lastSpokenByKind.TryGetValue(kind, out var last) ? (now - last).TotalSeconds : double.MaxValue;
        if (isUrgent) return elapsed >= UrgentRepeatSeconds;
        // In-pit kinds repeat every 90 s and the blue flag every 30 s.
        if (kind == ConfirmInPitLeft.Whole || kind == ConfirmInPitRight.Whole || kind == ConfirmInPitNext.Whole) return elapsed >= InPitRepeatSeconds;
        if (kind == ConfirmBlueFlag.Whole) return elapsed >= BlueFlagRepeatSeconds;
        return elapsed >= AdvisoryRepeatSeconds;
    }
}
