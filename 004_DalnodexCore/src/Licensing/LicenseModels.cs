namespace Dalnodex.Core.Licensing;

/// <summary>
/// License states of the current machine.
/// </summary>
public enum LicenseState
{
    /// <summary>
    /// Numeric values are explicit, so they should stay fixed if persisted or compared.
    /// </summary>
    Missing = 0,
    Active = 1,
    ExpiringSoon = 2,
    RefreshFailed = 3,
    Expired = 4,
    /// <summary>
    /// Set when the clock appears to move backwards against stored trust metadata.
    /// </summary>
    ClockRollbackDetected = 5,
    MachineMismatch = 6
}

/// <summary>
/// Stable status reasons shown to the user.
/// </summary>
public enum LicenseStatusReason
{
    None,
    MissingLease,
    LicenseActive,
    LicenseExpiringSoon,
    RefreshFailed,
    OfflineLeaseExpired,
    /// <summary>
    /// Several reasons can map onto one state, so reason and state are reported separately.
    /// </summary>
    InvalidSignature,
    InvalidLeaseWindow,
    MachineMismatch,
    MissingEntitlement,
    ClockRollbackDetected,
    UnconfiguredBuild,
    ServiceRejectedLease
}
