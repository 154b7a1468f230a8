/*
 * Reads files holding one JSON record per line. Each parsable line becomes a ReplayLap, and
 * GroupSessions folds consecutive records into SessionGroup values. ParseLaps returns the records
 * of one session number, and its SessionGroup overload also narrows them by game and by the
 * group's time span. ParseCalls reads a call log and keeps the records for one game inside a
 * widened time window. Lines that fail to parse are skipped, so a damaged line never stops a scan.
 */
using System.IO;
using System.Text.Json;

namespace Minotra.Desktop.ViewModels;

////
/// Скан JSONL + разбивка на сессии по границам session.
/// Каждый replay-JSONL — парсируется в SessionGroup-ы.
////

public static class ReplayParser
{
    public static IEnumerable<SessionGroup> GroupSessions(string file)
    {
        // A missing file gives an empty sequence. Because the method uses yield, the file is read
        // lazily and is read again on every enumeration.
        if (!File.Exists(file)) yield break;
        SessionGroup? cur = null;
        int prevLap = -1;
        foreach (var line in File.ReadLines(file))
        {
            var lap = TryParseLap(line);
            if (lap is null) continue;
            // A new group starts when the session, game or session type changes, when the lap
            // number goes down, or when more than 15 minutes have passed since the group's last
            // record. For example, if Ended is 10:00 and the next record is stamped 10:16, a new
            // group starts even for the same session.
            if (cur is null || cur.Session != lap.Session || cur.Game != lap.Game || lap.Lap < prevLap || cur.SessionType != lap.SessionType
                || (lap.Ts - cur.Ended) > TimeSpan.FromMinutes(15))
            {
                // The finished group is emitted before the next one starts, with Started and Ended
                // both set to this record's time and LapCount set to 1.
                if (cur is not null) yield return cur; cur = new SessionGroup(file, lap.Session, lap.Game, lap.Ts, lap.Ts, 1, $"{lap.Ts:yyyy-MM-dd HH:mm:ss} {lap.Game} sess={lap.Session}", lap.SessionType, lap.Track);
            }
            else
            {
                // Repeated records with the same lap number only move Ended forward. For example,
                // laps 1, 1, 2 give LapCount 2.
                cur = cur with { Ended = lap.Ts, LapCount = lap.Lap == prevLap ? cur.LapCount : cur.LapCount + 1 };
            }
            prevLap = lap.Lap;
        }
        // Emits the last open group, which no later boundary would flush.
        if (cur is not null) yield return cur;
    }

    public static List<ReplayLap> ParseLaps(string file, int session)
    {
        var laps = new List<ReplayLap>();
        if (!File.Exists(file)) return laps;
        foreach (var line in File.ReadLines(file))
        {
            var lap = TryParseLap(line);
            // Filters by session number alone, so records from other games or later runs that
            // reuse the number are included too.
            if (lap is not null && lap.Session == session) laps.Add(lap);
        }
        return laps;
    }

    /// <summary>Перегрузка, принимающая SessionGroup. Фильтрует также по игре и диапазону Started—Ended.</summary>
    public static List<ReplayLap> ParseLaps(SessionGroup g)
        => ParseLaps(g.File, g.Session).Where(b => b.Game == g.Game && b.Ts >= g.Started && b.Ts <= g.Ended).ToList();

    /// <summary>Парсит лог вызовов за указанный период.</summary>
    public static List<ReplayCall> ParseCalls(string file, string game,
        DateTime from, DateTime to)
    {
        var calls = new List<ReplayCall>();
        if (!File.Exists(file)) return calls;
        foreach (var line in File.ReadLines(file))
        {
            // A malformed line, or a value of the wrong JSON type that makes GetInt32 or GetString
            // throw, drops just that line.
            try
            {
                using var doc = JsonDocument.Parse(line);
                var r = doc.RootElement;
                var ts = r.TryGetProperty(alz.asu.cr(), out var t) && t.TryGetDateTime(out var dt) ? dt : DateTime.MinValue;
                var g = r.TryGetProperty(alz.asu.cS(), out var gg) ? gg.GetString() ?? alz.asu.I() : alz.asu.I();
                var l = r.TryGetProperty(alz.asu.cs(), out var ll) ? ll.GetString() ?? alz.asu.I() : alz.asu.I();
                var ty = r.TryGetProperty(alz.asu.cT(), out var tt) ? tt.GetString() ?? alz.asu.I() : alz.asu.I();
                var o = r.TryGetProperty(alz.asu.ct(), out var oo) ? oo.GetInt32() : 0;

                if (g != game) continue;
                // The window is widened by two minutes on each side. For example, from 10:00 to
                // 10:30 accepts timestamps from 09:58 through 10:32.
                if (ts < from.AddMinutes(-2) || ts > to.AddMinutes(2)) continue;

                calls.Add(new ReplayCall(ts, g, o, l, ty,
                    r.TryGetProperty(alz.asu.cU(), out var nn) ? nn.GetString() ?? alz.asu.I() : alz.asu.I()));
            }
            catch { }
        }
        return calls;
    }

    private static ReplayLap? TryParseLap(string line)
    {
        try
        {
            // If the line cannot be parsed or a field has an unexpected type, the catch returns
            // null and callers skip the line.
            using var doc = JsonDocument.Parse(line);
            var r = doc.RootElement;
            var ts = r.TryGetProperty(alz.asu.cr(), out var trel) && trel.TryGetDateTime(out var tt) ? tt : DateTime.MinValue;
            var g = r.TryGetProperty(alz.asu.cS(), out var gr) ? gr.GetString() ?? alz.asu.I() : alz.asu.I();
            var l = r.TryGetProperty(alz.asu.aC(), out var lr) ? lr.GetInt32() : 0;
            var o = r.TryGetProperty(alz.asu.ct(), out var or) ? or.GetInt32() : 0;
            var p = r.TryGetProperty(alz.asu.cu(), out var pr) ? pr.GetInt32() : 0;
            var s = r.TryGetProperty(alz.asu.cV(), out var sr) ? sr.GetInt32() : 0;
            var a = r.TryGetProperty(alz.asu.cv(), out var ar) ? (float)ar.GetDouble() : 0f;
            var b = r.TryGetProperty(alz.asu.cW(), out var ab) ? (float)ab.GetDouble() : 0f;
            var c = r.TryGetProperty(alz.asu.cw(), out var ac) ? (float)ac.GetDouble() : 0f;
            var d = r.TryGetProperty(alz.asu.cX(), out var ad) ? (float)ad.GetDouble() : 0f;
            var e = r.TryGetProperty(alz.asu.cx(), out var ae) ? (float)ae.GetDouble() : 0f;
            // Only a JSON number gives a value here, and anything else gives null. By contrast,
            // the float fields above default to 0 when absent.
            var f = r.TryGetProperty(alz.asu.cY(), out var af) && af.ValueKind == JsonValueKind.Number ? (float?)af.GetDouble() : (float?)null;
            // Only a literal JSON true gives true.
            var h = r.TryGetProperty(alz.asu.cy(), out var ah) && ah.ValueKind == JsonValueKind.True;
            var i = r.TryGetProperty(alz.asu.cZ(), out var ai) ? ai.GetString() ?? alz.asu.I() : alz.asu.I();
            var k = r.TryGetProperty(alz.asu.cz(), out var ak) ? ak.GetString() ?? alz.asu.I() : alz.asu.I();
            return new ReplayLap(ts, g, l, o, p, s, a, b, c, d, e, f, h, i, k);
        }
        catch { return null; }
    }
}
