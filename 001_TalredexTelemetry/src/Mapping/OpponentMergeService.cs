/*
 * Builds the opponent list for a telemetry snapshot from several sim sources: ACC broadcast cars
 * joined with shared-memory rows, R3E, LMU, rF2 and EVO. Each Merge method turns one source's car
 * records into OpponentEntry records, and the dictionary overloads first unpack flat key/value
 * telemetry into typed records and then delegate. Every path ends in Finish, which may assign
 * class colours, then fills missing car ids and class positions, then passes each entry through
 * SnapshotMapper.SanitizeEntry. ACC also estimates gaps from spline position and speed, and R3E
 * sums per-car front deltas into leader and player gaps. Entries are records changed with `with`
 * copies, so the helpers replace list slots instead of mutating entries.
 */
using System.Globalization;
using Talredex.Telemetry.Acc;
using Talredex.Telemetry.SharedMemory;
using Talredex.Telemetry.SharedMemory.Structs;
using Talredex.Telemetry.Snapshot;

namespace Talredex.Telemetry.Mapping;

/// <summary>
/// Pure opponent builders: ACC broadcast cars merged with shared memory,
/// R3E, LMU, rF2 and EVO sources.
/// </summary>
public sealed class OpponentMergeService
{
    /// <summary>
    /// ACC: broadcast car list merged with shared-memory positions, matched by
    /// garage id and otherwise by shared-memory index. Without broadcast cars,
    /// the shared-memory entries alone are used.
    /// </summary>
    public OpponentSection MergeAcc(
        IReadOnlyList<CarEntry> broadcastCars,
        Dictionary<string, object>? mmf,
        int playerCarId,
        float trackLengthM)
    {
        List<OpponentEntry> entries = [];
        object? rawEntries;
        // A missing dictionary, a missing "entries" key or a value of another type all produce an
        // empty row list. That keeps both loops below safe to run.
        List<Dictionary<string, object>>? mmfEntries =
            mmf is not null && mmf.TryGetValue("entries", out rawEntries)
                ? rawEntries as List<Dictionary<string, object>>
                : null;
        mmfEntries ??= [];

        // Two lookup tables map shared-memory positions to cars: one keyed by the row's garage
        // "carId" and one keyed by the row's slot "index". When two rows share a key, the later
        // row overwrites the earlier one.
        Dictionary<int, (float X, float Y, float Z)> byGarage = [];
        Dictionary<int, (float X, float Y, float Z)> byMmfIndex = [];
        foreach (Dictionary<string, object> row in mmfEntries)
        {
            // A row with no "index" gets -1, so it is left out of the slot table but can still be
            // found by its garage id.
            int idx = row.TryGetValue("index", out object? iv) ? Convert.ToInt32(iv) : -1;
            float pos_x = GetF(row, "posX"),
                pos_y = GetF(row, "posY"),
                pos_z = GetF(row, "posZ");
            // The garage id counts only when it is stored as a boxed int and is not negative. Any
            // other type leaves the row reachable by slot index alone.
            if (row.TryGetValue("carId", out object? cv) && cv is int garage && garage >= 0)
                byGarage[garage] = (pos_x, pos_y, pos_z);
            if (idx >= 0)
                byMmfIndex[idx] = (pos_x, pos_y, pos_z);
        }

        // Cars with a negative race position sort to the end via int.MaxValue, so the list is
        // built in race order with unplaced cars last.
        foreach (CarEntry car in broadcastCars.OrderBy(c => c.Position >= 0 ? c.Position : int.MaxValue).ToList())
        {
            if (car.CarIndex == playerCarId)
                continue; // player is not an opponent

            // The garage-id table is tried first. Only when it has no match is the broadcast
            // CarIndex looked up as a shared-memory slot. When neither matches, the position stays
            // at 0,0,0.
            bool posKnown = byGarage.TryGetValue(car.CarIndex, out (float X, float Y, float Z) pos)
                || byMmfIndex.TryGetValue(car.CarIndex, out pos);

            // Each non-positive broadcast value is turned into 0 or null rather than passed on.
            // HasGameTiming is set only when a positive leader delta exists, and that flag later
            // stops ComputeDerivations from overwriting the gap.
            entries.Add(new OpponentEntry
            {
                Index = car.CarIndex,
                CarId = car.CarIndex,
                RaceNumber = car.RaceNumber,
                DriverName = $"{car.DriverName} {car.DriverSurname}".Trim(),
                ShortName = car.ShortName,
                CarModel = car.CarModel,
                TeamName = car.TeamName,
                Position = car.Position > 0 ? car.Position : 0,
                Laps = car.CompletedLaps,
                Gear = car.Gear,
                SpeedKmh = car.SpeedKmh,
                // the broadcast spline position is the lap fraction (0-1)
                TrackPositionPercent = car.SplinePosition > 0 ? car.SplinePosition * 100f : 0f,
                PitStatus = car.PitStatus,
                GapToLeader = car.DeltaMs > 0 ? car.DeltaMs / 1000f : 0f,
                HasGameTiming = car.DeltaMs > 0,
                BestLapTime = car.BestLapTime > 0 ? car.BestLapTime : null,
                LastLapTime = car.LastLapTime > 0 ? car.LastLapTime : null,
                CurrentLapTime = car.CurrentLapTime > 0 ? car.CurrentLapTime : null,
                PosX = posKnown ? pos.X : 0f,
                PosY = posKnown ? pos.Y : 0f,
                PosZ = posKnown ? pos.Z : 0f,
                IsPlayer = false
            });
        }

        // This fallback runs when no broadcast car produced an entry: either the broadcast list
        // was empty or it held only the player.
        if (entries.Count == 0)
        {
            foreach (Dictionary<string, object> row in mmfEntries)
            {
                int idx = row.TryGetValue("index", out object? iv) ? Convert.ToInt32(iv) : -1;
                // The row's identity is its garage id when valid and otherwise its slot index.
                // That identity is compared with playerCarId so the player's own row is skipped
                // here too.
                int rowCarId = row.TryGetValue("carId", out object? cv) && cv is int garage && garage >= 0 ? garage : idx;
                if (rowCarId == playerCarId)
                    continue;
                // Positions are handed out in row order (1, 2, 3...) because shared memory gives
                // no race order here. With no names available, each driver is called "Car".
                entries.Add(new OpponentEntry
                {
                    Index = idx,
                    DriverName = "Car",
                    CarModel = "",
                    Position = entries.Count + 1,
                    TrackPositionPercent = GetF(row, "trackPct") is var tp && tp > 0f ? tp : 0f,
                    PosX = GetF(row, "posX"),
                    PosY = GetF(row, "posY"),
                    PosZ = GetF(row, "posZ")
                });
            }
        }

        // Derivations run before Finish because they only fill gaps the game did not supply. A
        // non-positive track length makes them do nothing.
        ComputeDerivations(entries, trackLengthM);
        // BroadcastEnabled reflects whether any broadcast cars came in. It stays true even if the
        // only broadcast car was the player, which sends control into the shared-memory fallback
        // above.
        return Finish(entries, broadcastEnabled: broadcastCars.Count > 0, classify: false);
    }

