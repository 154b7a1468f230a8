namespace Minotra.Domain.Strategy;

/// <summary>Structured radio advice for rain / drying conditions (this only computes what the
/// grid says right now).</summary>
public sealed record RainWindowAdvice(bool RainForecast, int? BoxLapForWets, int? BoxLapForSlicks, string Message);

public static class WeatherAdvisor
{
    // Default drying model: ~8%/lap base + 0.4%/lap per °C of track temp above 15 °C.
    public const float DryBaseRate = 0.08f;
    public const float DryTempFactorPerC = 0.004f;
    public const float DryThreshold = 0.15f;       // line where full-wets become wrong
    public const float InterThreshold = 0.45f;     // line where intermediates become wrong

    /// <summary>What the radio should say about the current grid weather, given what the
    /// driver is in.</summary>
    public static WeatherAdvice Evaluate(string? weather, bool onWetTyres) => (weather, onWetTyres) switch
    {
        (Lit.RainyWeather, false) => new WeatherAdvice(Lit.SlicksInRainKind, Lit.RainyOnSlicksMessage),
        (Lit.RainyWeather, true) => new(Lit.OnWetsKind, Lit.RainyOnWetsMessage),
        (Lit.DryWeather, true) => new(Lit.OnWetsKind, Lit.DryOnWetsMessage),
        (Lit.DryWeather, false) => new(Lit.DryOnSlicksKind, Lit.DryOnSlicksMessage),
        _ => new(Lit.UnknownWeatherKind, Lit.WeatherUnknownMessage),
    };

    /// <summary>How far we are from the dry line given the estimated rain intensity (0..1,
    /// 1 = torrential) on the CURRENT dry line, and the laps to each threshold.</summary>
    public static DryingAdvice AssessDrying(float rainIntensity, float trackTempC, int lapsSinceRainStopped)
    {
        var level = Math.Clamp(rainIntensity, 0f, 1f);
        if (level <= 0f)
            return new DryingAdvice(0f, 0, 0, Lit.GridDryMessage);
        // The rate always includes the 0.08 base, so it is never zero and the divisions below are
        // safe. Example: 25 °C gives 0.08 + 10 × 0.004 = 0.12 per lap.
        var rate = DryBaseRate + Math.Max(0f, trackTempC - 15f) * DryTempFactorPerC;
        // Level drops by one rate step per lap since the stop and never goes below zero.
        for (var i = 0; i < lapsSinceRainStopped; i++)
            level = Math.Max(0f, level - rate); // approximate drying since the stop
        // Example: level 0.76 at rate 0.12 gives (0.76 − 0.45) / 0.12 = 2.58, rounded up to 3
        // laps. At or below a threshold the count is 0, never null.
        var lapsToInter = level >= InterThreshold ? (int?)Math.Ceiling((level - InterThreshold) / rate) : 0;
        var lapsToDry = level >= DryThreshold ? (int?)Math.Ceiling((level - DryThreshold) / rate) : 0;
        var message = level >= InterThreshold ? Lit.ToIntersAdviceMessage
            : level >= DryThreshold ? Lit.ToFullWetsAdviceMessage
            : Lit.GridDryMessage;
        return new DryingAdvice(level, lapsToInter, lapsToDry, message);
    }

    /// <summary>Turn the track-map forecast (laps until rain starts / stops) into structured
    /// advice. With neither known, the advice carries no rain and no box laps.</summary>
    public static RainWindowAdvice AssessRainWindow(int? lapsUntilRainStarts, int? lapsUntilRainStops, bool onWets, float trackTempC)
    {
        if (lapsUntilRainStarts is null && lapsUntilRainStops is null)
            return new RainWindowAdvice(false, null, null, Lit.RainWindowNone);

        // The safe instruction is box the lap BEFORE the predicted rain starts, at the
        // latest: next lap.
        int? wetsLap = null;
        int? slicksLap = null;
        var parts = new List<string>();
        if (lapsUntilRainStarts is { } up)
        {
            // Box one lap before the rain, but never sooner than next lap. Rain in 3 gives lap 2;
            // rain in 0 or 1 gives lap 1.
            wetsLap = Math.Max(1, up - 1);
            parts.Add($"{Lit.RainIn}{wetsLap}");
        }
        if (lapsUntilRainStops is { } stop)
        {
            // Drying starts from full intensity and runs for the laps until the rain stops. At 15
            // °C with a stop in 2, level is 0.84, and ceil(0.69 / 0.08) = 9 gives slicks on lap
            // 11. A null dry count falls back to one lap after the stop.
            var lapsToDry = AssessDrying(1f, trackTempC, Math.Max(0, stop)).LapsUntilDry;
            slicksLap = stop + (lapsToDry ?? 1);
            parts.Add($"{Lit.RainStops}{slicksLap}");
        }
        var message = parts.Count > 0 ? string.Join(" · ", parts) : Lit.RainClearChanged;
        return new RainWindowAdvice(true, wetsLap, slicksLap, message);
    }
}
