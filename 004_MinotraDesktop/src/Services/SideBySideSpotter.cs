/*
 * Decides from each update's car offsets whether a car sits on the left or the right. It returns a
 * phrase only when that picture changes, or when a car has stayed alongside for StillThereEveryS.
 * The left and right flags persist between calls and feed back into SideTest as hysteresis; Reset
 * clears them and the repeat timer.
 */
namespace Minotra.Desktop.Services;

/// <summary>
/// Side-by-side awareness: watches cars alongside and calls when one appears,
/// clears, or switches sides. Hysteresis (enter 5 m / exit 7 m) and a 0.8 m
/// floor keep close ghosts from flickering.
/// </summary>
public sealed class SideBySideSpotter
{
    public const double EnterAheadM = 5.0;
    public const double ExitAheadM = 7.0;
    public const double MinSideM = 0.8;
    public const double MaxSideM = 7.0;
    public const double StillThereEveryS = 4.0;

    /// <summary>
    /// Every phrase Update can return.
    /// </summary>
    public static readonly string[] Phrases =
    {
        SpotterSpeech.PSideLeftRoom, SpotterSpeech.PSideRightRoom, SpotterSpeech.SideOverlapBoth,
        SpotterSpeech.PCarLocation, SpotterSpeech.POverlapLeftGone, SpotterSpeech.POverlapRightGone,
        SpotterSpeech.POverlapBothGone, SpotterSpeech.POverlapRight, SpotterSpeech.POverlapLeft,
    };

    public bool Left => _left;
    public bool Right => _right;

    public void Reset()
    {
        _left = _right = false;
        _lastSay = double.NegativeInfinity;
    }

    public string? Update(IEnumerable<(double RightM, double AheadM)> cars, double t)
    {
        // Materialises the sequence once, since it is scanned twice.
        var arr = cars as IList<(double RightM, double AheadM)> ?? cars.ToList();
        bool l = arr.Any(IsLeft);
        bool r = arr.Any(IsRight);
        string? say = null;
        bool was = _left, wasr = _right;
        // The first match wins: cars newly on both sides, then a single new side, then cars gone,
        // then a drop from both sides to one, then the periodic reminder. Example: cars on both
        // sides, then only on the right, gives POverlapLeft.
        if (l && r && !(was && wasr)) say = SpotterSpeech.SideOverlapBoth;
        else if (l && !r && !was) say = SpotterSpeech.PSideLeftRoom;
        else if (r && !l && !wasr) say = SpotterSpeech.PSideRightRoom;
        else if (!l && !r && (was || wasr) && (was && wasr ? SpotterSpeech.POverlapBothGone : was ? SpotterSpeech.POverlapLeftGone : SpotterSpeech.POverlapRightGone) is string gone) say = gone;
        else if (l && !r && wasr) say = SpotterSpeech.POverlapRight;
        else if (r && !l && was) say = SpotterSpeech.POverlapLeft;
        else if ((l || r) && t - _lastSay >= StillThereEveryS) say = SpotterSpeech.PCarLocation;
        _left = l; _right = r;
        // Only spoken calls reset the reminder clock, so PCarLocation repeats every 4 units of t
        // while a car stays and nothing else changes.
        if (say is not null) _lastSay = t;
        return say;
    }

    /// <summary>
    /// A sign of -1 tests the left by negating RightM. The lateral offset must be 0.8 to 7 m, and
    /// the ahead limit is 7 m while already triggered and 5 m otherwise. Example: RightM -2 with
    /// AheadM 6 doesn't start a left call but keeps an existing one.
    /// </summary>
    internal static bool SideTest(double rightM, double aheadM, bool currentlyTriggered, int sign)
    {
        double r = rightM * sign;
        if (r >= MinSideM && r <= MaxSideM)
            return Math.Abs(aheadM) <= (currentlyTriggered ? ExitAheadM : EnterAheadM);
        return false;
    }

    private bool _left, _right;
    private double _lastSay = double.NegativeInfinity;
    private bool IsLeft((double RightM, double AheadM) c) => SideTest(c.RightM, c.AheadM, _left, -1);
    private bool IsRight((double RightM, double AheadM) c) => SideTest(c.RightM, c.AheadM, _right, 1);
}
