namespace Minotra.Desktop.Services;

/// <summary>How briskly a call is read: speaking rate and the length of its pauses.</summary>
public enum VoiceDelivery
{
    Normal,
    Snappy,
    Urgent,
    Call,
}
