// Table of named UI texts.
namespace Minotra.Desktop.ViewModels;

/// <summary>Texts of the voice recording rows: how to sound for each read, and what to read.</summary>
public static class Localized
{
    /// <summary>
    /// The two button texts of a recording row. They are const, so their values are copied into any
    /// calling assembly at compile time, and that code has to be rebuilt to see a change.
    /// </summary>
    public const string Common_Stop = "Stop";
    public const string Voice_RecButton = "Record";
    /// <summary>The extension of a recorded clip.</summary>
    public const string Dss_0003 = ".wav";

    /// <summary>
    /// The texts from here to Gmr_0005 are hints on how to sound. VoiceRechint_Supervisor,
    /// VoiceRechint_Caregiver and VoiceRechint_Narrator share their suffix with the VoiceRecscript_
    /// texts below.
    /// </summary>
    public const string VoiceRechint_Sounding_in_low_energy_flat = "Low energy and flat: calm, measured, no drama.";
    public const string VoiceRechint_Quicker_and_brighter_voiced = "Quicker and brighter: short, sharp and alert.";
    public const string VoiceRececture_You_are_ready_for_hint_neutral_and = "You are ready for the session: neutral and clear.";
    public const string VoiceRececture_You_are_calling_in_hint_somewhat = "You are calling in from the pit wall, somewhat bored.";
    /// <summary>
    /// The four hints from VoiceRechint_Observer to VoiceRechint_Narrator each give a mood.
    /// Gmr_0005 gives the plain radio voice and no mood.
    /// </summary>
    public const string VoiceRechint_Observer = "Irritated and clipped, like you have seen the same mistake twice.";
    public const string VoiceRechint_Supervisor = "Salty and loose, like you are swearing under your breath.";
    public const string VoiceRechint_Caregiver = "Wild and excited, nearly shouting.";
    public const string VoiceRechint_Narrator = "Grumpy and fed up, with a heavy sigh.";
    public const string Gmr_0005 = "Read it in your normal radio voice.";

    /// <summary>
    /// From here to the end are the lines read aloud. Each is a single string that holds several
    /// sentences, so the whole call is read as one clip.
    /// </summary>
    public const string Gmr_0006 = "Box this lap, box this lap. Fuel only, no tyres. Gap to the car behind is four seconds, you rejoin in clean air.";
    public const string Nav_024 = "Car left. Still there. Clear. Car right, stay tight. Three wide into turn one, clear all round.";
    public const string Gmr_0007 = "Okay, the lap was good. You're two tenths up in sector one. Keep the tyres in the window and bring it home.";
    public const string Gmr_0008 = "Another lap in the books. Tyres are fine, fuel is fine. Not much to report, keep doing what you're doing.";
    /// <summary>
    /// The three VoiceRecscript_ texts match the mood of the hint that shares their suffix, for
    /// example swearing for Supervisor and shouting for Caregiver.
    /// </summary>
    public const string VoiceRecscript_Supervisor = "Bloody hell, that was close. Right, sort the braking out into turn three and push on.";
    public const string VoiceRecscript_Caregiver = "That's mega! Purple sector! Keep it coming, this is the lap!";
    public const string VoiceRecscript_Narrator = "Oh brilliant, another lock-up. The tyres love that. Box next lap, I suppose.";
    public const string Gmr_0009 = "Radio check, one two, one two. The car looks good, the track is green, let's go racing.";
}
