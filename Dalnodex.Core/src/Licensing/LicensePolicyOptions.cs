/*
 * Holds the tunable lease-policy settings as an immutable record, plus a shared default: 14-day
 * offline leases, a 3-day expiry warning, daily refresh and a 5-minute clock-rollback tolerance.
 */
namespace Dalnodex.Core.Licensing;

public sealed record LicensePolicyOptions(
    TimeSpan OfflineLeaseDuration,
    TimeSpan ExpiryWarningWindow,
    TimeSpan RefreshInterval,
    TimeSpan ClockRollbackTolerance,
    string RequiredEntitlement
);

public static class DefaultLicensePolicyOptions
{
    public static LicensePolicyOptions Current { get; } = new(
        OfflineLeaseDuration: TimeSpan.FromDays(14),
        ExpiryWarningWindow: TimeSpan.FromDays(3),
        RefreshInterval: TimeSpan.FromHours(24),
        ClockRollbackTolerance: TimeSpan.FromMinutes(5),
        RequiredEntitlement: "dalnodex.desktop"
    );
}
