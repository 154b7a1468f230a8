namespace Minotra.Domain.Strategy;

/// <summary>Labels of the plan confidence bands.</summary>
public static class ConfidenceLabels
{
    /// <summary>Most inputs measured.</summary>
    public const string High = "High";

    /// <summary>Some inputs measured.</summary>
    public const string Medium = "Medium";

    /// <summary>Few inputs measured.</summary>
    public const string Low = "Low";
}
