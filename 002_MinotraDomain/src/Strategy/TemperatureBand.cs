/*
 * Maps road temperature in Celsius to a band: below 15 cold, above 25 hot, 15 through 25 inclusive
 * optimal.
 */
namespace Minotra.Domain.Strategy;

public static class TemperatureBand
{
    public const float ColdBelowC = 15.0f;

    public const float HotAboveC = 25.0f;

    public static string Of(float roadTempC)
    {
        if (roadTempC < ColdBelowC)
        {
            return "cold";
        }
        if (roadTempC > HotAboveC)
        {
            return "hot";
        }
        return "optimal";
    }
}
