using Talredex.Telemetry;
using Snapshot = Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.Services;

/// <summary>Broadcast-style race-incident calls.</summary>
public sealed class RaceIncidentWatch
{
    /// <summary>Heading change that means the car spun to face the wrong way.</summary>
    public const double SpunAwayDeg = 90;

    /// <summary>Heading swing away from the direction of travel that counts as a spin while still moving.</summary>
    public const double RollingSpinDeg = 60;

    /// <summary>Speed from which the direction of travel and a rolling spin are judged.</summary>
    public const float RollingSpinKmh = 40f;

    /// <summary>Spun-out confirmation: this speed after having been moving.</summary>
    public const float SpinFromKmh = 90f;

    /// <summary>
    /// Spun-out confirmation: speed must fall below this within SpinWindowS of the last reading at
    /// SpinFromKmh or more.
    /// </summary>
    public const float SpinToKmh = 30f;

    /// <summary>The spun-out call waits for the turn-away only so long.</summary>
    public const double SpinWindowS = 2.0;

    /// <summary>And only if it stays down this long.</summary>
    public const double SpinConfirmS = 0.3;

    /// <summary>Stationary long enough to call.</summary>
    public const float StoppedKmh = 5f;

    /// <summary>Seconds.</summary>
    public const double StoppedForS = 4.0;

    /// <summary>Running again: the clock restarts and the call can fire next time.</summary>
    public const float MovingAgainKmh = 60f;

    /// <summary>
    /// One state per car, kept across calls until Reset.
    /// </summary>
    private readonly Dictionary<long, State> states = new();

    /// <remarks><paramref name="entries"/> includes the player's car, which is skipped.</remarks>
    public IReadOnlyList<RaceIncident> Update(IReadOnlyList<Snapshot.OpponentEntry> entries, double nowSeconds)
    {
        var calls = new List<RaceIncident>();
        foreach (var car in entries)
        {
            if (car.IsPlayer)
            {
                continue;
            }

            long id = Key(car);
            if (!states.TryGetValue(id, out var s))
            {
                // Seeded with the current flag so that first sight of a car is not taken as a flag
                // change.
                s = new State { Flag = car.Flag ?? "" };
                states[id] = s;
            }

            var flag = car.Flag ?? "";
            if (flag != s.Flag)
            {
                // Every racing car that sees the change adds its own call, so one flag change can
                // give several calls in one update.
                if (flag == Flags.Yellow && s.Racing)
                {
                    calls.Add(new RaceIncident("Full-course yellow", car, car.Position));
                }
                else if (flag == Flags.White && s.Racing)
                {
                    calls.Add(new RaceIncident("Last lap", car, car.Position));
                }

                s.Flag = flag;
            }

            // Under yellow the spin and stop logic is skipped, so timers and the drift point keep
            // their values until the flag changes.
            if (flag == Flags.Yellow)
            {
                continue;
            }

            if (InPit(car))
            {
                // Clearing the clock here keeps time spent in the pits from counting toward
                // Stopped.
                s.StoppedSince = double.NaN;
                continue;
            }

            // A negative speed skips the car for this update without touching its state.
            if (car.SpeedKmh < 0f)
            {
                continue;
            }

            // A position within 0.1 of the origin on both axes counts as no position.
            bool haveMoved = Math.Abs(car.PosX) > 0.1f || Math.Abs(car.PosZ) > 0.1f;
            double? swing = null;
            if (haveMoved && !float.IsNaN(s.DriftX))
            {
                float dx = car.PosX - s.DriftX;
                float dz = car.PosZ - s.DriftZ;
                // The heading only updates at RollingSpinKmh or more after a step of over 1 m;
                // slower or shorter steps keep the last one. Atan2(dx, dz) is measured from +Z
                // toward +X.
                if (car.SpeedKmh >= RollingSpinKmh && dx * dx + dz * dz > 1f)
                {
                    s.DriftHeading = MathF.Atan2(dx, dz);
                }
            }

            // The drift point follows the car every frame it has a position, so each step measures
            // from the latest point.
            if (haveMoved)
            {
                s.DriftX = car.PosX;
                s.DriftZ = car.PosZ;
            }

            swing = car.Heading is { } was && s.DriftHeading is { } canonical
                ? Swung(was, canonical)
                : null;

            if (car.SpeedKmh >= MovingAgainKmh)
            {
                // A car that is still swung 60° or more at speed is not re-armed, so one slide
                // cannot be called twice.
                if (swing is null or < RollingSpinDeg)
                {
                    s.Racing = true;
                    s.SpinCalled = false;
                    s.StoppedForCalled = false;
                    s.StoppedSince = double.NaN;
                    s.ConfirmDropSince = double.NaN;
                }
            }

            if (car.SpeedKmh >= SpinFromKmh)
            {
                s.LastRacingAt = nowSeconds;
            }

            // A null swing compares false, so a rolling spin needs a known heading.
            if (s.Racing && !s.SpinCalled && car.SpeedKmh >= RollingSpinKmh && swing >= RollingSpinDeg)
            {
                s.SpinCalled = true;
                calls.Add(new RaceIncident("Spun", car, car.Position, TrackFraction(car)));
            }

            // Example: the last reading at 90 km/h is at t=10 and the speed drops below 30 at
            // t=11.5. The call fires at t=11.8 if it is still slow, and only until t=12. If the
            // window runs out while the car is still slow, ConfirmDropSince stays set.
            if (car.SpeedKmh < SpinToKmh && s.Racing && !s.SpinCalled && (nowSeconds - s.LastRacingAt) <= SpinWindowS)
            {
                if (double.IsNaN(s.ConfirmDropSince))
                {
                    s.ConfirmDropSince = nowSeconds;
                }
                else if ((nowSeconds - s.ConfirmDropSince) >= SpinConfirmS)
                {
                    s.SpinCalled = true;
                    // The label is "Spun" when the heading is unknown or swung 90° or more, and
                    // "Spun out" otherwise.
                    calls.Add(new RaceIncident(
                        swing is null or >= SpunAwayDeg ? "Spun" : "Spun out",
                        car, car.Position, TrackFraction(car)));
                }
            }
            else if (car.SpeedKmh >= SpinToKmh)
            {
                s.ConfirmDropSince = double.NaN;
            }

            // Stopped fires once per re-arm, and only after the car has been racing.
            if (car.SpeedKmh < StoppedKmh && s.Racing)
            {
                if (double.IsNaN(s.StoppedSince))
                {
                    s.StoppedSince = nowSeconds;
                }

                if (!s.StoppedForCalled && (nowSeconds - s.StoppedSince) >= StoppedForS)
                {
                    s.StoppedForCalled = true;
                    calls.Add(new RaceIncident("Stopped", car, car.Position, TrackFraction(car)));
                }
            }
            else if (car.SpeedKmh >= StoppedKmh)
            {
                s.StoppedSince = double.NaN;
            }
        }

        return calls;
    }