    /// <summary>R3E: LapDistanceFraction gives position; map to driver elements.</summary>
    public OpponentSection MergeR3e(IReadOnlyList<R3eDriverEntry> drivers)
    {
        List<OpponentEntry> entries = [];
        foreach (R3eDriverEntry d in drivers)
        {
            // Slots without a name or without a positive place are dropped. Empty or unplaced R3E
            // slots therefore never become entries.
            if (string.IsNullOrEmpty(d.Name) || d.Place <= 0)
                continue;
            // Per-sector and lap times come from cumulative arrays, and element 2 is the full lap.
            // CarSpeed is multiplied by 3.6, converting m/s to km/h. A missing class name makes
            // CarModel fall back to the car name.
            entries.Add(new OpponentEntry
            {
                Index = d.Index,
                CarId = d.SlotId,
                DriverName = d.Name,
                RaceNumber = d.CarNumber,
                Position = d.Place,
                PositionInClass = d.PlaceClass,
                Laps = d.CompletedLaps,
                GapToAhead = d.TimeDeltaFront >= 0 ? d.TimeDeltaFront : 0f,
                HasGameTiming = true,
                SpeedKmh = d.CarSpeed * 3.6f,
                PitStatus = d.InPitlane == 1 ? "pitlane" : "track",
                CarModel = d.ClassName.Length > 0 ? d.ClassName : d.CarName,
                ClassName = d.ClassName,
                Stops = d.NumPitstops >= 0 ? d.NumPitstops : -1,
                LastSectors = SplitCumulative(d.SectorTimePreviousSelf),
                BestSectors = SplitCumulative(d.SectorTimeBestSelf),
                TrackPositionPercent = d.LapDistanceFraction * 100f,
                CurrentLapTime = LapOrNull(d.LapTimeCurrentSelf),
                LastLapTime = LapOrNull(d.SectorTimePreviousSelf.Length > 2 ? d.SectorTimePreviousSelf[2] : 0f),
                BestLapTime = LapOrNull(d.SectorTimeBestSelf.Length > 2 ? d.SectorTimeBestSelf[2] : 0f),
                IsPlayer = d.IsPlayer,
                PosX = d.PosX,
                PosY = d.PosY,
                PosZ = d.PosZ,
                Heading = d.Yaw is float yaw ? R3eDriverParser.HeadingFromYaw(yaw) : null
            });
        }
        // Leader and player gaps must be derived before Finish, because they depend on GapToAhead,
        // which is filled above from TimeDeltaFront.
        R3eRaceGaps(entries);
        return Finish(entries, broadcastEnabled: true, classify: true);
    }

