using Minotra.Domain.Strategy;

namespace Minotra.Desktop.Services;

/// <summary>Holds back the damage calls of one blow-up so its burst lands as ONE call.
///
/// A crash can raise several damage events in quick succession, and reading each out separately makes one
/// impact sound like four or five. So the first event opens a window of <see cref="Settle"/>; within it the
/// strongest event is kept, and when the window closes that one is called. After a call, further damage
/// calls are dropped for <see cref="Quiet"/>; the undriveable verdict is given once per stint.</summary>
public sealed class DamageCallCollector
{
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(2.5);
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(20);

    private CarEvent? _screen;
    private string? _rival;
    private DateTime _since = DateTime.MinValue;

    private DateTime _lastAt = DateTime.MinValue;
    /// <summary>Set once the car has been called undriveable, so that verdict is not repeated.</summary>
    private bool _callled;

    /// <summary>The strongest line wins; a car contact keeps the rival's name.</summary>
    private static int Weight(CarEvent e) => e.Kind == CarEventKind.Driveability ? 5
        : e.Detail switch { Events.Crash => 4, Events.Hit => 3, Events.Scrape => 2, _ => 1 };

    public void Add(CarEvent e, string? rival, DateTime now)
    {
        bool verdict = e.Kind == CarEventKind.Driveability;
        if (verdict && _callled) return;     // one verdict per stint
        // The quiet period counts from the last call made in Due. The undriveable verdict bypasses
        // it.
        if (!verdict && now - _lastAt < Quiet) return;   // the car has had its say

        // Later events do not move the window, so the call lands 2.5 s after the first event
        // however long the burst lasts.
        if (_screen is null) _since = now;   // the window belongs to the first blow-up
        if (_screen is null || Weight(e) > Weight(_screen))
        {
            _screen = e;
            if (rival is not null) _rival = rival;
        }
        else if (rival is not null && _rival is null)
            _rival = rival;
    }

    /// <summary>null → nothing ready; otherwise the style and the line to speak.</summary>
    public (string Style, string Line)? Due(DateTime now)
    {
        if (_screen is null || now - _since < Settle) return null;

        var e = _screen;
        _screen = null;
        // The quiet period starts here, when the line is handed out, not when the event arrived.
        _lastAt = now;
        string? rival = _rival;
        _rival = null;
        if (e.Kind == CarEventKind.Driveability) { _callled = true; return ("", VoiceLines.UndriveableCall(e.Area)); }

        return rival is not null
            ? (Tx.Get("Voice.Race.Continue"), VoiceLines.CarContactCall(rival, e.Detail, e.Area, e.PenaltyPerLap))
            : ("", VoiceLines.ContactCall(e.Detail, e.Area, e.PenaltyPerLap, e.Detail == Events.Cut));
    }

    /// <summary>A new stint; nothing carries over.</summary>
    public void Reset() { _screen = null; _rival = null; _callled = false; _since = _lastAt = DateTime.MinValue; }
}
