/*
 * Decides a local lease's status, whether a refresh is due, and whether an online refresh may be
 * tried. Evaluate runs ordered checks and returns the first failure, so earlier checks hide later
 * ones: presence, signature, issue-to-expiry window, machine id, required entitlement, clock
 * rollback, expiry, then the warning window. A stored trust state, built by
 * CreateUpdatedTrustState and passed back into Evaluate, can raise the rollback floor above the
 * lease's own server time. Every time reading comes from the injected clock.
 */
namespace Dalnodex.Core.Licensing;

public sealed class LicensePolicy
{
    /// <summary>
    /// Lower bound on the allowed issue-to-expiry span, so a lease of up to 30 days passes even
    /// when the configured offline duration is shorter.
    /// </summary>
    private static readonly TimeSpan LegacyMaximumOfflineLeaseDuration = TimeSpan.FromDays(30);

    private readonly LicensePolicyOptions options;
    private readonly ISystemClock clock;
    private readonly IMachineIdentityProvider machineIdentityProvider;
    private readonly ILicenseLeaseValidator leaseValidator;

    public LicensePolicy(
        LicensePolicyOptions options,
        ISystemClock clock,
        IMachineIdentityProvider machineIdentityProvider,
        ILicenseLeaseValidator leaseValidator)
    {
        this.options = options;
        this.clock = clock;
        this.machineIdentityProvider = machineIdentityProvider;
        this.leaseValidator = leaseValidator;
    }

    public LicenseStatus Evaluate(LicenseLease? lease, LicenseTrustState? trustState = null)
    {
        if (lease is null)
        {
            return new LicenseStatus(
                State: LicenseState.Missing,
                ExpiresAtUtc: null,
                Message: "Activate this computer to use Dalnodex.",
                Reason: LicenseStatusReason.MissingLease
            );
        }

        // The signature is checked first, so an altered lease reports InvalidSignature rather than
        // any later reason.
        if (!leaseValidator.IsSignatureValid(lease))
        {
            return new LicenseStatus(
                State: LicenseState.Expired,
                ExpiresAtUtc: lease.ExpiresAtUtc,
                Message: "The local license lease is invalid.",
                Reason: LicenseStatusReason.InvalidSignature
            );
        }

        var leaseWindowViolation = GetLeaseWindowViolation(lease);
        if (leaseWindowViolation is not null)
        {
            return new LicenseStatus(
                State: LicenseState.Expired,
                ExpiresAtUtc: lease.ExpiresAtUtc,
                Message: leaseWindowViolation,
                Reason: LicenseStatusReason.InvalidLeaseWindow
            );
        }

        var currentMachineId = machineIdentityProvider.GetMachineId();
        // The comparison is ordinal, so machine ids that differ only in case count as a mismatch.
        if (!string.Equals(lease.MachineId, currentMachineId, StringComparison.Ordinal))
        {
            return new LicenseStatus(
                State: LicenseState.MachineMismatch,
                ExpiresAtUtc: lease.ExpiresAtUtc,
                Message: "This license lease belongs to another computer.",
                Reason: LicenseStatusReason.MachineMismatch
            );
        }

        var hasRequiredEntitlement = lease.Entitlements.Contains(
            options.RequiredEntitlement,
            StringComparer.Ordinal
        );
        if (!hasRequiredEntitlement)
        {
            return new LicenseStatus(
                State: LicenseState.Expired,
                ExpiresAtUtc: lease.ExpiresAtUtc,
                Message: "The local license lease does not include Dalnodex desktop access.",
                Reason: LicenseStatusReason.MissingEntitlement
            );
        }

        var now = clock.UtcNow;
        // Example with the default 5-minute tolerance and a floor of 12:00: a clock reading 11:56
        // passes, while 11:54 reports rollback. This check runs before the expiry check, so a
        // clock set back below the floor is reported as rollback rather than judged against the
        // expiry.
        var rollbackFloorUtc = GetRollbackFloorUtc(lease, trustState);
        if (now < rollbackFloorUtc.Subtract(options.ClockRollbackTolerance))
        {
            return new LicenseStatus(
                State: LicenseState.ClockRollbackDetected,
                ExpiresAtUtc: lease.ExpiresAtUtc,
                Message: "System clock rollback detected. Connect to refresh the license.",
                Reason: LicenseStatusReason.ClockRollbackDetected
            );
        }

        if (now >= lease.ExpiresAtUtc)
        {
            return new LicenseStatus(
                State: LicenseState.Expired,
                ExpiresAtUtc: lease.ExpiresAtUtc,
                Message: "The offline license lease has expired. Connect to refresh.",
                Reason: LicenseStatusReason.OfflineLeaseExpired
            );
        }

        var remaining = lease.ExpiresAtUtc - now;
        // Remaining time exactly equal to the warning window still counts as expiring soon, so
        // with the default of 3 days, exactly 3 days left gives ExpiringSoon.
        if (remaining <= options.ExpiryWarningWindow)
        {
            return new LicenseStatus(
                State: LicenseState.ExpiringSoon,
                ExpiresAtUtc: lease.ExpiresAtUtc,
                Message: $"The offline license lease expires {FormatRemainingLeaseTime(remaining)}. Connect to refresh before it expires.",
                Reason: LicenseStatusReason.LicenseExpiringSoon
            );
        }

        return new LicenseStatus(
            State: LicenseState.Active,
            ExpiresAtUtc: lease.ExpiresAtUtc,
            Message: "License active.",
            Reason: LicenseStatusReason.LicenseActive
        );
    }

