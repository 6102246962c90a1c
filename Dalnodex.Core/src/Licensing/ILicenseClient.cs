namespace Dalnodex.Core.Licensing;

/// <summary>
/// Communicates with the license API.
/// </summary>
public interface ILicenseClient
{
    /// <summary>
    /// Requests a machine activation code to be emailed to the owner email on the account.
    /// </summary>
    Task<MachineActivationCodeChallenge> RequestActivationCodeAsync(MachineActivationCodeRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Verifies a machine activation code and registers the machine.
    /// </summary>
    Task<LicenseLease> ActivateWithCodeAsync(MachineActivationCodeVerificationRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Activates the current machine against the subscription bundle API.
    /// </summary>
    Task<LicenseLease> ActivateAsync(MachineActivationRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Refreshes the current machine lease against the subscription bundle API.
    /// </summary>
    Task<LicenseLease> RefreshAsync(MachineRefreshRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Lists devices registered for the current machine's subscription.
    /// </summary>
    Task<IReadOnlyList<RegisteredDevice>> GetRegisteredDevicesAsync(MachineDeviceListRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Creates a short-lived portal link for managing devices from a device management context.
    /// </summary>
    Task<DevicePortalLink> CreateDevicePortalLinkAsync(MachineDevicePortalTokenRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Requests a device transfer initiation email for the account email address.
    /// </summary>
    Task RequestDeviceTransferLinkAsync(DeviceTransferLinkRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Releases the current machine registration against the subscription bundle API.
    /// </summary>
    Task DeactivateAsync(MachineDeactivationRequest request, CancellationToken cancellationToken);
}
