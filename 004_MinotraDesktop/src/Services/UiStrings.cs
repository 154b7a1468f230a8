// Table of named UI texts.
namespace Minotra.Desktop.Services;

/// <summary>Texts of the live extras: the track outline store, the rejoin forecast and the caution advice.</summary>
public static class UiStrings
{
    /// <summary>The folder, under the app root, that holds the learned track outlines.</summary>
    public const string minotra_tracks = "Tracks";
    public const string minotra_trackExtension = ".json";
    public const string minotra_extras = "Live extras: ";
    public const string minotra_trackSave = "Track outline: ";
    public const string minotra_inEllipsis = "… ";
    public const string minotra_needsApproach = "Rejoin prediction runs in race sessions";
    public const string minotra_rejoinUnknown = "Rejoin not known yet";
    public const string minotra_rejoinAhead = " with nobody ahead";
    public const string minotra_cautionFcy = "Full course yellow";
    public const string minotra_cautionVsc = "Virtual safety car";
    public const string minotra_cautionClass = "Class caution";
    public const string minotra_laps = " — timing the caution laps";
    public const string minotra_noPace = "No caution pace measured yet.";
    public const string minotra_learning = "Learning the caution pace.";
    public const string minotra_worthAbout = " — no gain from stopping";
    /// <summary>The plural ending of "stop".</summary>
    public const string minotra_saveStops = "s";
}