    /// <summary>
    /// Builds the trust state to store after a lease is accepted. LastServerTimeUtc keeps the
    /// larger of the lease's value and the stored value, so it never moves backwards for the same
    /// machine and seat. LastObservedUtc is set to the clock's current time. A stored state for
    /// another machine or seat is ignored.
    /// </summary>
    public LicenseTrustState CreateUpdatedTrustState(LicenseLease lease, LicenseTrustState? currentTrustState = null)
    {
        var lastServerTimeUtc = lease.LastServerTimeUtc;
        if (IsTrustStateForLease(lease, currentTrustState)
            && currentTrustState!.LastServerTimeUtc > lastServerTimeUtc)
        {
            lastServerTimeUtc = currentTrustState.LastServerTimeUtc;
        }

        return new LicenseTrustState(
            MachineId: lease.MachineId,
            SeatId: lease.SeatId,
            LastObservedUtc: clock.UtcNow,
            LastServerTimeUtc: lastServerTimeUtc
        );
    }

    /// <summary>
    /// Judges timing only: no signature, machine or entitlement check happens here, and
    /// CanAttemptOnlineRefresh covers those.
    /// </summary>
    public LicenseRefreshDecision ShouldRefresh(LicenseLease? lease)
    {
        if (lease is null)
        {
            return new LicenseRefreshDecision(
                ShouldRefresh: false,
                Reason: "No local lease exists."
            );
        }

        var leaseWindowViolation = GetLeaseWindowViolation(lease);
        if (leaseWindowViolation is not null)
        {
            return new LicenseRefreshDecision(
                ShouldRefresh: true,
                Reason: "Lease offline window is invalid."
            );
        }

        var now = clock.UtcNow;
        if (now >= lease.ExpiresAtUtc)
        {
            return new LicenseRefreshDecision(
                ShouldRefresh: true,
                Reason: "Lease expired."
            );
        }

        // Example with the default 24 hours: a lease issued at 09:00 is due for refresh from 09:00
        // the next day, even if it stays valid for days after that.
        if (now - lease.IssuedAtUtc >= options.RefreshInterval)
        {
            return new LicenseRefreshDecision(
                ShouldRefresh: true,
                Reason: "Lease refresh interval elapsed."
            );
        }

        return new LicenseRefreshDecision(
            ShouldRefresh: false,
            Reason: "Lease refresh is not due."
        );
    }

