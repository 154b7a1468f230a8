namespace Minotra.Domain.Strategy;

/// <summary>Tracks car-condition changes between frames and emits events exactly once per change (report a flat tyre once and don't repeat it).</summary>
public sealed class CarConditionMonitor
{
    private float _worstDamage;
    private bool _initialised, _lastDetached, _lastOverheating, _blueShown, _undrivableSeen, _lastImpactSeen;
    private double _offTrackSince = -1;
    private bool _offTrackAnnounced;
    private readonly bool[] _lastFlat = new bool[4];
    private readonly bool[] _lastWheelOff = new bool[4];

    public int Contacts { get; private set; }
    public int OffTracks { get; private set; }
    public float WorstDamage => _worstDamage;
    public bool BlueFlag => _blueShown;
    public bool Overheating => _lastOverheating;
    public bool HasFlat => _lastFlat.Any(f => f);
    private static readonly string[] Corners = ["front-left", "front-right", "rear-left", "rear-right"];
    public IReadOnlyList<string> FlatCorners => Corners.Where((_, i) => _lastFlat[i]).ToList();            // currently-flat corners (for trailer reporting)
    public IReadOnlyList<string> WheelOffCorners => Corners.Where((_, i) => _lastWheelOff[i]).ToList();    // currently come-off corners (for trailer reporting)
    public bool WheelOff => _lastWheelOff.Any(f => f);      // any wheel currently off the car (a suspension part sheared — that wheel's gone for good, NOT "two off-track")
    public bool Detached => _lastDetached;
    public bool Undrivable => _undrivableSeen;

    /// <param name="t">seconds, for the off-track dwell timer</param>
    public List<CarEvent> Update(CarConditionFrame f, double t)
    {
        var ev = new List<CarEvent>();
        var worst = Math.Max(DamageModel.Worst(f.CarDamage), DamageModel.Worst(f.SuspensionDamage));
        // A null or wrong-length array reads as all four false, so a malformed frame can't throw
        // when indexed below and never raises a flat or wheel-off event.
        var flats = f.FlatTyres is { Length: 4 } ft ? ft : new bool[4];
        var wheelOffs = f.DetachedWheels is { Length: 4 } dw ? dw : new bool[4];

        if (!_initialised)
        {
            // first frame = baseline: adopt the current state silently.
            _worstDamage = worst;
            Array.Copy(flats, _lastFlat, 4);
            Array.Copy(wheelOffs, _lastWheelOff, 4);
            _lastDetached = f.PartDetached;
            _lastOverheating = f.Overheating;
            _blueShown = f.Flag == "blue";
            _initialised = true;
            return ev;
        }

        // Contact: only when NOT in the pits — only racing contact counts
        var contactDetected = !f.InPitLane && worst > _worstDamage + 0.05f;
        // Damage must climb more than 0.05 over the previous frame, e.g. 0.30 to 0.36 counts but
        // 0.30 to 0.34 doesn't; severity grades the absolute level, not the rise.
        if (contactDetected)
        {
            Contacts++;
            var sev = worst >= 0.75f ? "heavy" : worst >= 0.4f ? "moderate" : "slight";
            ev.Add(new(CarEventKind.Contact, sev, DamageModel.PenaltyPerLap(f.CarDamage, f.SuspensionDamage), f.Area));
        }
        // Updated every frame, pits included, so damage taken or repaired in the pit lane becomes
        // the new baseline instead of counting later.
        _worstDamage = worst;

        // Collision report via ImpactAgeSeconds: soft bumps may write no visible damage at all. Only count within 0.5s of a fresh impact so a stale one isn't double-counted.
        if (f.ImpactAgeSeconds is >= 0 and <= 0.5f && !f.InPitLane)
        {
            // One impact counts once, and not at all when the damage rise already counted it this
            // frame. The latch clears only when the age is negative or past 1.0 s, so an age
            // drifting from 0.5 to 1.0 s can't re-arm it.
            if (!_lastImpactSeen) { _lastImpactSeen = true; if (!contactDetected) { Contacts++; ev.Add(new(CarEventKind.Contact, "impact", 0f, "")); } }
        }
        else if (f.ImpactAgeSeconds < 0 || f.ImpactAgeSeconds > 1.0f) _lastImpactSeen = false;

        for (int i = 0; i < 4; i++)
        {
            // Rising edge only, so a tyre that stays flat isn't reported again.
            if (flats[i] && !_lastFlat[i]) ev.Add(new(CarEventKind.FlatTyre, Corners[i]));
        }
        Array.Copy(flats, _lastFlat, 4);

        for (int i = 0; i < 4; i++)
        {
            if (wheelOffs[i] && !_lastWheelOff[i]) ev.Add(new(CarEventKind.WheelOff, Corners[i], Area: Corners[i])); // sheared suspension part — wheel off for good
        }
        Array.Copy(wheelOffs, _lastWheelOff, 4);

        if (f.PartDetached && !_lastDetached) ev.Add(new(CarEventKind.PartDetached, "aero/body part lost"));
        _lastDetached = f.PartDetached;

        if (f.Undrivable && !_undrivableSeen) ev.Add(new(CarEventKind.Undrivable, f.Area, Area: f.Area));
        _undrivableSeen = f.Undrivable;

        if (f.Overheating && !_lastOverheating) ev.Add(new(CarEventKind.Overheating, "engine overheating"));
        _lastOverheating = f.Overheating;

        bool blueNow = f.Flag == "blue";
        if (blueNow && !_blueShown) ev.Add(new(CarEventKind.BlueFlag, "being lapped"));
        _blueShown = blueNow;

        // off-track: two or more wheels off the track for ≥1 s, not in the pits — ONE event per excursion
        if (f.WheelsOffTrack >= 2 && !f.InPitLane)
        {
            if (_offTrackSince < 0) _offTrackSince = t;
            // With two wheels off from t = 10.0, the event fires on the first frame with t ≥ 11.0.
            // Dropping below two wheels off, or entering the pit lane, re-arms the timer.
            if (!_offTrackAnnounced && t - _offTrackSince >= 1.0)
            {
                _offTrackAnnounced = true;
                OffTracks++;
                ev.Add(new(CarEventKind.OffTrack, ""));
            }
        }
        else { _offTrackSince = -1; _offTrackAnnounced = false; }

        return ev;
    }

    /// <summary>New stint/session: forget deltas.</summary>
    public void Reset()
    {
        _initialised = false; _worstDamage = 0; Array.Clear(_lastFlat); _lastDetached = _lastOverheating = _blueShown = _undrivableSeen = false; _offTrackSince = -1; _offTrackAnnounced = false; Contacts = 0; OffTracks = 0;
    }
}
