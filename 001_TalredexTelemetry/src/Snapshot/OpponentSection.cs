using System.Collections.Generic;

namespace Talredex.Telemetry.Snapshot;

/// <summary>
/// Immutable snapshot of the per-car opponent data. Contains
/// scoring-derived fields for all classified cars plus optional
/// per-car motion, lap times, and sector times.
/// </summary>
public sealed record OpponentSection
{
    public bool IsStale { get; init; }
    public bool BroadcastEnabled { get; init; }

    public List<OpponentEntry> Entries { get; init; } = new();

    /// <summary>
    /// Write opponent fields into the flat snapshot dictionary.
    /// Lap times without a value are omitted.
    /// </summary>
    public void WriteFlat(FlatTelemetrySnapshot s)
    {
        s["OpponentsStale"] = IsStale;
        s["BroadcastEnabled"] = BroadcastEnabled;

        // Keys use the list position i, not e.Index, so the order of Entries decides which O_{i}
        // slot a car gets. With no entries, only the two section flags are written.
        for (int i = 0; i < Entries.Count; i++)
        {
            var e = Entries[i];
            s[$"O_{i}_index"] = e.Index;
            s[$"O_{i}_raceNumber"] = e.RaceNumber;
            s[$"O_{i}_driverName"] = e.DriverName;
            s[$"O_{i}_shortName"] = e.ShortName;
            s[$"O_{i}_carModel"] = e.CarModel;
            s[$"O_{i}_teamName"] = e.TeamName;
            s[$"O_{i}_position"] = e.Position;
            s[$"O_{i}_positionInClass"] = e.PositionInClass;
            s[$"O_{i}_laps"] = e.Laps;
            s[$"O_{i}_gear"] = e.Gear;
            s[$"O_{i}_speedKmh"] = e.SpeedKmh;
            s[$"O_{i}_gapLeader"] = e.GapToLeader;
            s[$"O_{i}_gapPlayer"] = e.GapToPlayer;
            s[$"O_{i}_trackPct"] = e.TrackPositionPercent;
            s[$"O_{i}_pitStatus"] = e.PitStatus;
            s[$"O_{i}_classColor"] = e.ClassColor;
            s[$"O_{i}_isPlayer"] = e.IsPlayer;

            // A null lap time leaves its key unwritten rather than writing a placeholder, so
            // readers must treat a missing key as no time.
            if (e.BestLapTime is { } best)
                s[$"O_{i}_bestLapTime"] = best;
            if (e.LastLapTime is { } last)
                s[$"O_{i}_lastLapTime"] = last;
            if (e.CurrentLapTime is { } current)
                s[$"O_{i}_currentLapTime"] = current;
        }
    }
}
