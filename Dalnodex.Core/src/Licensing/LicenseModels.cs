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
    MachineMismatch = 6,
    Invalid = 7,
    GracePeriod = 8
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
    ServiceRejectedLease,
    MissingTrustState,
    MachineActivationRequired
}

/// <summary>
/// A signed lease for one machine; the signature covers every other field through
/// LicenseLeaseSigningPayload.
/// </summary>
public sealed record LicenseLease(
    string CustomerId,
    string MachineId,
    string SeatId,
    IReadOnlyList<string> Entitlements,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset LastServerTimeUtc,
    string SignatureAlgorithm,
    string SigningKeyId,
    string Signature);

/// <summary>
/// Local anti-rollback metadata for the machine and seat of the stored lease.
/// </summary>
public sealed record LicenseTrustState(
    string MachineId,
    string SeatId,
    DateTimeOffset LastObservedUtc,
    DateTimeOffset LastServerTimeUtc);

public sealed record LicenseStatus(
    LicenseState State,
    DateTimeOffset? ExpiresAtUtc,
    string Message,
    LicenseStatusReason Reason)
{
    /// <summary>
    /// Only a lease that still works offline allows use; RefreshFailed is derived only from such a
    /// lease.
    /// </summary>
    public bool AllowsOfflineUse =>
        State is LicenseState.Active or LicenseState.ExpiringSoon or LicenseState.RefreshFailed;

    /// <summary>
    /// A genuine lease that has only run out can still prove this computer to release its seat.
    /// </summary>
    public bool AllowsCurrentDeviceDeactivationProof =>
        AllowsOfflineUse || Reason == LicenseStatusReason.OfflineLeaseExpired;
}

public sealed record LicenseRefreshDecision(bool ShouldRefresh, string Reason);

public sealed record LicenseRefreshEligibility(bool CanRefresh, string Reason);
