namespace Talredex.Licensing;

/// <summary>
/// Coarse classification of the current licence status, suitable for driving UI / soft-feature gating.
/// </summary>
public enum LicenceState
{
    /// <summary>No activated licence and no active trial on this machine.</summary>
    None,

    /// <summary>A trial is currently in effect.</summary>
    Trial,

    /// <summary>The trial period has elapsed.</summary>
    TrialExpired,

    /// <summary>A valid, activated licence is held.</summary>
    Licensed,

    /// <summary>
    /// The licence is still considered valid while offline, within a grace period.
    /// </summary>
    OfflineGrace,

    /// <summary>The licence was revoked.</summary>
    Revoked,

    /// <summary>This build is older than the licence server accepts.</summary>
    VersionOutdated,

    /// <summary>A developer unlock; not an active licence.</summary>
    Dev,
}
