/*
 * Holds the view state for recording one mood's voice clip: the mood, its script and speaking
 * hint, plus recording status, live input level and whether a clip exists. Each settable property
 * goes through the ObservableObject Set helper so bound views update. IsRecording also raises
 * RecordButtonText, because that label is derived from it. The static HintFor and ScriptFor map a
 * ClinicianRole mood to localized text, with a default for any unmatched mood, and Roles lists the
 * Dry and Elevated reads.
 */
using System;

namespace Minotra.Desktop.ViewModels;

/// <summary>A single mood to record: shows its script, captures the clip.</summary>
public sealed class VoiceRecordingRow : ObservableObject
{
    private bool _isRecording;
    /// <summary>
    /// Starts empty rather than null, so a binding shows blank text before any status is set.
    /// </summary>
    private string _status = string.Empty;
    private bool _hasClip;
    private double _level;

    /// <summary>
    /// The script is taken as given; ScriptFor is not called here, so callers pick the line.
    /// </summary>
    public VoiceRecordingRow(string mood, string script, string hint = "")
    {
        Mood = mood;
        Script = script;
        // An empty hint, which is the default, falls back to HintFor(mood), so a mood outside the
        // switch gets the generic Gmr_0005 cue.
        Hint = hint.Length > 0 ? hint : HintFor(mood);
    }

    /// <summary>How the speaker is told to sound.</summary>
    public string Hint { get; }

    /// <summary>The cue for a mood: what to produce.</summary>
    public static string HintFor(string mood) => mood switch
    {
        Minotra.Domain.Audio.ClinicianRole.Dry => Localized.VoiceRechint_Sounding_in_low_energy_flat,
        Minotra.Domain.Audio.ClinicianRole.Elevated => Localized.VoiceRechint_Quicker_and_brighter_voiced,
        Minotra.Domain.Audio.ClinicianRole.Normal => Localized.VoiceRececture_You_are_ready_for_hint_neutral_and,
        Minotra.Domain.Audio.ClinicianRole.Patient => Localized.VoiceRececture_You_are_calling_in_hint_somewhat,
        Minotra.Domain.Audio.ClinicianRole.Observer => Localized.VoiceRechint_Observer,
        Minotra.Domain.Audio.ClinicianRole.Supervisor => Localized.VoiceRechint_Supervisor,
        Minotra.Domain.Audio.ClinicianRole.Caregiver => Localized.VoiceRechint_Caregiver,
        Minotra.Domain.Audio.ClinicianRole.Narrator => Localized.VoiceRechint_Narrator,
        _ => Localized.Gmr_0005
    };

    /// <summary>
    /// Mood keys both lookup switches and, lowercased, forms FileName.
    /// </summary>
    public string Mood { get; }

    /// <summary>Per-mood audio filename.</summary>
    public string FileName => Mood.ToLowerInvariant() + Localized.Dss_0003;

    public string Script { get; }

    public string Status { get => _status; set => Set(ref _status, value); }

    public bool IsRecording
    {
        get => _isRecording;
        // RecordButtonText has no backing field, so it is raised by hand only when Set reports a
        // change; without this the button would keep showing its old label.
        set { if (Set(ref _isRecording, value)) Raise(nameof(RecordButtonText)); }
    }

    public string RecordButtonText => IsRecording ? Localized.Common_Stop : Localized.Voice_RecButton;

    public bool HasClip { get => _hasClip; set => Set(ref _hasClip, value); }

    /// <summary>Live input level while recording.</summary>
    public double Level { get => _level; set => Set(ref _level, value); }

    /// <summary>The two activation reads.</summary>
    public static readonly string[] Roles = [Minotra.Domain.Audio.ClinicianRole.Dry, Minotra.Domain.Audio.ClinicianRole.Elevated];

    /// <summary>The script line for each read.</summary>
    public static string ScriptFor(string mood) => mood switch
    {
        Minotra.Domain.Audio.ClinicianRole.Dry => Localized.Gmr_0006,
        Minotra.Domain.Audio.ClinicianRole.Elevated => Localized.Nav_024,
        Minotra.Domain.Audio.ClinicianRole.Normal => Localized.Gmr_0007,
        Minotra.Domain.Audio.ClinicianRole.Patient => Localized.Gmr_0008,
        Minotra.Domain.Audio.ClinicianRole.Supervisor => Localized.VoiceRecscript_Supervisor,
        Minotra.Domain.Audio.ClinicianRole.Caregiver => Localized.VoiceRecscript_Caregiver,
        Minotra.Domain.Audio.ClinicianRole.Narrator => Localized.VoiceRecscript_Narrator,
        _ => Localized.Gmr_0009
    };
}
