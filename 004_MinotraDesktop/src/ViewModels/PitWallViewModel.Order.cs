using Minotra.Domain.Strategy;
using Talredex.Telemetry.Snapshot;

namespace Minotra.Desktop.ViewModels;

/// <summary>The Pit Wall's race order, shared with the live helpers.</summary>
public sealed partial class PitWallViewModel
{
    /// <summary>Whether a feed pit status means the car is in the pits.</summary>
    internal static bool IsInPit(string status) =>
        status == Telemetry.PitStatus.InLane;

    /// <summary>
    /// Opponent timing feed with the player's own row synthesised and appended
    /// when the feed carries none for them (not while spectating).
    /// </summary>
    internal static List<CarTiming> RaceOrder(TelemetrySnapshot value)
    {
        var order = value.Opponents?.Entries.Select(entry => new CarTiming(
                entry.Index,
                entry.DriverName,
                entry.RaceNumber,
                entry.Position,
                entry.PositionInClass,
                entry.ClassColor,
                entry.Laps,
                entry.GapToLeader,
                entry.LastLapTime ?? 0f,
                entry.BestLapTime ?? 0f,
                IsInPit(entry.PitStatus),
                entry.IsPlayer,
                entry.TrackPositionPercent,
                entry.CarId,
                entry.ClassName))
            .ToList() ?? new List<CarTiming>();

        // The player's row is synthesised only when the feed has other cars and none of them is
        // flagged as the player.
        if (order.Count == 0 || order.Any(car => car.IsPlayer))
        {
            return order;
        }

        // While spectating, no row is added.
        if (value.Session.Spectating)
        {
            return order;
        }

        var player = value.Player;
        // A position of 0 or less means there is no place to slot the player into, so the feed is
        // returned unchanged.
        if (player.Position <= 0)
        {
            return order;
        }

        // The player's gap to the leader, anchored on the car directly ahead
        // (its gap plus the player's gap ahead) or else the car directly behind.
        float gapToLeader;
        if (player.Position == 1)
        {
            gapToLeader = 0f;
        }
        else
        {
            // A negative GapAhead is treated as unknown. Example of the ahead anchor: P4 at 12.3 s
            // plus a GapAhead of 1.4 puts the player at 13.7 s.
            var victim = order.FirstOrDefault(car => car.Position == player.Position - 1);
            if (victim is not null && player.GapAhead >= 0)
            {
                gapToLeader = victim.GapToLeader + player.GapAhead;
            }
            else
            {
                // Example of the behind anchor: P6 at 15.0 s minus a GapBehind of 0.8 gives 14.2
                // s. The result is clamped so it never goes below 0.
                var hunter = order.FirstOrDefault(car => car.Position == player.Position + 1);
                if (hunter is not null && player.GapBehind >= 0)
                {
                    gapToLeader = Math.Max(0f, hunter.GapToLeader - player.GapBehind);
                }
                else
                {
                    return order; // no neighbour to anchor against yet
                }
            }
        }

        // Track position may arrive as a 0..1 fraction; the tower uses percent.
        order.Add(new CarTiming(
            -1,
            "You",
            0,
            player.Position,
            0,
            string.Empty,
            player.CompletedLaps,
            gapToLeader,
            player.LastLapTimeMs > 0 ? player.LastLapTimeMs / 1000f : 0f,
            player.BestLapTimeMs > 0 ? player.BestLapTimeMs / 1000f : 0f,
            player.InPitLane,
            true,
            player.TrackPosition <= 1f ? player.TrackPosition * 100f : player.TrackPosition,
            -1,
            string.Empty));
        return order;
    }

    /// <summary>
    /// When the gaps to the leader contradict the position order, rebuild each
    /// car's gap as the running sum of the gaps ahead in position order (the
    /// player's own gap ahead for the player's row). Consistent lists pass through.
    /// </summary>
    internal static List<CarTiming> SmoothedRaceOrder(List<CarTiming> timings, TelemetrySnapshot value)
    {
        // Inversion check on position order. A car counts as inverted when its gap to the leader
        // is more than 0.05 s smaller than the gap of the car one place ahead.
        var ordered = timings.OrderBy(car => car.Position).ToList();
        var inversions = 0;
        for (var index = 1; index < ordered.Count; index++)
        {
            if (ordered[index].GapToLeader < ordered[index - 1].GapToLeader - 0.05f)
            {
                inversions++;
            }
        }

        // Lists of fewer than 3 cars are never rebuilt. A consistent list is returned as given,
        // not position-sorted. Only a rebuilt list comes back sorted by position.
        if (ordered.Count < 3 || inversions == 0)
        {
            return timings;
        }

        // ToDictionary throws on a repeated entry Index, so the feed must keep Index unique. The
        // synthesised player row has Index -1 and is never looked up here.
        var aheadOf = value.Opponents?.Entries
            .ToDictionary(entry => entry.Index, entry => entry.GapToAhead) ?? new Dictionary<int, float>();

        var cumulative = 0f;
        var rebuilt = new List<CarTiming>(ordered.Count);
        for (var index = 0; index < ordered.Count; index++)
        {
            var entry = ordered[index];
            if (index > 0)
            {
                // The leader keeps 0. Every later car adds its own gap to the car ahead, clamped
                // at 0; a missing estimate adds nothing. Example: gaps ahead of 1.2 and 0.8 give
                // 0, 1.2, 2.0.
                var margin = entry.IsPlayer
                    ? value.Player.GapAhead
                    : aheadOf.TryGetValue(entry.Index, out var estimate) ? estimate : 0f;
                cumulative += Math.Max(0f, margin);
            }

            rebuilt.Add(entry with { GapToLeader = cumulative });
        }

        return rebuilt;
    }
}
