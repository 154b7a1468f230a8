using System.Collections.Generic;
using System.Linq;

namespace Minotra.Domain.Strategy;

/// <summary>
/// Complete an Incident report from one detection. Immutable.<br/>
/// <br/>
/// It is what the crew chief debriefs - "Lap 17, turn 1, you went three wide and got
/// tagged from behind. Spun. Lost two-oh-eight.". The structured events, the per-part
/// damage delta and a `Severity` the UI can colour.<br/>
/// <br/>
/// `Spun` is set if a spin happened, independently of the impact - a driver can spin with
/// no contact, and equally get hit without spinning.<br/>
/// </summary>
public sealed record Incident(int Lap, float LapFrac, ImpactKind Impact, bool Spun,

                              float SpeedBeforeKmh, float SpeedLowestKmh, float SpeedLostKmh,

                              float PeakLateralG, float PeakYawRate,

                              IReadOnlyDictionary<string, float> Damage, bool WentOff)
{
    /// <summary>The largest single-zone damage rise, as a 0..1 fraction.</summary>
    public float WorstDamage => Damage.Count == 0 ? 0f : Damage.Values.Max();

    /// <summary>Which zone took the most - the one the crew chief names.</summary>
    public string WorstPart => Damage.Count == 0 ? "" : Damage.MaxBy(kv => kv.Value).Key;

    /// <summary>
    /// How bad - `minor` / `moderate` / `severe`, for the UI's colouring.<br/>
    /// <br/>
    /// Judged by the impact kind, the worst damage rise and the speed lost.<br/>
    /// </summary>
    public string Severity
    {
        get
        {
            // The damage and speed limits here equal the detector's shunt limits.
            if (Impact == ImpactKind.Shunt || WorstDamage >= 0.5f || SpeedLostKmh >= 100f)

                return "severe";

            // Example: a worst zone rise of 0.2, or 70 km/h lost, gives moderate. Empty Damage
            // reads as 0, so then only the speed lost decides.
            if (WorstDamage >= 0.1f || SpeedLostKmh >= 60f)

                return "moderate";

            // A spin with under 60 km/h lost and no damage lands here.
            return "minor";
        }
    }

    /// <summary>
    /// Whether nothing in this report was actually an incident - no impact and no spin.
    /// </summary>
    public bool IsNothing => Impact == ImpactKind.None && !Spun;

    /// <summary>Whether an impact was part of it (a contact), rather than a spin alone.</summary>
    public bool PlayerInvolved => Impact != ImpactKind.None;
}
