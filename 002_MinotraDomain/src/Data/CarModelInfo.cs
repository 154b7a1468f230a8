namespace Minotra.Domain.Data;

/// <summary>
/// Represents information about a racing car model.
/// </summary>
public sealed record CarModelInfo(
    string Key,
    string Label,
    string CarId,
    float Capacity,
    float Consumption
);
