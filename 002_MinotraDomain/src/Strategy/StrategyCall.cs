namespace Minotra.Domain.Strategy;

/// <summary>
/// A strategy call: its kind and the message shown for it.
/// </summary>
public sealed record StrategyCall(string Kind, string Message);

/// <summary>
/// Weather advice: its level and the message shown for it.
/// </summary>
public sealed record WeatherAdvice(string Level, string Message);

/// <summary>
/// Track-drying advice: current water level, laps until intermediates and
/// slicks become viable, and the recommended compound.
/// </summary>
public sealed record DryingAdvice(
    float WaterLevel,
    int? LapsUntilInter,
    int? LapsUntilDry,
    string RecommendedCompound);