    /// <summary>Relation of a car to the player by race position, or null when it has no point.</summary>
    public static string? Relation(int carPos, int myPos)
    {
        // A position of zero or less is unknown.
        if (carPos <= 0 || myPos <= 0)
        {
            return null;
        }

        // Adjacent places are checked before the leader, so with the player in P2, P1 is Ahead.
        if (carPos == myPos - 1)
        {
            return Str.Ahead;
        }

        if (carPos == myPos + 1)
        {
            return Str.Behind;
        }

        if (carPos == 1)
        {
            return Str.Leader;
        }

        return Math.Abs(carPos - myPos) <= 3 ? Str.Nearby : null;
    }

    /// <summary>Start a new state machine. Call on a session change.</summary>
    public void Reset() => states.Clear();

    /// <summary>Smallest difference between headings in degrees: the values come off the wire as floats in radians.</summary>
    private static double Swung(float a, float b)
    {
        // Result is 0..180°. Example: 0.1 and 6.2 rad differ by 6.1, wrapped to 0.183 rad, about
        // 10.5°.
        double d = Math.Abs(a - b) % (2 * Math.PI);
        return (d > Math.PI ? 2 * Math.PI - d : d) * 180.0 / Math.PI;
    }

    /// <summary>Track position as a fraction, or -1 when unknown.</summary>
    private static float TrackFraction(Snapshot.OpponentEntry car) =>
        car.TrackPositionPercent >= 0f ? ClassTraffic.Fraction(car.TrackPositionPercent) : -1f;

    /// <summary>
    /// Same formula as OpponentSpeeds.IdOf: race number 7, index 3 gives 7003.
    /// </summary>
    private static long Key(Snapshot.OpponentEntry car) =>
        car.CarId < 0 ? car.RaceNumber * 1000L + car.Index : car.CarId;

    /// <summary>Pit/limbo states. A car in one is repositioned by the pit lane system; their deltas sit the same for the whole pit stop and would look like "stopped".</summary>
    private static bool InPit(Snapshot.OpponentEntry car) =>
        car.PitStatus is Telemetry.PitStatus.InLane
        or Telemetry.PitStatus.InBox
        or Telemetry.PitStatus.EnteringBox
        or Telemetry.PitStatus.Rejoining;

    private sealed class State
    {
        public string Flag = "";
        public bool Racing;
        public bool SpinCalled;
        public bool StoppedForCalled;
        /// <summary>
        /// Negative infinity keeps the spin window closed until the first reading at SpinFromKmh.
        /// </summary>
        public double LastRacingAt = double.NegativeInfinity;

        /// <summary>
        /// NaN means the clock is not running.
        /// </summary>
        public double StoppedSince = double.NaN;

        public double ConfirmDropSince = double.NaN;

        /// <summary>Direction of travel taken from the car's own movement.</summary>
        public float? DriftHeading;

        /// <summary>
        /// NaN until the first position is seen.
        /// </summary>
        public float DriftX = float.NaN;
        public float DriftZ = float.NaN;
    }
}
