namespace Minotra.Desktop.Services;

/// <summary>An engine that downloads and sets itself up on first use, for the settings page's progress bar.</summary>
public interface IInstallProgress
{
    /// <summary>True while the engine downloads or sets itself up.</summary>
    bool IsInstalling { get; }

    /// <summary>Progress from 0 to 1; null while no fraction is known.</summary>
    double? InstallFraction { get; }
}