    /// <summary>
    /// Repeats Evaluate's signature, machine and entitlement checks but ignores the lease window
    /// and the clock, so an expired lease can still be refreshed online.
    /// </summary>
    public LicenseRefreshEligibility CanAttemptOnlineRefresh(LicenseLease? lease)
    {
        if (lease is null)
        {
            return new LicenseRefreshEligibility(
                CanRefresh: false,
                Reason: "No local lease exists."
            );
        }

        if (!leaseValidator.IsSignatureValid(lease))
        {
            return new LicenseRefreshEligibility(
                CanRefresh: false,
                Reason: "The local license lease is invalid."
            );
        }

        var currentMachineId = machineIdentityProvider.GetMachineId();
        if (!string.Equals(lease.MachineId, currentMachineId, StringComparison.Ordinal))
        {
            return new LicenseRefreshEligibility(
                CanRefresh: false,
                Reason: "This license lease belongs to another computer."
            );
        }

        var hasRequiredEntitlement = lease.Entitlements.Contains(
            options.RequiredEntitlement,
            StringComparer.Ordinal
        );
        if (!hasRequiredEntitlement)
        {
            return new LicenseRefreshEligibility(
                CanRefresh: false,
                Reason: "The local license lease does not include Dalnodex desktop access."
            );
        }

        return new LicenseRefreshEligibility(
            CanRefresh: true,
            Reason: "Local lease can be refreshed online."
        );
    }

    /// <summary>
    /// Returns a message when the issue-to-expiry span is zero, negative or longer than allowed, or
    /// null when the window is acceptable.
    /// </summary>
    private string? GetLeaseWindowViolation(LicenseLease lease)
    {
        if (lease.ExpiresAtUtc <= lease.IssuedAtUtc)
        {
            return "The local license lease window is invalid. Connect to refresh.";
        }

        // Example: the default 14-day duration is below 30 days, so leases of up to 30 days pass,
        // while a 45-day setting raises the limit to 45 days.
        var maximumOfflineLeaseDuration =
            options.OfflineLeaseDuration > LegacyMaximumOfflineLeaseDuration
                ? options.OfflineLeaseDuration
                : LegacyMaximumOfflineLeaseDuration;
        if (lease.ExpiresAtUtc - lease.IssuedAtUtc > maximumOfflineLeaseDuration)
        {
            return "The local license lease exceeds the allowed offline window. Connect to refresh.";
        }

        return null;
    }

    /// <summary>
    /// The floor is the latest of the lease's server time and, when the trust state matches the
    /// lease's machine and seat, its last observed and last server times. A null or mismatched
    /// trust state leaves only the lease's server time.
    /// </summary>
    private static DateTimeOffset GetRollbackFloorUtc(LicenseLease lease, LicenseTrustState? trustState)
    {
        var rollbackFloorUtc = lease.LastServerTimeUtc;

        if (IsTrustStateForLease(lease, trustState))
        {
            if (trustState!.LastObservedUtc > rollbackFloorUtc)
            {
                rollbackFloorUtc = trustState.LastObservedUtc;
            }

            if (trustState.LastServerTimeUtc > rollbackFloorUtc)
            {
                rollbackFloorUtc = trustState.LastServerTimeUtc;
            }
        }

        return rollbackFloorUtc;
    }

    /// <summary>
    /// Machine and seat must both match by ordinal comparison, so a trust state from another seat
    /// on the same machine is ignored.
    /// </summary>
    private static bool IsTrustStateForLease(LicenseLease lease, LicenseTrustState? trustState)
    {
        return trustState is not null
            && string.Equals(trustState.MachineId, lease.MachineId, StringComparison.Ordinal)
            && string.Equals(trustState.SeatId, lease.SeatId, StringComparison.Ordinal);
    }

    private static string FormatRemainingLeaseTime(TimeSpan remaining)
    {
        // Days are rounded up. With 1.2 days remaining the text reads 'in 2 days', and anything up
        // to exactly 1 day reads 'in less than 1 day'.
        var wholeDaysRemaining = (int)Math.Ceiling(remaining.TotalDays);
        return wholeDaysRemaining <= 1
            ? "in less than 1 day"
            : $"in {wholeDaysRemaining} days";
    }
}
