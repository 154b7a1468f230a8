// Table of named car-event details.
namespace Minotra.Desktop.Services;

/// <summary>The contact details <c>CarConditionMonitor</c> writes into <c>CarEvent.Detail</c>.</summary>
public static class Events
{
    public const string Crash = "heavy";
    public const string Hit = "moderate";
    public const string Scrape = "slight";
    /// <summary>A fresh impact with no damage rise.</summary>
    public const string Cut = "impact";
}
