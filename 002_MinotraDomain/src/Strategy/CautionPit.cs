namespace Minotra.Domain.Strategy;

/// <summary>What pitting under yellow would buy and cost.</summary>
/// <param name="GreenLoss">What a green-flag stop loses for this track/losses configuration.</param>
/// <param name="CautionLoss">What the same stop loses under caution — the field goes slower while you're stopped.</param>
/// <param name="Saving">Seconds gained by pitting now rather than under green.</param>
/// <param name="SpeedRatio">Caution pace as a fraction of green-flag pace.</param>
public sealed record CautionPitEstimate(double GreenLoss, double CautionLoss,
    double Saving, double SpeedRatio);

/// <summary>
/// Whether pitting now is worth it: the green-flag loss scaled by how slowly the field
/// actually goes under caution.
/// </summary>
public static class CautionPit
{
    /// <summary>Null when there's nothing to estimate from (no pace yet in a fresh session).</summary>
    public static CautionPitEstimate? Estimate(double greenLoss, double greenLapSeconds,
        double trackLengthM, double cautionSpeedKmh)
    {
        // Speeds of 5 km/h or less are treated as having no caution pace to go on.
        if (greenLoss <= 0 || greenLapSeconds <= 0 || trackLengthM <= 0 || cautionSpeedKmh <= 5)
            return null;
        // m/s × 3.6 gives km/h: 4000 m in 100 s is 144 km/h; a 72 km/h caution gives ratio 0.5, so
        // a 30 s green loss costs 15 s and saves 15 s.
        var greenKmh = trackLengthM / greenLapSeconds * 3.6;
        // The cap at 1 keeps Saving from going negative; the 0.15 floor keeps CautionLoss at 15 %
        // or more of GreenLoss.
        var speedRatio = Math.Clamp(cautionSpeedKmh / greenKmh, 0.15, 1.0);
        var cautionLoss = greenLoss * speedRatio;
        return new(greenLoss, cautionLoss, greenLoss - cautionLoss, speedRatio);
    }
}

/// <summary>Time-weighted average speed since the current caution began, pit-road time excluded.</summary>
public sealed class CautionPaceTracker
{
    double lastTime = -1;
    double speedSum;
    double seen;

    public string Caution { get; private set; } = string.Empty;
    /// <summary>
    /// No average until 5 s of track time has been sampled.
    /// </summary>
    public double? AverageKmh => seen >= 5 ? speedSum / seen : null;

    /// <param name="caution">The current caution; a changed string means a new caution
    /// segment, and the sample restarts with it.</param>
    public void Update(string caution, double speedKmh, bool inPitLane, double timeSeconds)
    {
        // Runs before the green/pit check, so a return to green also starts a fresh sample.
        if (caution != Caution)
        {
            Caution = caution;
            speedSum = seen = 0;
            lastTime = -1;
        }
        if (caution.Length == 0 || inPitLane)
        {
            lastTime = -1;          // the interval across a pit stop is not track pace
            return;
        }
        if (lastTime >= 0)
        {
            var dt = timeSeconds - lastTime;
            // Gaps of 2 s or more, or a clock that didn't advance, are skipped.
            if (dt is > 0 and < 2) { speedSum += speedKmh * dt; seen += dt; }
        }
        lastTime = timeSeconds;
    }
}
