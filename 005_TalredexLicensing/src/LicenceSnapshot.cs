/*
 * Immutable record of one product's licence state with optional expiry, key, email, portal and
 * message details.
 */
namespace Talredex.Licensing;

public sealed record LicenceSnapshot(
    string           Product,
    LicenceState     State,
    DateTimeOffset?  Until      = null,
    string?          KeyDisplay = null,
    string?          Email      = null,
    string?          PortalUrl  = null,
    string?          Message    = null)
{
    /// <summary>
    /// Only the Trial, Licensed and OfflineGrace states count as active; any other state yields
    /// false.
    /// </summary>
    public bool IsActive => State is
        LicenceState.Trial or
        LicenceState.Licensed or
        LicenceState.OfflineGrace;
}
