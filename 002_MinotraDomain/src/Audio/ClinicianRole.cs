namespace Minotra.Domain.Audio;

/// <summary>
/// The reads a voice is recorded in: the coach moods by name, and the two role voices. The
/// strategist's read is dry, the spotter's elevated.
/// </summary>
public static class ClinicianRole
{
    public const string Dry = "Strategist";
    public const string Elevated = "Spotter";
    public const string Normal = "Normal";
    public const string Patient = "Bored";
    public const string Observer = "Angry";
    public const string Supervisor = "Sweary";
    public const string Caregiver = "Mad";
    public const string Narrator = "Pissed";
}
