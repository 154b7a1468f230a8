namespace Minotra.Desktop.Services;

/// <summary>
/// Live driver panel: how many clean laps, progress over the session, most-improved and weakest
/// corners, and the last lap against the reference. Built from lap rows that are already on
/// screen, so it never touches the database or the hot path. Pure: data in, words out.
/// </summary>
public sealed record CoachProgress(
    int CleanLaps,
    float FirstS,
    float BestS,
    float LastThreeAvgS,
    float SpreadS,
    CoachCorner? MostImproved,
    float MostImprovedS,
    CoachCorner? Weakest,
    float WeakestS)
{
    public string Facts
    {
        get
        {
            // Gain is first minus best, so 92.500 then 91.800 prints +0.700s; a zero difference
            // prints +0.000, because the negative format only applies below zero.
            var first = $"{CleanLaps} clean laps, first {FirstS:0.000}s, best {BestS:0.000}s ({FirstS - BestS:+0.000;-0.000}s), last three ~{LastThreeAvgS - BestS:+0.000;-0.000}s off it, spread {SpreadS:0.000}s. ";
            // A null corner drops its whole sentence instead of printing a blank number.
            var improved = MostImproved == null ? "" : $"Most improved: corner {MostImproved.Number} by {MostImprovedS:0.000}s. ";
            var weakest = Weakest == null ? "" : $"Weakest now: corner {Weakest.Number} at {WeakestS:0.000}s a lap.";
            return first + improved + weakest + " Use none of it unless asked.";
        }
    }
}
