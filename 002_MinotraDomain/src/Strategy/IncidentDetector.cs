using System;
using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

/// <summary>One sample's worth of physics.</summary>
public readonly record struct IncidentFrame(double T, int Lap, float LapFrac, float SpeedKmh,
                                            float? SlipDeg, float? YawRate, float LateralG,
                                            IReadOnlyDictionary<string, float> Damage,
                                            bool InPitLane, bool OffTrack);

/// <summary>
/// Idle until an impact or slide, then collects until SettleS seconds pass with neither, then
/// reports once. The check runs only when a frame arrives. A pit-lane frame drops the collection
/// without a report.
/// </summary>
public sealed class IncidentDetector
{
    /// <summary>How far back, in seconds, the speed before an impact is looked for.</summary>
    public const float ImpactWindowS = 0.3f;
    /// <summary>Speed lost within the window that counts as an impact.</summary>
    public const float ImpactSpeedLossKmh = 35f;
    /// <summary>Speed lost that makes the impact a shunt.</summary>
    public const float ShuntSpeedLossKmh = 100f;
    /// <summary>Smallest damage rise, as a 0..1 fraction, that counts.</summary>
    public const float DamageRise = 0.03f;
    /// <summary>Damage rise that makes the impact a shunt.</summary>
    public const float ShuntDamage = 0.5f;
    /// <summary>Yaw rate that counts as an impact while moving.</summary>
    public const float YawTwitch = 2.5f;
    public const float ScrapeLateralG = 3.2f;
    /// <summary>Jump in lateral g between two close frames that counts as a hit.</summary>
    public const float ScrapeJumpG = 2.5f;
    /// <summary>Largest gap between two frames for a lateral-g jump to count.</summary>
    public const float JumpMaxGapS = 0.15f;
    /// <summary>Slip angle that marks the incident as a spin.</summary>
    public const float SpinSlipDeg = 75f;
    /// <summary>Slip angle that starts an incident.</summary>
    public const float SlideSlipDeg = 35f;
    /// <summary>Below this speed the car is not considered moving.</summary>
    public const float MinSpeedKmh = 25f;
    /// <summary>Seconds without a new impact or slide before an incident is reported.</summary>
    public const float SettleS = 3f;

    /// <summary>
    /// Diagnostic lines for impact frames, capped at 20 and cleared whenever a collection starts.
    /// </summary>
    public List<string> Triggers { get; } = [];

    /// <summary>Clears the window, the damage baseline and any incident in progress.</summary>
    public void Reset()
    {
        _window.Clear();
        _damageAtPit = new Dictionary<string, float>();
        _phaseSeen = false;
        Collecting = false;
        _lastT = double.NaN;
    }

    /// <summary>Whether an incident is being collected.</summary>
    public bool Collecting { get; private set; }

