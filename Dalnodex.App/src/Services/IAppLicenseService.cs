/*
 * Declares the licence operations that the main window view model runs, usually through its
 * guarded licence-operation runner, which turns thrown exceptions into a message. Most operations
 * return a LicenseStatus that the view model stores, and extraction is gated on that status.
 * Activation by code takes two calls in order: first request a challenge, then activate with it.
 */
using Dalnodex.Core.Licensing;

namespace Dalnodex.App.Services;

/// <summary>
/// The licence operations the main window uses; AppLicenseService.CreateDefault() builds the real
/// one.
/// </summary>
public interface IAppLicenseService
{
    Uri ServiceBaseUri { get; }

    Uri SupportUri { get; }

    bool IsConfigured { get; }

    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<LicenseStatus> ActivateAsync(string email, CancellationToken cancellationToken);

    /// <summary>
    /// The returned challenge's ChallengeId is what ActivateWithCodeAsync expects; the view model
    /// keeps it between the two calls.
    /// </summary>
    Task<MachineActivationCodeChallenge> RequestActivationCodeAsync(string email, CancellationToken cancellationToken);

    Task<LicenseStatus> ActivateWithCodeAsync(string challengeId, string code, CancellationToken cancellationToken);

    /// <summary>
    /// The view model calls this at startup and from RefreshLicenseAfterResumeAsync, while
    /// RefreshAsync backs the explicit refresh command.
    /// </summary>
    Task<LicenseStatus> RefreshIfDueAsync(CancellationToken cancellationToken);

    Task<LicenseStatus> RefreshAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<RegisteredDevice>> GetRegisteredDevicesAsync(CancellationToken cancellationToken);

    Task<Uri> CreateDevicePortalUriAsync(CancellationToken cancellationToken);

    Task RequestDeviceTransferLinkAsync(string email, CancellationToken cancellationToken);

    Task DeactivateCurrentDeviceAsync(CancellationToken cancellationToken);
}