    /// <summary>
    /// Race-leader gaps from R3E per-car deltas: each car's TimeDeltaFront
    /// accumulates down the field (P1 0 -> last = full gap); GapToPlayer is
    /// derived when the player is in the list.
    /// </summary>
    internal static void R3eRaceGaps(List<OpponentEntry> entries)
    {
        // Each entry is paired with its original list slot, so entries can be replaced in place
        // after sorting by race position. Unplaced entries are left out and keep their
        // GapToLeader.
        List<(OpponentEntry Entry, int I)> ordered = entries
            .Select((e, i) => (e, i))
            .Where(t => t.Item1.Position > 0)
            .OrderBy(t => t.Item1.Position)
            .ToList();
        // The running sum is the leader gap. With P2 at 1.5 s behind P1 and P3 at 2.0 s behind P2,
        // the leader gaps become 0, 1.5 and 3.5. Negative front deltas count as 0.
        float acc = 0f;
        foreach ((OpponentEntry entry, int i) in ordered)
        {
            if (entry.Position > 1)
                acc += Math.Max(0f, entry.GapToAhead);
            entries[i] = entry with { GapToLeader = entry.Position == 1 ? 0f : acc };
        }
        OpponentEntry? player = entries.FirstOrDefault(e => e.IsPlayer);
        if (player is null)
            return;
        // GapToPlayer is the difference of leader gaps, so cars ahead of the player are negative.
        // In the example above, with the player at P2, the results are -1.5, 0 and 2.0. Unplaced
        // entries get a value from whatever GapToLeader they already had.
        for (int i = 0; i < entries.Count; i++)
            entries[i] = entries[i] with
            {
                GapToPlayer = entries[i].GapToLeader - player.GapToLeader
            };
    }

    /// <summary>Sector cumulative (S1, S1+S2, lap) -> per-sector array; null when unknown.</summary>
    internal static float[] SplitCumulative(IReadOnlyList<float> c)
    {
        // All three cumulative times must be positive and strictly increasing, otherwise the
        // result is null. For example, 30, 65, 100 becomes 30, 35, 35.
        if (c.Count < 3 || c[0] <= 0f || c[1] <= c[0] || c[2] <= c[1])
            return null!;
        return [c[0], c[1] - c[0], c[2] - c[1]];
    }

