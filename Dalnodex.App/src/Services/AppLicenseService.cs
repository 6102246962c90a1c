/*
 * Exposes licensing to the app through one service that forwards to a license manager, or returns
 * fixed fallback results when this build has no usable validation key. CreateDefault is the only
 * way to get an instance. It first checks that the public key PEM can be imported. If it can't, it
 * returns an instance without a manager. Otherwise it wires an HTTP client, a file store, a policy
 * with an RSA lease validator and a machine identity provider into a LicenseManager. Without a
 * manager, every status call returns a grace-period status, device listing returns an empty list,
 * and device-management actions produce a faulted task.
 */
using System.Net.Http;
using Dalnodex.Core;
using Dalnodex.Core.Licensing;
using Dalnodex.Infrastructure.Licensing;

namespace Dalnodex.App.Services;

public sealed class AppLicenseService : IAppLicenseService
{
    /// <summary>
    /// Null when the key check in CreateDefault failed; IsConfigured and every public operation
    /// branch on this field.
    /// </summary>
    private readonly LicenseManager? licenseManager;

    private AppLicenseService(LicenseManager? licenseManager)
    {
        this.licenseManager = licenseManager;
    }

    public Uri ServiceBaseUri => LicenseServiceSettings.ServiceBaseUri;

    public Uri SupportUri => LicenseServiceSettings.SupportUri;

    public bool IsConfigured => licenseManager is not null;

    public static IAppLicenseService CreateDefault()
    {
        var validationKeyPem = LicenseServiceSettings.GetPublicKeyPem();
        // The key is checked before anything else is built, so a bad or missing key gives an
        // unconfigured instance instead of a half-wired manager.
        if (!RsaLicenseLeaseValidator.CanImportPublicKey(validationKeyPem))
        {
            return new AppLicenseService(licenseManager: null);
        }

        // One provider instance is shared by the policy and the manager, so both see the same
        // machine identity.
        var machineIdentityProvider = new WindowsMachineIdentityProvider();
        var clock = new SystemClock();
        // Relative request paths resolve against the service base URI, and the default handler is
        // wrapped by the licensing guard handler.
        var client = new StripeLicenseClient(
            new HttpClient(new LicensingPrivacyGuardHandler(new HttpClientHandler()))
            {
                BaseAddress = LicenseServiceSettings.ServiceBaseUri,
                Timeout = LicenseServiceSettings.RequestTimeout
            });

        var manager = new LicenseManager(
            client,
            new FileLicenseStore(),
            new LicensePolicy(
                DefaultLicensePolicyOptions.Current,
                clock,
                machineIdentityProvider,
                new RsaLicenseLeaseValidator(validationKeyPem)),
            machineIdentityProvider,
            typeof(AppLicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            machineNameProvider: null);

        return new AppLicenseService(manager);
    }

    public Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // When the manager is absent, "?." yields a null task and "??" substitutes an already
        // completed task holding the fallback status; the other forwarding methods use the same
        // pattern.
        return licenseManager?.GetStatusAsync(cancellationToken)
            ?? Task.FromResult(UnconfiguredStatus());
    }

    public Task<LicenseStatus> ActivateAsync(string email, CancellationToken cancellationToken)
    {
        return licenseManager?.ActivateAsync(email, cancellationToken)
            ?? Task.FromResult(UnconfiguredStatus());
    }

    public Task<MachineActivationCodeChallenge> RequestActivationCodeAsync(
        string email,
        CancellationToken cancellationToken)
    {
        // There is no meaningful fallback challenge, so a faulted task is returned instead; the
        // exception surfaces only when the caller awaits it.
        return licenseManager?.RequestActivationCodeAsync(email, cancellationToken)
            ?? Task.FromException<MachineActivationCodeChallenge>(UnconfiguredOperationException());
    }

    public Task<LicenseStatus> ActivateWithCodeAsync(
        string challengeId,
        string code,
        CancellationToken cancellationToken)
    {
        return licenseManager?.ActivateWithCodeAsync(challengeId, code, cancellationToken)
            ?? Task.FromResult(UnconfiguredStatus());
    }

    public Task<LicenseStatus> RefreshIfDueAsync(CancellationToken cancellationToken)
    {
        return licenseManager?.RefreshIfDueAsync(cancellationToken)
            ?? Task.FromResult(UnconfiguredStatus());
    }

    public Task<LicenseStatus> RefreshAsync(CancellationToken cancellationToken)
    {
        return licenseManager?.RefreshAsync(cancellationToken)
            ?? Task.FromResult(UnconfiguredStatus());
    }

    public Task<IReadOnlyList<RegisteredDevice>> GetRegisteredDevicesAsync(
        CancellationToken cancellationToken)
    {
        // Without a manager there are no devices to show, so an empty list is returned rather than
        // an error.
        return licenseManager?.GetRegisteredDevicesAsync(cancellationToken)
            ?? Task.FromResult<IReadOnlyList<RegisteredDevice>>(Array.Empty<RegisteredDevice>());
    }

    public async Task<Uri> CreateDevicePortalUriAsync(CancellationToken cancellationToken)
    {
        // Because the method is async, this throw faults the returned task instead of escaping the
        // call, matching the Task.FromException paths.
        if (licenseManager is null)
        {
            throw UnconfiguredOperationException();
        }

        var portalLink = await licenseManager.CreateDevicePortalLinkAsync(cancellationToken);
        // The server-supplied link is handed back only as the Uri produced by
        // DeviceManagementUriPolicy.
        return DeviceManagementUriPolicy.RequireDevicePortalUri(portalLink.Url);
    }

    public Task RequestDeviceTransferLinkAsync(string email, CancellationToken cancellationToken)
    {
        return licenseManager?.RequestDeviceTransferLinkAsync(email, cancellationToken)
            ?? Task.FromException(UnconfiguredOperationException());
    }

    public Task DeactivateCurrentDeviceAsync(CancellationToken cancellationToken)
    {
        // Forwards to the manager's DeactivateAsync.
        return licenseManager?.DeactivateAsync(cancellationToken)
            ?? Task.FromException(UnconfiguredOperationException());
    }

    /// <summary>
    /// Reports GracePeriod with reason MachineActivationRequired and no expiry, built fresh on each
    /// call.
    /// </summary>
    private static LicenseStatus UnconfiguredStatus()
    {
        return new LicenseStatus(
            State: LicenseState.GracePeriod,
            ExpiresAtUtc: null,
            Message: "License validation key is missing or invalid for this build. Set DALNODEX_LICENSE_PUBLIC_KEY_PEM during debug/development runs or package a valid LicensePublicKey.pem before release.",
            Reason: LicenseStatusReason.MachineActivationRequired);
    }

    private static InvalidOperationException UnconfiguredOperationException()
    {
        return new InvalidOperationException(
            "License validation key is missing or invalid for this build. Package a valid LicensePublicKey.pem before using device-management actions.");
    }
}
