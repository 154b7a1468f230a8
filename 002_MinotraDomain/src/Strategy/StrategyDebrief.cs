using System.Collections.Generic;

namespace Minotra.Domain.Strategy;

/// <summary>One call made during the race, as it was given.</summary>
/// <param name="Lap">The lap the call was made at.</param>
/// <param name="Kind">What the call was about.</param>
/// <param name="Message">The advice text.</param>
public sealed record DebriefCall(int Lap, string Kind, string Message);

/// <summary>A pit stop reconstructed from the data.</summary>
/// <param name="Lap">The lap the stop was made on.</param>
/// <param name="LastPitLap">The most recent lap heading into the stop.</param>
/// <param name="LossSeconds">Seconds spent around the stop, against the clean-lap baseline.</param>
public sealed record DebriefStop(int Lap, int LastPitLap, double LossSeconds);

/// <summary>One run of green-flag laps between stops, with its own pace.</summary>
/// <param name="Index">Zero-based position in the race.</param>
/// <param name="FirstLap">The first lap of the run, inclusive.</param>
/// <param name="LastLap">The last lap of the run, inclusive.</param>
/// <param name="AverageSeconds">Average lap time over the clean laps.</param>
/// <param name="BestSeconds">Fastest lap in the run.</param>
/// <param name="CleanLaps">How many laps the averages rest on.</param>
public sealed record DebriefStint(
    int Index, int FirstLap, int LastLap, double AverageSeconds, double BestSeconds, int CleanLaps);

/// <summary>One call replayed against what the data then showed.</summary>
/// <param name="FromLap">The first lap the call covers.</param>
/// <param name="ToLap">The last lap the call covers.</param>
/// <param name="Kind">What the call was about, as the session forecast named it.</param>
/// <param name="Message">The advice text, so the caller can match it back.</param>
/// <param name="Outcome">How it read against the race afterwards.</param>
/// <param name="Verdict">One sentence a commentator could read.</param>
/// <param name="WhatIfDelta">
/// For a held stop: seconds faster the race would have run with the pit taken that lap, or
/// extending the loss out if staying out ran short of fuel. Absent otherwise, and absent
/// when the cost of a stop could not be measured from this race.
/// </param>
public sealed record CallReview(
    int FromLap,
    int ToLap,
    string Kind,
    string Message,
    CallOutcome Outcome,
    string Verdict,
    double? WhatIfDelta);

/// <summary>One lap of the what-if curve: a race with a stop taken on lap <see cref="Lap"/>, against the race as run.</summary>
/// <param name="Lap">Zero-based index of the lap in the replayed data.</param>
/// <param name="DeltaSeconds">Seconds the replayed race ran, against the one as it happened.</param>
/// <param name="OutOfFuel">True if the replayed race ran dry, and would have stood the car.</param>
public sealed record WhatIfPoint(int Lap, double DeltaSeconds, bool OutOfFuel);

/// <summary>
/// What the race the engineer called actually ran to, laid out plainly: the stops it made,
/// the stints between them, and how each call stood up against the laps that followed.
/// </summary>
/// <param name="Stops">The stops the race made.</param>
/// <param name="Stints">The stints between them, in order.</param>
/// <param name="CleanPace">The pace the race ran when the car was healthy, in seconds.</param>
/// <param name="FalloffPerLap">How fast the car slowed per lap near the end, in seconds.</param>
/// <param name="PitLoss">What a stop cost this race, in seconds, read against the two stints each stop separates. Absent when nothing bore it out.</param>
/// <param name="Calls">Each call that had a lap behind it to be judged against, in order.</param>
/// <param name="Notes">Remarks the race itself earned the right to make, such as one stop and nothing else.</param>
public sealed record DebriefResult(
    IReadOnlyList<DebriefStop> Stops,
    IReadOnlyList<DebriefStint> Stints,
    double CleanPace,
    double FalloffPerLap,
    double? PitLoss,
    IReadOnlyList<CallReview> Calls,
    IReadOnlyList<string> Notes);