    /// <summary>Dict adapter -- collects the driver list then delegates.</summary>
    public OpponentSection MergeR3e(Dictionary<string, object> values)
    {
        // Up to 128 DriverData slots are probed. A slot counts only when its "_Name" key exists,
        // so gaps in the numbering are allowed and Index stays the slot number.
        List<R3eDriverEntry> drivers = [];
        const int maxCars = 128;
        for (int i = 0; i < maxCars; i++)
        {
            string prefix = $"DriverData[{i}]";
            if (!values.ContainsKey(prefix + "_Name"))
                continue;
            // Only S3, the lap time, is filled in the sector arrays, and S1 and S2 stay 0.
            // SplitCumulative therefore returns null per-sector splits, while last and best lap
            // still come from element 2.
            drivers.Add(new R3eDriverEntry
            {
                Index = i,
                Name = GetStr(values, prefix + "_Name"),
                CarNumber = GetInt(values, prefix + "_CarNumber"),
                Place = GetInt(values, prefix + "_Place"),
                PlaceClass = GetInt(values, prefix + "_PlaceClass"),
                CompletedLaps = GetInt(values, prefix + "_CompletedLaps"),
                TimeDeltaFront = GetF(values, prefix + "_TimeDeltaFront"),
                TimeDeltaBehind = GetF(values, prefix + "_TimeDeltaBehind"),
                CarSpeed = GetF(values, prefix + "_CarSpeed"),
                InPitlane = GetInt(values, prefix + "_InPitlane"),
                ClassName = GetStr(values, prefix + "_ClassName"),
                LapDistanceFraction = GetF(values, prefix + "_LapDistanceFraction"),
                LapTimeCurrentSelf = GetF(values, prefix + "_LapTimeCurrentSelf"),
                SectorTimePreviousSelf = new[]
                {
                    0f, 0f, GetF(values, prefix + "_SectorPrevious_S3")
                },
                SectorTimeBestSelf = new[]
                {
                    0f, 0f, GetF(values, prefix + "_SectorBest_S3")
                },
                PosX = GetF(values, prefix + "_Position_X"),
                PosY = GetF(values, prefix + "_Position_Y"),
                PosZ = GetF(values, prefix + "_Position_Z")
            });
        }
        return MergeR3e(drivers);
    }

    /// <summary>
    /// A non-positive time means no lap is recorded, so it maps to null instead of 0.
    /// </summary>
    private static float? LapOrNull(float seconds) => seconds > 0f ? seconds : null;

