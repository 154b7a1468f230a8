namespace Minotra.Domain.Strategy.Brain;

/// <summary>
/// <para xml:lang="en">What the session's precipitation forecast says. <paramref name="InTenMin"/> and
/// <paramref name="InThirtyMin"/> are the forecast samples, <c>-1</c> when the provider did not say for that far
/// ahead; <paramref name="OnSlicks"/> is whether the car is on dry tyres now.</para>
/// </summary>
/// <param name="InTenMin">Forecast sample ten minutes ahead.</param>
/// <param name="InThirtyMin">Forecast sample thirty minutes ahead.</param>
/// <param name="OnSlicks">Whether the car is on dry tyres.</param>
/// <param name="RainingNow">Whether it is raining now.</param>
public sealed record RainForecast(
    int InTenMin = -1,
    int InThirtyMin = -1,
    bool OnSlicks = true,
    bool RainingNow = false)
{
    /// <summary>
    /// <para xml:lang="en">Forecast level from which a sample counts as rain.</para>
    /// </summary>
    public const int Meaningful = 2;

    /// <summary>
    /// <para xml:lang="en">How many minutes ahead rain is forecast to start, <c>null</c> when neither sample
    /// reaches <see cref="Meaningful"/> or when it is already raining.</para>
    /// </summary>
    public int? MinutesAway =>
        RainingNow ? null : InTenMin >= Meaningful ? 10 : InThirtyMin >= Meaningful ? 30 : null;

    /// <summary>
    /// <para xml:lang="en">No weather in view.</para>
    /// </summary>
    public static readonly RainForecast None = new(InTenMin: -1, InThirtyMin: -1, OnSlicks: true, RainingNow: false);
}
