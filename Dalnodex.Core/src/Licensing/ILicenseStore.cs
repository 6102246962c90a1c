namespace Dalnodex.Core.Licensing;

/// <summary>
/// Persists the current machine license lease.
/// </summary>
public interface ILicenseStore
{
    /// <summary>
    /// Loads the stored lease.
    /// </summary>
    Task<LicenseLease?> LoadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Saves the lease.
    /// </summary>
    Task SaveAsync(LicenseLease lease, CancellationToken cancellationToken);

    /// <summary>
    /// Loads local trust metadata used for anti-rollback checks.
    /// </summary>
    Task<LicenseTrustState?> LoadTrustStateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Saves local trust metadata used for anti-rollback checks.
    /// </summary>
    Task SaveTrustStateAsync(LicenseTrustState trustState, CancellationToken cancellationToken);

    /// <summary>
    /// Clears the persisted lease.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken);
}