    /// <summary>
    /// LMU scoring shared memory: the vehicle list doubles as the opponent view.
    /// </summary>
    public OpponentSection MergeLmu(LmuScoring scoring)
    {
        List<OpponentEntry> entries = [];
        // Lap distance is stored by vehicle Index so the percentage pass below can find it after
        // entries are built. A duplicate Index keeps the last vehicle's distance.
        Dictionary<int, double> lapDist = [];
        // With no better source, track length is the largest lap distance of any vehicle. That car
        // then reads as 100 percent.
        double trackLen = 0;
        foreach (LmuVehicleScoring v in scoring.Vehicles)
        {
            trackLen = Math.Max(trackLen, v.LapDist);
            lapDist[v.Index] = v.LapDist;
            // CarFlags.FromLmu is called twice with the same arguments: once to test for None,
            // which gives an empty string, and once to take the flag's name.
            entries.Add(new OpponentEntry
            {
                Index = v.Index,
                CarId = v.Id,
                DriverName = v.DriverName,
                TeamName = v.VehicleName,
                CarModel = v.VehicleClass,
                ClassName = v.VehicleClass,
                Flag = CarFlags.FromLmu(v.FinishStatus, v.Flag, v.UnderYellow, v.NumPenalties) is CarFlag.None ? ""
                    : CarFlags.FromLmu(v.FinishStatus, v.Flag, v.UnderYellow, v.NumPenalties).ToString(),
                Stops = v.NumPitstops >= 0 ? v.NumPitstops : -1,
                LastSectors = SplitCumulative(new[]
                {
                    (float)v.LastSector1, (float)v.LastSector2, (float)v.LastLapTime
                }),
                BestSectors = SplitCumulative(new[]
                {
                    (float)v.BestSector1, (float)v.BestSector2, (float)v.BestLapTime
                }),
                Position = v.Place,
                Laps = v.TotalLaps,
                GapToLeader = (float)v.TimeBehindLeader,
                GapToAhead = (float)v.TimeBehindNext,
                HasGameTiming = true,
                LastLapTime = v.LastLapTime > 0 ? (float)v.LastLapTime : null,
                BestLapTime = v.BestLapTime > 0 ? (float)v.BestLapTime : null,
                PitStatus = v.InPits ? "pitlane" : "track",
                IsPlayer = v.IsPlayer,
                PosX = (float)v.PosX,
                PosY = (float)v.PosY,
                PosZ = (float)v.PosZ
            });
        }
        // Prefer the track length from Info over the largest vehicle lap distance.
        if (scoring.Info.LapDistM is > 500 and < 30000)
            trackLen = scoring.Info.LapDistM;
        // A length in the 500-30000 m range from Info replaces the estimate. For example, a
        // lapDist of 2600 on a 5200 m track gives 50.0 percent, rounded to one decimal and capped
        // at 100.
        if (trackLen > 0)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                double l = lapDist[entries[i].Index];
                // A vehicle with zero or negative lap distance keeps its default
                // TrackPositionPercent.
                if (l <= 0) continue;
                entries[i] = entries[i] with
                {
                    TrackPositionPercent = (float)Math.Min(Math.Round(l / trackLen * 100.0, 1), 100.0)
                };
            }
        }
        return Finish(entries, broadcastEnabled: true, classify: true);
    }

    /// <summary>Dict adapter -- collects the vehicle list.</summary>
    public OpponentSection MergeLmu(Dictionary<string, object> values)
    {
        // The vehicle count comes from "S_numVehicles", and the loop is also capped at 104 slots.
        // A missing count means no vehicles at all.
        int numVehicles = values.TryGetValue("S_numVehicles", out object? nv) ? Convert.ToInt32(nv) : 0;
        List<LmuVehicleScoring> vehicles = [];
        for (int i = 0; i < numVehicles && i < 104; i++)
        {
            string prefix = $"V{i}";
            string name = GetStr(values, prefix + "_name");
            // Unnamed slots are skipped, except slot 0.
            if (string.IsNullOrEmpty(name) && i > 0)
                continue;
            // Place and TotalLaps are cast to byte and short. Sector fields are not read here, so
            // SplitCumulative gives null sectors for these vehicles.
            vehicles.Add(new LmuVehicleScoring
            {
                Index = i,
                VehicleName = name,
                DriverName = GetStr(values, prefix + "_driver"),
                VehicleClass = GetStr(values, prefix + "_vehicleClass"),
                Place = (byte)GetInt(values, prefix + "_place"),
                TotalLaps = (short)GetInt(values, prefix + "_totalLaps"),
                TimeBehindLeader = GetF(values, prefix + "_timeBehindLeader"),
                TimeBehindNext = GetF(values, prefix + "_timeBehindNext"),
                InPits = GetInt(values, prefix + "_inPits") == 1,
                IsPlayer = GetInt(values, prefix + "_isPlayer") == 1,
                PosX = GetF(values, prefix + "_posX"),
                PosY = GetF(values, prefix + "_posY"),
                PosZ = GetF(values, prefix + "_posZ"),
                LastLapTime = GetF(values, prefix + "_lastLapTime"),
                BestLapTime = GetF(values, prefix + "_bestLapTime"),
                LapDist = GetF(values, prefix + "_lapDist")
            });
        }
        // Info is not populated here, so track length falls back to the largest vehicle lap
        // distance unless the default Info already lies in the 500-30000 range.
        return MergeLmu(new LmuScoring { Vehicles = vehicles });
    }

    /// <summary>rF2: entry dicts carry index, name, laps, place, player and pit flags, and position.</summary>
    public OpponentSection MergeRf2(Dictionary<string, object> values)
    {
        List<OpponentEntry> entries = [];
        object? rawEntries;
        if (values.TryGetValue("entries", out rawEntries))
        {
            List<Dictionary<string, object>>? list = rawEntries as List<Dictionary<string, object>>;
            // A value under "entries" that is not a list of dictionaries is ignored, leaving an
            // empty section.
            if (list is not null)
                foreach (Dictionary<string, object> e in list)
                    entries.Add(new OpponentEntry
                    {
                        Index = Convert.ToInt32(e.GetValueOrDefault("index") ?? 0),
                        DriverName = e.GetValueOrDefault("name") as string ?? "",
                        Laps = Convert.ToInt32(e.GetValueOrDefault("laps") ?? 0),
                        Position = Convert.ToInt32(e.GetValueOrDefault("place") ?? 0),
                        PitStatus = e.GetValueOrDefault("inPits") is true ? "pitlane" : "track",
                        IsPlayer = e.GetValueOrDefault("isPlayer") is true,
                        PosX = GetF(e, "posX"),
                        PosY = GetF(e, "posY"),
                        PosZ = GetF(e, "posZ")
                    });
        }
        return Finish(entries, broadcastEnabled: true, classify: false);
    }

    /// <summary>
    /// Maps EVO car positions to entries with only the X and Z coordinates set, so PosY keeps its
    /// default. Npos is a lap fraction scaled to percent, and non-positive values become 0.
    /// </summary>
    public OpponentSection MergeEvo(IReadOnlyList<CarPosition> cars)
    {
        List<OpponentEntry> entries = new(cars.Count);
        foreach (CarPosition c in cars)
            entries.Add(new OpponentEntry
            {
                Index = c.Id,
                CarId = c.Id,
                DriverName = c.Name,
                Position = c.Place,
                PitStatus = c.InPits ? "pitlane" : "track",
                TrackPositionPercent = c.Npos > 0 ? c.Npos * 100f : 0,
                IsPlayer = c.IsPlayer,
                PosX = c.X,
                PosZ = c.Z
            });
        return Finish(entries, broadcastEnabled: true, classify: false);
    }

    /// <summary>
    /// Shared last step of every merge. The order is colours (only when classify is set), then ids
    /// and class positions, then sanitising. Sanitising comes last, after both fill steps.
    /// </summary>
    private static OpponentSection Finish(List<OpponentEntry> entries, bool broadcastEnabled, bool classify)
    {
        if (classify)
            ClassifyColors(entries);
        FillIdsAndClassPositions(entries);
        for (int i = 0; i < entries.Count; i++)
            entries[i] = SnapshotMapper.SanitizeEntry(entries[i]);
        return new OpponentSection { BroadcastEnabled = broadcastEnabled, Entries = entries };
    }

    /// <summary>
    /// A negative CarId falls back to the index. Class positions are numbered
    /// per class by race position when the source gave none -- only when every
    /// entry has a class name.
    /// </summary>
    internal static void FillIdsAndClassPositions(List<OpponentEntry> entries)
    {
        // A negative CarId is replaced by the entry's Index, so every entry leaves here with some
        // identifier.
        for (int i = 0; i < entries.Count; i++)
            if (entries[i].CarId < 0)
                entries[i] = entries[i] with { CarId = entries[i].Index };

        // Class positions are derived only when some entry lacks one and every entry has a class
        // name. A single entry without a class name blocks the whole step.
        if (entries.All(e => e.PositionInClass > 0) || entries.Any(e => e.ClassName.Length == 0))
            return;
        // Unplaced entries are left out. The rest are grouped by class name and ranked by race
        // position within each group.
        foreach (IGrouping<string, (OpponentEntry E, int I)> group in entries
                     .Select((e, i) => (E: e, I: i))
                     .Where(t => t.E.Position > 0)
                     .GroupBy(t => t.E.ClassName))
        {
            int rank = 1;
            foreach ((OpponentEntry entry, int i) in group.OrderBy(t => t.E.Position))
            {
                // An existing positive class position is kept but still uses up a rank. For
                // example, class A at P1 and P3 with class B at P2 gives A ranks 1 and 2 and B
                // rank 1.
                if (entry.PositionInClass <= 0)
                    entries[i] = entry with { PositionInClass = rank++ };
                else
                    rank++;
            }
        }
    }

    /// <summary>
    /// GapAhead + GapToLeader estimate from spline + broadcast speed.
    /// Broadcast supplies TrackPositionPercent and SpeedKmh but not ACC's
    /// GapToLeader/AheadClosingSpeed.
    /// Estimate GapAhead from spline delta x lap length / speed to the car
    /// ahead, GapToLeader from the spline delta to the car furthest round the
    /// lap. Leader gets 0; preserve game values.
    /// </summary>
    public static void ComputeDerivations(List<OpponentEntry> entries, float trackLengthM)
    {
        if (entries.Count == 0 || trackLengthM <= 0f)
            return;

        // Race order decides which car is "ahead". Entries without a positive position are not
        // considered.
        List<OpponentEntry> ordered = entries.Where(e => e.Position > 0).OrderBy(e => e.Position).ToList();

        for (int i = 0; i < ordered.Count; i++)
        {
            OpponentEntry e = ordered[i];
            // An existing gap or a game timing flag is kept as it is. The race leader is set to 0.
            if (e.GapToAhead > 0f || e.HasGameTiming) continue;
            if (i == 0) { entries[entries.IndexOf(e)] = e with { GapToAhead = 0f }; continue; }
            OpponentEntry ahead = ordered[i - 1];
            // An estimate needs both spline positions to be positive and the car to be moving
            // above 1 km/h, which avoids dividing by a near-zero speed.
            if (e.TrackPositionPercent <= 0f || ahead.TrackPositionPercent <= 0f) continue;
            if (e.SpeedKmh <= 1f) continue;
            // spline delta -> fraction of a lap, handling wrap across start/finish
            double deltaFraction = (ahead.TrackPositionPercent - e.TrackPositionPercent) / 100.0;
            // Wrapping adds a full lap when the car ahead has crossed the line. Ahead at 10
            // percent and this car at 95 percent gives -0.85 + 1 = 0.15 of a lap.
            if (deltaFraction < 0) deltaFraction += 1.0;
            double metres = deltaFraction * trackLengthM;
            double speedMs = e.SpeedKmh / 3.6;
            // Distance divided by own speed. For 0.15 of a 5000 m lap, that is 750 m at 180 km/h,
            // which is 50 m/s, giving 15 s.
            float gapToAhead = (float)(metres / speedMs);
            // The slot is found with IndexOf, which uses record equality. The ordered list still
            // holds the values from before this loop, so "ahead" is never an estimated copy.
            entries[entries.IndexOf(e)] = e with { GapToAhead = gapToAhead };
        }

        // GapToLeader: spline distance behind the car furthest round the lap
        OpponentEntry? leader = entries
            .Where(e => e.TrackPositionPercent > 0f)
            .OrderByDescending(e => e.TrackPositionPercent)
            .FirstOrDefault();
        // The reference car here is the one furthest round the current lap, not the race leader.
        // The same wrap rule and speed division as above apply.
        if (leader is null) return;
        for (int i = 0; i < entries.Count; i++)
        {
            OpponentEntry e = entries[i];
            // As above, a positive game gap or timing flag blocks the estimate. The reference car
            // itself gets a delta of 0, which means a gap of 0.
            if (e.GapToLeader > 0f || e.HasGameTiming) continue; // game/timing value wins
            if (e.TrackPositionPercent <= 0f || e.SpeedKmh <= 1f) continue;
            double deltaFraction = (leader.TrackPositionPercent - e.TrackPositionPercent) / 100.0;
            if (deltaFraction < 0) deltaFraction += 1.0;
            double metres = deltaFraction * trackLengthM;
            double speedMs = e.SpeedKmh / 3.6;
            float gapToLeader = (float)(metres / speedMs);
            entries[i] = e with { GapToLeader = gapToLeader };
        }
    }

    public static void ClassifyColors(List<OpponentEntry> entries)
    {
        // Colours depend only on CarModel. MergeR3e sets CarModel to the class name when one
        // exists, and MergeLmu always uses the vehicle class.
        for (int i = 0; i < entries.Count; i++)
            entries[i] = entries[i] with { ClassColor = ClassColorFor(entries[i].CarModel) };
    }

    private static string ClassColorFor(string model)
    {
        // Matching ignores case and checks substrings in a fixed order, so the first hit wins. A
        // model with both "gt3" and "cup" gets the GT3 colour.
        string m = model.ToLowerInvariant();
        if (m.Contains("gt3")) return "#FFA500"; // orange
        if (m.Contains("gt4")) return "#00CED1"; // teal
        if (m.Contains("gt2")) return "#7B68EE"; // slate blue
        if (m.Contains("cup")) return "#FFD700"; // gold
        if (m.Contains("tcx")) return "#FF69B4"; // pink
        return "#9E9E9E"; // grey
    }

    /// <summary>Build the engine-shaped dict ACC MMF reader expects from an AccGraphics struct.</summary>
    public static Dictionary<string, object> BuildAccGraphicsDict(AccGraphics acc)
    {
        // Graphics fields are copied under fixed keys. The "entries" list below is the one
        // MergeAcc reads back.
        Dictionary<string, object> d = new()
        {
            ["activeCars"] = acc.ActiveCars,
            ["playerCarId"] = acc.PlayerCarID,
            ["completedLaps"] = acc.CompletedLaps,
            ["totalLaps"] = acc.NumberOfLaps,
            ["playerPosition"] = acc.Position,
            ["tyreCompound"] = acc.TyreCompound,
            ["sessionTimeLeft"] = acc.SessionTimeLeft,
            ["trackPos"] = acc.NormalizedCarPosition,
            ["penaltyTime"] = acc.PenaltyTime,
            ["fuelEstLaps"] = acc.FuelEstimatedLaps,
            ["usedFuel"] = acc.UsedFuel,
            ["fuelPerLap"] = acc.FuelXLap,
            ["windSpeed"] = acc.WindSpeed,
            ["windDirection"] = acc.WindDirection,
            ["rainTyres"] = acc.RainTyres,
            ["trackStatus"] = acc.TrackStatus,
            ["gapAhead"] = acc.GapAhead,
            ["gapBehind"] = acc.GapBehind,
            ["clock"] = acc.Clock
        };
        List<Dictionary<string, object>> entries = [];
        if (acc.CarCoordinates is not null)
            for (int i = 0; i < acc.CarCoordinates.Length; i++)
            {
                AccCoordinates c = acc.CarCoordinates[i];
                // A slot with all three coordinates within 0.1 of zero counts as empty and is
                // skipped. Because of this, "index" values can have gaps.
                if (Math.Abs(c.X) < 0.1f && Math.Abs(c.Y) < 0.1f && Math.Abs(c.Z) < 0.1f)
                    continue;
                entries.Add(new Dictionary<string, object>
                {
                    ["posX"] = c.X, ["posY"] = c.Y, ["posZ"] = c.Z,
                    ["index"] = i,
                    ["carId"] = acc.CarIDs is not null && acc.CarIDs.Length > 0 && acc.CarIDs.Length > i ? acc.CarIDs[i] : i
                });
            }
        d["entries"] = entries;
        // "_count" is the number of kept coordinate rows. It can differ from activeCars.
        d["_count"] = entries.Count;
        return d;
    }

    public static float GetF(Dictionary<string, object> d, string key)
    {
        // A missing key, a null value or a value that cannot be converted all give 0f, so callers
        // never need to handle an exception.
        if (!d.TryGetValue(key, out object? v) || v is null)
            return 0f;
        try
        {
            return Convert.ToSingle(v);
        }
        catch
        {
            return 0f;
        }
    }

    private static int GetInt(Dictionary<string, object> d, string key)
    {
        if (!d.TryGetValue(key, out object? v) || v is null)
            return 0;
        try
        {
            // The same fallback rule applies: missing, null or unconvertible values give 0. Values
            // outside the int range also end up as 0 through the catch.
            return Convert.ToInt32(v);
        }
        catch
        {
            return 0;
        }
    }

    private static string GetStr(Dictionary<string, object> d, string key)
    {
        if (!d.TryGetValue(key, out object? v) || v is null)
            return "";
        if (v is string s)
            return s;
        try
        {
            // Non-string values are formatted with the invariant culture, so numbers do not change
            // with the machine's locale. A missing or null value gives an empty string.
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }
        catch
        {
            return "";
        }
    }
}