    /// <summary>Feed in one frame. Returns an Incident once one has settled, otherwise null.</summary>
    public Incident? Update(IncidentFrame f)
    {
        // In the pit lane a speed drop and a damage rise are the normal act of pitting, not
        // an incident. Drop any in-progress collection, re-baseline the damage and empty the
        // window.
        if (f.InPitLane)
        {
            _window.Clear();
            Collecting = false;
            _damageAtPit = new Dictionary<string, float>(f.Damage);
            _phaseSeen = true;
            return null;
        }

        // First frame after construction or Reset: its damage becomes the baseline, so damage the
        // car already had is not read as a rise.
        if (!_phaseSeen)
        {
            _damageAtPit = new Dictionary<string, float>(f.Damage);
            _phaseSeen = true;
        }

        // A frame that reads zero speed, lateral g and yaw right after real speed is dropped
        // together with the window rather than read as a speed loss. While an incident is
        // being collected the frame is left to the collection.
        if (Collecting == false && f.SpeedKmh == 0f && f.LateralG == 0f
            && (f.YawRate == null || f.YawRate == 0f))
            if (_window.Count > 0 && _window.Max(x => x.SpeedKmh) >= 50f)
            {
                // The frame is not queued, and the NaN _lastT stops the next frame being compared
                // with the lateral g from before it.
                _window.Clear();
                Collecting = false;
                _lastT = double.NaN;
                return null;
            }

        // Example: lateral g 0.8 then 3.5 within 0.1 s is a 2.7 jump and counts. A gap over 0.15 s
        // never counts.
        var force = !double.IsNaN(_lastT) && f.T - _lastT <= JumpMaxGapS
                    && Math.Abs(f.LateralG - _lastLat) >= ScrapeJumpG;
        _lastT = f.T;
        _lastLat = f.LateralG;
        // Queued before trimming, so the window always holds the current frame, Max never sees an
        // empty queue, and the loss is never negative.
        _window.Enqueue((f.T, f.SpeedKmh));
        while (_window.Count > 0 && f.T - _window.Peek().T > ImpactWindowS)
            _window.Dequeue();

        // Example: 210 km/h 0.2 s ago and 160 now is a 50 km/h loss, an impact.
        var speedBefore = _window.Max(x => x.Item2);
        var speedLoss = speedBefore - f.SpeedKmh;

        // Damage rise since the previous frame.
        float damageNow = 0f;
        // _damageAtPit holds the previous frame's damage here. Zones new this frame count from 0,
        // and falls are ignored.
        foreach (var (part, d) in f.Damage)
            damageNow = Math.Max(damageNow, d - (_damageAtPit.TryGetValue(part, out var v) ? v : 0f));

        // The window peak counts too, so a car that has just stopped is still moving.
        var moving = f.SpeedKmh >= MinSpeedKmh || speedBefore >= MinSpeedKmh;
        var impact = speedLoss >= ImpactSpeedLossKmh || damageNow >= DamageRise
                     || moving && f.YawRate is { } yaw && Math.Abs(yaw) >= YawTwitch
                     || f.SpeedKmh >= 60f && force;
        // A 35° slide starts or extends an incident. Only 75° marks it as spun.
        var spun = f.SpeedKmh >= MinSpeedKmh && f.SlipDeg != null && f.SlipDeg.Value >= SlideSlipDeg;

        if (impact && Triggers.Count < 20)
            Triggers.Add($"③ {f.T:F2}s  spd {speedLoss:F0}  " +
                         $"dmg {damageNow:F3}  yaw {f.YawRate:F2}  lat {f.LateralG:F2}  " +
                         $"now {f.SpeedKmh:F0}");

        if ((impact || spun) && !Collecting)
        {
            Collecting = true;
            _lapAtStart = f.Lap;
            _fracAtStart = f.LapFrac;
            _speedBefore = speedBefore;
            _speedLowest = f.SpeedKmh;
            _speedLost = 0f;
            _peakLat = 0f;
            _peakYaw = 0f;
            _spunAtStart = false;
            _fedOffTrack = false;
            _hadImpact = false;
            _hadJump = false;
            Triggers.Clear();
            // This is the previous frame's damage, so the triggering frame's rise is in the
            // report.
            _damageAtStart = new Dictionary<string, float>(_damageAtPit);
        }

        if (Collecting)
        {
            // The settle window measures from when the incident stopped developing, not from
            // when it started: a spin restarted at the end times out from the restart's last
            // impact, otherwise it would close the incident while the car is still turning.
            if (impact || spun)
                _lastIncidentT = f.T;

            if (impact)
                _hadImpact = true;

            // The largest drop within one 0.3 s window, so a slow fade can leave this below before
            // minus lowest.
            _speedLowest = Math.Min(_speedLowest, f.SpeedKmh);
            _speedLost = Math.Max(_speedLost, speedLoss);
            _peakLat = Math.Max(_peakLat, Math.Abs(f.LateralG));
            if (force)
                _hadJump = true;
            if (f.YawRate is { } yr && moving)
                _peakYaw = Math.Max(_peakYaw, Math.Abs(yr));
            if (f.SpeedKmh >= MinSpeedKmh && f.SlipDeg is { } slip && slip >= SpinSlipDeg)
                _spunAtStart = true;
            _fedOffTrack |= f.OffTrack;

            _damageAtNow = new Dictionary<string, float>(f.Damage);
        }

        _damageAtPit = new Dictionary<string, float>(f.Damage);

        if (!Collecting || f.T - _lastIncidentT < SettleS)
            return null;

        Collecting = false;

        var report = new Dictionary<string, float>();
        // Only zones that rose at least 0.03 over the whole incident are kept. Example: 0.10 to
        // 0.25 reports 0.15.
        foreach (var (part, d) in _damageAtNow)
        {
            var rose = d - (_damageAtStart.TryGetValue(part, out var v) ? v : 0f);
            if (rose >= DamageRise) report[part] = rose;
        }

        Incident inc = new(_lapAtStart, _fracAtStart,
            !_hadImpact ? ImpactKind.None
            : _speedLost >= ShuntSpeedLossKmh || (report.Count == 0 ? 0f : report.Values.Max()) >= ShuntDamage ? ImpactKind.Shunt
            : _speedLost >= ImpactSpeedLossKmh || report.Count > 0 && report.Values.Max() >= DamageRise || _peakYaw >= YawTwitch ? ImpactKind.Collision
            : _hadJump ? ImpactKind.Contact : ImpactKind.None,
            _spunAtStart, _speedBefore, _speedLowest, _speedLost, _peakLat, _peakYaw,
            report, _fedOffTrack);
        // A slide under 75° with no impact, or an impact that fits no kind, ends without a report.
        return inc.IsNothing ? null : inc;
    }

    private readonly Queue<(double T, float SpeedKmh)> _window = new();
    private Dictionary<string, float> _damageAtPit = new();
    private double _lastT = double.NaN;
    private float _lastLat; // lateral g at the previous frame, gated by JumpMaxGapS with _lastT
    private Dictionary<string, float> _damageAtStart = new(), _damageAtNow = new();
    private bool _phaseSeen;

    private double _lastIncidentT;
    private int _lapAtStart;
    private float _fracAtStart, _speedBefore, _speedLowest, _speedLost, _peakLat, _peakYaw;
    private bool _spunAtStart, _fedOffTrack, _hadImpact, _hadJump;
}
