/*
 * Holds the calibrated fuel burn and tyre wear for one game, car, track and condition, plus lap,
 * pit-loss and session figures. Averaged folds one more sample into both running means.
 */
namespace Minotra.Domain.Strategy;

public sealed record CalibrationProfile(string GameId, string CarKey, string TrackName, string Condition, float FuelPerLap, float DegPer10Laps, int Samples, float LapSeconds = 0.0f, float BestLapSeconds = 0.0f, float PitLossSeconds = 0.0f, int Sessions = 0, string LastSession = "", string UpdatedUtc = "")
{
    public bool Known => this.Samples > 0 || this.Sessions > 0;

    public static CalibrationProfile Averaged(CalibrationProfile current, float fuelPerLap, float degPer10Laps)
    {
        // Running mean over Samples: 2 samples at fuel 3.0 plus a new 3.6 gives (3.0*2 + 3.6) / 3
        // = 3.2.
        int samples = current.Samples + 1;
        return current with
        {
            FuelPerLap = (current.FuelPerLap * current.Samples + fuelPerLap) / samples,
            DegPer10Laps = (current.DegPer10Laps * current.Samples + degPer10Laps) / samples,
            Samples = samples
        };
    }
}
